namespace GalneZo.Common.DataAccess;

/// <summary>
/// Maps external online user ids to internal ones.
/// </summary>
public static class ExternalOnlineUser
{
	public static string GetExternalId(long onlineUserId) => ExternalIdMap.GetExternalId("ExternalOnlineUser", "OnlineUserID", onlineUserId);

	public static long GetInternalId(string externalId) => ExternalIdMap.GetInternalId("ExternalOnlineUser", "OnlineUserID", externalId);

	public static bool DoesExternalOnlineUserExist(string externalId, out long onlineUserId)
	{
		onlineUserId = GetInternalId(externalId);
		return onlineUserId != -1;
	}

	public static void AddExternalOnlineUser(string externalId, long onlineUserId) => ExternalIdMap.AddExternalId("ExternalOnlineUser", "OnlineUserID", externalId, onlineUserId);
}
