/*
 * Loads an Organization by int id and copies its alias and name. ExternalOrganizationId is the
 * ExternalOrganization id when useExternalIds is set, and otherwise the id as invariant-culture
 * text, so 3 gives "3".
 */
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class OrganizationData
    {
        public OrganizationData(int organizationId, bool useExternalIds)
        {
            var organization = new Organization(organizationId);
            ExternalOrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(organizationId) : organization.OrganizationId.ToString(CultureInfo.InvariantCulture);
            OrganizationId = organization.OrganizationId;
            Alias = organization.Alias;
            Name = organization.Name;
        }

        public string ExternalOrganizationId { get; set; }
        public int OrganizationId { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }
    }
}
