/*
 * Turns ProviderData into page-facing strings and composes a display name. One flag chooses
 * external or internal ids for both provider and organization. The empty constructor leaves all
 * values at defaults.
 */
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ProviderPageData
    {
        public ProviderPageData()
        {
        }
        public ProviderPageData(long providerId, bool useExternalIds)
        {
            var provider = new ProviderData(providerId, useExternalIds);
            ProviderId = useExternalIds ? provider.ExternalProviderId : provider.ProviderId.ToString(CultureInfo.InvariantCulture);
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(provider.OrganizationId) : provider.OrganizationId.ToString(CultureInfo.InvariantCulture);
            // DisplayName is ShortName, " - ", FirstName, a space and LastName, so "AB", "Cy" and
            // "Do" give "AB - Cy Do". A null part concatenates as empty, so a null ShortName gives
            // " - Cy Do". MiddleName and Title are left out.
            DisplayName = provider.ShortName + " - " + provider.FirstName + " " + provider.LastName;
            FirstName = provider.FirstName;
            MiddleName = provider.MiddleName;
            LastName = provider.LastName;
            Title = provider.Title;
            ShortName = provider.ShortName;
            IsHidden = provider.IsHidden;
        }

        public string ProviderId { get; set; }
        public string OrganizationId { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Title { get; set; }
        public string ShortName { get; set; }
        public bool IsHidden { get; set; }
    }
}
