namespace GalneZo.Common.DataAccess;

/// <summary>
/// Maps external organization ids to internal ones.
/// </summary>
public static class ExternalOrganization
{
	public static string GetExternalId(int organizationId) => ExternalIdMap.GetExternalId("ExternalOrganization", "OrganizationID", organizationId);

	public static int GetInternalId(string externalId) => (int)ExternalIdMap.GetInternalId("ExternalOrganization", "OrganizationID", externalId);

	public static bool DoesExternalOrganizationExist(string externalId, out int organizationId)
	{
		organizationId = GetInternalId(externalId);
		return organizationId != -1;
	}

	public static void AddExternalOrganization(string externalId, int organizationId) => ExternalIdMap.AddExternalId("ExternalOrganization", "OrganizationID", externalId, organizationId);
}
