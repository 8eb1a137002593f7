/*
 * Binds JSON keys Param0 to Param3 to an image id, a gamma, an integer contrast and a patient id.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class SetImageGammaContrastParams
    {
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public double Gamma { get; set; }
        [JsonPropertyName("Param2")]
        public int Contrast { get; set; }
        [JsonPropertyName("Param3")]
        public long PatientId { get; set; }
    }
}
