/*
 * Binds JSON keys Param0 to Param2 to an image id, an array of tooth numbers and a patient id.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class SetImageTeethParams
    {
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public int[] Toothnumbers { get; set; }
        [JsonPropertyName("Param2")]
        public long PatientId { get; set; }
    }
}
