/*
 * Flat exam record with only the implicit parameterless constructor, so the caller sets every
 * value. Unlike ExamData, it keeps a nullable CustomTemplateId instead of nested template data and
 * has no Timezone.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ExtractExamData
    {
        public long ExamId { get; set; }
        public int OrganizationId { get; set; }
        public long OnlineUserId { get; set; }
        public long ProviderId { get; set; }
        public long PatientId { get; set; }
        public long? CustomTemplateId { get; set; }
        public string Category { get; set; }
        public string ProcedureCode { get; set; }
        public string Template { get; set; }
        public string Name { get; set; }
        public long ExamDate { get; set; }
        public bool IsDeleted { get; set; }
    }
}
