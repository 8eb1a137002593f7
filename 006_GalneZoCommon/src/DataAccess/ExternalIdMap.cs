using System;

namespace GalneZo.Common.DataAccess;

/// <summary>
/// Shared SQL of the External* tables, each holding (ExternalID, internal id column). -1 means no
/// internal id is mapped, null that no external id is.
/// </summary>
internal static class ExternalIdMap
{
	internal static string GetExternalId(string tableName, string idColumnName, object id)
	{
		using var connection = DataStore.GetConnection();
		using var command = DataStore.GetCommand("SELECT ExternalID FROM " + tableName + " WHERE " + idColumnName + " = @Id", connection);
		command.Parameters.AddWithValue("@Id", id);
		connection.Open();
		var externalId = command.ExecuteScalar() as string;
		connection.Close();
		return externalId;
	}

	internal static long GetInternalId(string tableName, string idColumnName, string externalId)
	{
		using var connection = DataStore.GetConnection();
		using var command = DataStore.GetCommand("SELECT " + idColumnName + " FROM " + tableName + " WHERE ExternalID = @ExternalId", connection);
		command.Parameters.AddWithValue("@ExternalId", externalId ?? (object)DBNull.Value);
		connection.Open();
		var result = command.ExecuteScalar();
		connection.Close();
		return result == null ? -1L : Convert.ToInt64(result);
	}

	internal static void AddExternalId(string tableName, string idColumnName, string externalId, object id)
	{
		using var connection = DataStore.GetConnection();
		using var command = DataStore.GetCommand("INSERT INTO " + tableName + " (ExternalID, " + idColumnName + ") VALUES (@ExternalId, @Id)", connection);
		command.Parameters.AddWithValue("@ExternalId", externalId);
		command.Parameters.AddWithValue("@Id", id);
		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}
}
