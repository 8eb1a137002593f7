/*
 * Reduces OrganizationData to a string id, an alias and a name for page use. The string id is the
 * external id when useExternalIds is set, and otherwise the internal int as invariant-culture
 * text. The empty constructor leaves all values null.
 */
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class OrganizationPageData
    {

        public OrganizationPageData()
        {
        }
        public OrganizationPageData(int organizationId, bool useExternalIds)
        {
            var organization = new OrganizationData(organizationId, useExternalIds);
            OrganizationId = useExternalIds ? organization.ExternalOrganizationId : organization.OrganizationId.ToString(CultureInfo.InvariantCulture);
            Alias = organization.Alias;
            Name = organization.Name;
        }

        public string OrganizationId { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }

    }
}
