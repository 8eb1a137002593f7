/*
 * Wraps OnlineUserData into page-facing form in which both the user id and the organization id are
 * strings. The single useExternalIds flag picks external or internal ids for both. The empty
 * constructor leaves all values null.
 */
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class OnlineUserPageData
    {
        public OnlineUserPageData()
        {
        }
        public OnlineUserPageData(long onlineUserId, bool useExternalIds)
        {
            var onlineUser = new OnlineUserData(onlineUserId, useExternalIds);
            // OnlineUserData has already chosen the external user id, so this line only selects
            // between it and the internal id as text. The organization's external id is looked up
            // separately.
            OnlineUserId = useExternalIds ? onlineUser.ExternalOnlineUserId : onlineUser.OnlineUserId.ToString(CultureInfo.InvariantCulture);
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(onlineUser.OrganizationId) : onlineUser.OrganizationId.ToString(CultureInfo.InvariantCulture);
            Email = onlineUser.Email;
            FirstName = onlineUser.FirstName;
            LastName = onlineUser.LastName;
            Username = onlineUser.Username;
        }

        public string OnlineUserId { get; set; }
        public string OrganizationId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Username { get; set; }
    }
}
