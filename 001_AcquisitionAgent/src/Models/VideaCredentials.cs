/*
 * Holds an organization ID, a location ID and a location secret as one set of strings.
 */
namespace Acquisition_Agent.Models
{
    public class VideaCredentials
    {
        public string VideaOrganizationId { get; set; }

        public string VideaLocationId { get; set; }

        public string VideaLocationSecret { get; set; }
    }
}
