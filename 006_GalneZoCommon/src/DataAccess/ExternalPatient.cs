namespace GalneZo.Common.DataAccess;

/// <summary>
/// Maps external patient ids to internal ones.
/// </summary>
public static class ExternalPatient
{
	public static string GetExternalId(long patientId) => ExternalIdMap.GetExternalId("ExternalPatient", "PatientID", patientId);

	public static long GetInternalId(string externalId) => ExternalIdMap.GetInternalId("ExternalPatient", "PatientID", externalId);

	public static void AddExternalPatient(string externalId, long patientId) => ExternalIdMap.AddExternalId("ExternalPatient", "PatientID", externalId, patientId);
}
