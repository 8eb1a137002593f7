/*
 * Binds JSON keys Param0 to Param2 to an image id, its hidden flag and a patient id.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class SetImageIsHiddenParams
    {
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public bool IsHidden { get; set; }
        [JsonPropertyName("Param2")]
        public long PatientId { get; set; }
    }
}
