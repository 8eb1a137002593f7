/*
 * Flattens a CustomTemplate into a settable data object. The long-id constructor builds a
 * CustomTemplate and hands it to the private constructor, which copies its fields across. The
 * empty constructor leaves every property at its default for callers that fill it themselves.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class CustomTemplateData
    {
        public CustomTemplateData()
        {
        }
        public CustomTemplateData(long customTemplateId)
            : this(new CustomTemplate(customTemplateId))
        {
        }
        /// <summary>
        /// Reachable only through the id constructor, so every copy starts from a freshly built
        /// CustomTemplate.
        /// </summary>
        private CustomTemplateData(CustomTemplate customTemplate)
        {
            CustomTemplateId = customTemplate.CustomTemplateId;
            OrganizationId = customTemplate.OrganizationId;
            LocationId = customTemplate.LocationId;
            OnlineUserId = customTemplate.OnlineUserId;
            Name = customTemplate.Name;
            ProcedureCode = customTemplate.ProcedureCode;
            // ExamCategory is stored as its ToString text rather than as the source value.
            Category = customTemplate.ExamCategory.ToString();
            ProcedureOptions = customTemplate.ProcedureOptions;
            Template = customTemplate.Template;
            IsHidden = customTemplate.IsHidden;
        }

        public long CustomTemplateId { get; set; }
        public int OrganizationId { get; set; }
        public long LocationId { get; set; }
        public long? OnlineUserId { get; set; }
        public string Name { get; set; }
        public string ProcedureCode { get; set; }
        public string Category { get; set; }
        public string ProcedureOptions { get; set; }
        public string Template { get; set; }
        public bool IsHidden { get; set; }
    }
}
