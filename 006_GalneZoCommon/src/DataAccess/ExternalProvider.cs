namespace GalneZo.Common.DataAccess;

/// <summary>
/// Maps external provider ids to internal ones.
/// </summary>
public static class ExternalProvider
{
	public static string GetExternalId(long providerId) => ExternalIdMap.GetExternalId("ExternalProvider", "ProviderID", providerId);

	public static long GetInternalId(string externalId) => ExternalIdMap.GetInternalId("ExternalProvider", "ProviderID", externalId);

	public static bool DoesExternalProviderExist(string externalId, out long providerId)
	{
		providerId = GetInternalId(externalId);
		return providerId != -1;
	}

	public static void AddExternalProvider(string externalId, long providerId) => ExternalIdMap.AddExternalId("ExternalProvider", "ProviderID", externalId, providerId);
}
