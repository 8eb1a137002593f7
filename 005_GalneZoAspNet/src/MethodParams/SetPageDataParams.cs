/*
 * Binds JSON keys Param0 to Param3 to four page-data objects, for organization, location, online
 * user and patient, whose types come from GalneZo.Common.Models.
 */
using GalneZo.Common.Models;
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class SetPageDataParams
    {
        [JsonPropertyName("Param0")]
        public OrganizationPageData OrganizationData { get; set; }
        [JsonPropertyName("Param1")]
        public LocationPageData LocationData { get; set; }
        [JsonPropertyName("Param2")]
        public OnlineUserPageData OnlineUserData { get; set; }
        [JsonPropertyName("Param3")]
        public PatientPageData PatientData { get; set; }
    }
}
