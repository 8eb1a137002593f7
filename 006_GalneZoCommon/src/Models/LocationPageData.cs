/*
 * Builds a LocationData and reduces it to page-facing strings, choosing external or internal ids
 * for both location and organization from the same flag.
 */
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class LocationPageData
    {
        public LocationPageData()
        {
        }
        public LocationPageData(long locationId, bool useExternalIds)
        {
            var location = new LocationData(locationId, useExternalIds);
            // With the flag off, location 17 and organization 3 become "17" and "3". With it on,
            // the location id comes from LocationData's external id and the organization id from
            // ExternalOrganization.
            LocationId = useExternalIds ? location.ExternalLocationId : location.LocationId.ToString(CultureInfo.InvariantCulture);
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(location.OrganizationId) : location.OrganizationId.ToString(CultureInfo.InvariantCulture);
            Alias = location.Alias;
            Name = location.Name;
            Timezone = location.Timezone;
        }

        public string LocationId { get; set; }
        public string OrganizationId { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }
        public string Timezone { get; set; }
    }
}
