/*
 * Loads a Location by id and copies its fields. ExternalLocationId holds either the id from
 * ExternalLocation or the plain location id as text, depending on useExternalIds. There is no
 * parameterless constructor.
 */
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class LocationData
    {
        public LocationData(long locationId, bool useExternalIds)
        {
            var location = new Location(locationId);
            // With useExternalIds false, id 17 gives "17". The invariant culture keeps the text
            // independent of the current culture.
            ExternalLocationId = useExternalIds ? ExternalLocation.GetExternalId(locationId) : location.LocationId.ToString(CultureInfo.InvariantCulture);
            LocationId = location.LocationId;
            OrganizationId = location.OrganizationId;
            Alias = location.Alias;
            Name = location.Name;
            Timezone = location.Timezone;
        }

        public string ExternalLocationId { get; set; }
        public long LocationId { get; set; }
        public int OrganizationId { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }
        public string Timezone { get; set; }
    }
}
