/*
 * Loads a Provider by id and copies its names, short name, organization and hidden flag.
 * ExternalProviderId is the ExternalProvider id when useExternalIds is set, and otherwise the
 * provider id as invariant-culture text. There is no parameterless constructor.
 */
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ProviderData
    {
        public ProviderData(long providerId, bool useExternalIds)
        {
            var provider = new Provider(providerId);
            // The external lookup takes the id read back from the loaded provider, not the
            // constructor argument.
            ExternalProviderId = useExternalIds ? ExternalProvider.GetExternalId(provider.ProviderId) : provider.ProviderId.ToString(CultureInfo.InvariantCulture);
            ProviderId = provider.ProviderId;
            OrganizationId = provider.OrganizationId;
            FirstName = provider.FirstName;
            MiddleName = provider.MiddleName;
            LastName = provider.LastName;
            Title = provider.Title;
            ShortName = provider.ShortName;
            IsHidden = provider.IsHidden;
        }

        public string ExternalProviderId { get; set; }
        public long ProviderId { get; set; }
        public int OrganizationId { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Title { get; set; }
        public string ShortName { get; set; }
        public bool IsHidden { get; set; }
    }
}
