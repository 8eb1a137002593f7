/*
 * Gathers three settings strings, one each for the organization, location and user. Each is
 * fetched by its own static lookup with its own id, in that order. The empty constructor leaves
 * all three null.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ServerSettingData
    {
        public ServerSettingData()
        {
        }
        public ServerSettingData(int organizationId, long locationId, long onlineUserId)
        {
            OrganizationSettings = OrganizationSetting.GetSettingsByOrganizationId(organizationId);
            LocationSettings = LocationSetting.GetSettingsByLocationId(locationId);
            OnlineUserSettings = OnlineUserSetting.GetSettingsByOnlineUserId(onlineUserId);
        }

        public string OrganizationSettings { get; set; }
        public string LocationSettings { get; set; }
        public string OnlineUserSettings { get; set; }
    }
}
