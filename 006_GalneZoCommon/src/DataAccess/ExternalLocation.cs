namespace GalneZo.Common.DataAccess;

/// <summary>
/// Maps external location ids to internal ones.
/// </summary>
public static class ExternalLocation
{
	public static string GetExternalId(long locationId) => ExternalIdMap.GetExternalId("ExternalLocation", "LocationID", locationId);

	public static long GetInternalId(string externalId) => ExternalIdMap.GetInternalId("ExternalLocation", "LocationID", externalId);

	public static bool DoesExternalLocationExist(string externalId, out long locationId)
	{
		locationId = GetInternalId(externalId);
		return locationId != -1;
	}

	public static void AddExternalLocation(string externalId, long locationId) => ExternalIdMap.AddExternalId("ExternalLocation", "LocationID", externalId, locationId);
}
