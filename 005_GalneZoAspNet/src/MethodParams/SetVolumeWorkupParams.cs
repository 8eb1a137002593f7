/*
 * Binds JSON keys Param0 to Param2 to a volume workup id, its name and its workup string.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class SetVolumeWorkupParams
    {
        [JsonPropertyName("Param0")]
        public long VolumeWorkupId { get; set; }
        [JsonPropertyName("Param1")]
        public string Name { get; set; }
        [JsonPropertyName("Param2")]
        public string Workup { get; set; }
    }
}
