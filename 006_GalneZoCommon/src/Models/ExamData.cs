/*
 * Turns an Exam into a transport object. The id constructor builds an Exam and passes it to the
 * protected constructor, which copies the ids, turns category and template into text and the date
 * into a long, and nests a CustomTemplateData for custom templates. Derived types can reuse the
 * protected copy.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ExamData
    {
        public ExamData()
        {
        }
        public ExamData(long examId)
            : this(new Exam(examId))
        {
        }
        protected ExamData(Exam exam)
        {
            ExamId = exam.ExamId;
            OrganizationId = exam.OrganizationId;
            OnlineUserId = exam.OnlineUserId;
            ProviderId = exam.ProviderId;
            PatientId = exam.PatientId;
            Category = exam.ExamCategory.ToString();
            ProcedureCode = exam.ProcedureCode;
            Template = exam.Template.ToString();
            Name = exam.Name;
            // ExamDate becomes the long produced by ToEpochMilliseconds, not a date type.
            ExamDate = exam.ExamDate.ToEpochMilliseconds();
            Timezone = exam.Timezone;
            IsDeleted = exam.IsDeleted;
            // For a Custom template, CustomTemplateId must have a value, because Value on a null
            // id throws InvalidOperationException. Any other template leaves CustomTemplate null.
            CustomTemplate = exam.Template == DataAccess.Template.Custom
                ? new CustomTemplateData(exam.CustomTemplateId.Value)
                : null;
        }

        public long ExamId { get; set; }
        public int OrganizationId { get; set; }
        public long OnlineUserId { get; set; }
        public long ProviderId { get; set; }
        public long PatientId { get; set; }
        public string Category { get; set; }
        public CustomTemplateData CustomTemplate { get; set; }
        public string ProcedureCode { get; set; }
        public string Template { get; set; }
        public string Name { get; set; }
        public long ExamDate { get; set; }
        public string Timezone { get; set; }
        public bool IsDeleted { get; set; }
    }
}
