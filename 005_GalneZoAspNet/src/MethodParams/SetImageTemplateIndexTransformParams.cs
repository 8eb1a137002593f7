/*
 * Binds JSON keys Param0 to Param8 to an image id, template index, rotation, mirror and flip
 * settings, annotation, measurement and calibration-line strings, and patient id. Renaming a
 * property leaves the JSON unchanged, but renumbering a key does not.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class SetImageTemplateIndexTransformParams
    {
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public int TemplateIndex { get; set; }
        [JsonPropertyName("Param2")]
        public string Rotation { get; set; }
        [JsonPropertyName("Param3")]
        public bool IsMirrored { get; set; }
        [JsonPropertyName("Param4")]
        public bool IsFlipped { get; set; }
        [JsonPropertyName("Param5")]
        public string Annotations { get; set; }
        [JsonPropertyName("Param6")]
        public string Measurements { get; set; }
        [JsonPropertyName("Param7")]
        public string CalibrationLine { get; set; }
        [JsonPropertyName("Param8")]
        public long PatientId { get; set; }
    }
}
