/*
 * Loads an OnlineUser by id and copies its identity and name fields. ExternalOnlineUserId is the
 * ExternalOnlineUser id when useExternalIds is set, and otherwise the numeric id as
 * invariant-culture text. Both arguments are required, and there is no parameterless constructor.
 */
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class OnlineUserData
    {
        public OnlineUserData(long onlineUserId, bool useExternalIds)
        {
            var onlineUser = new OnlineUser(onlineUserId);
            // The external lookup uses the id passed in, not the one read back from the loaded
            // user.
            ExternalOnlineUserId = useExternalIds ? ExternalOnlineUser.GetExternalId(onlineUserId) : onlineUser.OnlineUserId.ToString(CultureInfo.InvariantCulture);
            OnlineUserId = onlineUser.OnlineUserId;
            OrganizationId = onlineUser.OrganizationId;
            Email = onlineUser.Email;
            FirstName = onlineUser.FirstName;
            LastName = onlineUser.LastName;
            Username = onlineUser.Username;
        }

        public string ExternalOnlineUserId { get; set; }
        public long OnlineUserId { get; set; }
        public int OrganizationId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Username { get; set; }
    }
}
