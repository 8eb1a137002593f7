/*
 * Binds JSON keys Param0 to Param2 to an image id, a measurements string and a patient id.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class SetImageMeasurementsParams
    {
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string Measurements { get; set; }
        [JsonPropertyName("Param2")]
        public long PatientId { get; set; }
    }
}
