/*
 * Binds eleven numbered JSON keys, Param0 to Param10, to one image's settings, with the image id
 * first and the patient id last. In between come rotation and filter strings, flip, mirror and
 * invert flags, a short extra rotation, and annotation, measurement and calibration-line strings.
 * The numbered keys, not the property names, decide where each JSON value lands.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class SetImageOneClickParams
    {
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string Rotation { get; set; }
        [JsonPropertyName("Param2")]
        public string Filter { get; set; }
        [JsonPropertyName("Param3")]
        public bool IsFlipped { get; set; }
        [JsonPropertyName("Param4")]
        public bool IsMirrored { get; set; }
        [JsonPropertyName("Param5")]
        public short AdditionalRotation { get; set; }
        [JsonPropertyName("Param6")]
        public bool IsInverted { get; set; }
        [JsonPropertyName("Param7")]
        public string Annotations { get; set; }
        [JsonPropertyName("Param8")]
        public string Measurements { get; set; }
        [JsonPropertyName("Param9")]
        public string CalibrationLine { get; set; }
        [JsonPropertyName("Param10")]
        public long PatientId { get; set; }
    }
}
