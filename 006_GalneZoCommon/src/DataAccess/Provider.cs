using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess;

/// <summary>
/// A treating provider of an organization. Hidden providers stay in the table.
/// </summary>
public class Provider : TableRowBase
{
	public Provider(long id) : base(id)
	{
	}

	public long ProviderId => Id;
	public int OrganizationId => (int)DataRow["OrganizationID"];
	public string FirstName => GetColumnData("FirstName", string.Empty);
	public string MiddleName => GetColumnData("MiddleName", string.Empty);
	public string LastName => GetColumnData("LastName", string.Empty);
	public string Title => GetColumnData("Title", string.Empty);
	public string ShortName => GetColumnData("ShortName", string.Empty);
	public bool IsHidden => (bool)DataRow["IsHidden"];

	protected override string TableName => "Provider";
	protected override string PrimaryKeyName => "ProviderID";

	/// <summary>
	/// Returns the new id: from seq_Provider on MSSQL and PostgreSQL, from the identity column on VistaDB.
	/// </summary>
	public static long AddProvider(int organizationId, string firstName, string middleName, string lastName, string title, string shortName, bool isHidden)
	{
		using var connection = GetConnection();
		connection.Open();

		long providerId;
		DbCommand command;
		switch (DataStore.DataProvider)
		{
			case DataProvider.MSSQL:
				command = GetCommand("SELECT NEXT VALUE FOR seq_Provider", connection);
				providerId = Convert.ToInt64(command.ExecuteScalar());
				command.Dispose();
				command = GetCommand("INSERT INTO Provider (ProviderID, OrganizationID, FirstName, MiddleName, LastName, Title, ShortName, IsHidden) VALUES (@ProviderId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Title, @ShortName, @IsHidden)", connection);
				command.Parameters.AddWithValue("@ProviderId", providerId);
				break;
			case DataProvider.Postgresql:
				command = GetCommand("SELECT nextval('seq_Provider')", connection);
				providerId = Convert.ToInt64(command.ExecuteScalar());
				command.Dispose();
				command = GetCommand("INSERT INTO Provider (ProviderID, OrganizationID, FirstName, MiddleName, LastName, Title, ShortName, IsHidden) VALUES (@ProviderId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Title, @ShortName, @IsHidden)", connection);
				command.Parameters.AddWithValue("@ProviderId", providerId);
				break;
			case DataProvider.VistaDB:
				providerId = -1L;
				command = GetCommand("INSERT INTO Provider (OrganizationID, FirstName, MiddleName, LastName, Title, ShortName, IsHidden) VALUES (@OrganizationId, @FirstName, @MiddleName, @LastName, @Title, @ShortName, @IsHidden); SELECT @@IDENTITY;", connection);
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}

		AddProviderParameters(command, organizationId, firstName, middleName, lastName, title, shortName, isHidden);

		if (DataStore.DataProvider != DataProvider.VistaDB)
			command.ExecuteNonQuery();
		else
			providerId = Convert.ToInt64(command.ExecuteScalar());

		command.Dispose();
		connection.Close();

		return providerId;
	}

	/// <summary>
	/// Adds a provider under an id the caller chose.
	/// </summary>
	public static void AddProvider(long providerId, int organizationId, string firstName, string middleName, string lastName, string title, string shortName, bool isHidden)
	{
		using var connection = GetConnection();
		using var command = GetCommand("INSERT INTO Provider (ProviderID, OrganizationID, FirstName, MiddleName, LastName, Title, ShortName, IsHidden) VALUES (@ProviderId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Title, @ShortName, @IsHidden)", connection);
		command.Parameters.AddWithValue("@ProviderId", providerId);
		AddProviderParameters(command, organizationId, firstName, middleName, lastName, title, shortName, isHidden);
		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}

	public static void UpdateProvider(long providerId, int organizationId, string firstName, string middleName, string lastName, string title, string shortName, bool isHidden)
	{
		using var connection = GetConnection();
		using var command = GetCommand("UPDATE Provider SET OrganizationID = @OrganizationId, FirstName = @FirstName, MiddleName = @MiddleName, LastName = @LastName, Title = @Title, ShortName = @ShortName, IsHidden = @IsHidden WHERE ProviderID = @ProviderId", connection);
		command.Parameters.AddWithValue("@ProviderId", providerId);
		AddProviderParameters(command, organizationId, firstName, middleName, lastName, title, shortName, isHidden);
		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}

	/// <summary>
	/// -1 is answered false without a query.
	/// </summary>
	public static bool DoesProviderExist(long providerId)
	{
		if (providerId == -1)
		{
			return false;
		}

		using var connection = GetConnection();
		using var command = GetCommand("SELECT COUNT(1) FROM Provider WHERE ProviderID = @ProviderId", connection);
		command.Parameters.AddWithValue("@ProviderId", providerId);
		connection.Open();
		var count = Convert.ToInt32(command.ExecuteScalar());
		connection.Close();
		return count != 0;
	}

	public static IEnumerable<long> GetAllProvidersForOrganization(int organizationId)
	{
		using var connection = GetConnection();
		using var adapter = GetDataAdapter("SELECT ProviderID FROM Provider WHERE OrganizationID = @OrganizationId ORDER BY ProviderID", connection);
		adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
		using var ds = new DataSet();
		adapter.Fill(ds);

		var providerIds = new long[ds.Tables[0].Rows.Count];
		for (var i = 0; i < providerIds.Length; i++)
			providerIds[i] = (long)ds.Tables[0].Rows[i]["ProviderID"];

		return providerIds;
	}

	/// <summary>
	/// The lowest provider id of the organization, or -1 when it has none.
	/// </summary>
	public static long GetFirstProvider(int organizationId)
	{
		using var connection = GetConnection();
		using var command = GetCommand("SELECT MIN(ProviderID) FROM Provider WHERE OrganizationID = @OrganizationId", connection);
		command.Parameters.AddWithValue("@OrganizationId", organizationId);
		connection.Open();
		var result = command.ExecuteScalar();
		connection.Close();
		return result == null || result == DBNull.Value ? -1L : Convert.ToInt64(result);
	}

	/// <summary>
	/// Throws when no provider has this id, because Rows[0] does not exist.
	/// </summary>
	public static int GetOrganizationIdForProvider(long providerId)
	{
		using var connection = GetConnection();
		using var adapter = GetDataAdapter("SELECT OrganizationID FROM Provider WHERE ProviderID = @ProviderId", connection);
		adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", providerId);
		using var ds = new DataSet();
		adapter.Fill(ds);
		return (int)ds.Tables[0].Rows[0]["OrganizationID"];
	}

	private static void AddProviderParameters(DbCommand command, int organizationId, string firstName, string middleName, string lastName, string title, string shortName, bool isHidden)
	{
		command.Parameters.AddWithValue("@OrganizationId", organizationId);
		command.Parameters.AddWithValue("@FirstName", firstName ?? (object)DBNull.Value);
		command.Parameters.AddWithValue("@MiddleName", middleName ?? (object)DBNull.Value);
		command.Parameters.AddWithValue("@LastName", lastName ?? (object)DBNull.Value);
		command.Parameters.AddWithValue("@Title", title ?? (object)DBNull.Value);
		command.Parameters.AddWithValue("@ShortName", shortName ?? (object)DBNull.Value);
		command.Parameters.AddWithValue("@IsHidden", isHidden);
	}
}
