/*
 * Binds JSON keys Param0 and Param1 to a feature flag name and its new toggle state.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class UpdateFeatureFlagToggleStateParams
    {
        [JsonPropertyName("Param0")]
        public string FlagName { get; set; }
        [JsonPropertyName("Param1")]
        public bool ToggleState { get; set; }
    }
}
