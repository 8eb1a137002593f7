/*
 * Binds JSON keys Param0 to Param5 to a custom template id and five strings: name, procedure code,
 * category, procedure options and template.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class UpdateCustomTemplateParams
    {
        [JsonPropertyName("Param0")]
        public long CustomTemplateId { get; set; }
        [JsonPropertyName("Param1")]
        public string Name { get; set; }
        [JsonPropertyName("Param2")]
        public string ProcedureCode { get; set; }
        [JsonPropertyName("Param3")]
        public string Category { get; set; }
        [JsonPropertyName("Param4")]
        public string ProcedureOptions { get; set; }
        [JsonPropertyName("Param5")]
        public string Template { get; set; }
    }
}
