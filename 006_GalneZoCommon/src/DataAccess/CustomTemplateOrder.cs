using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess;

/// <summary>
/// A saved order of template slots at a location, either for a built-in template or, with
/// Template.Custom, for one custom template. CustomOrder is stored as "1,2,3".
/// </summary>
public class CustomTemplateOrder : TableRowBase
{
	public CustomTemplateOrder(long id) : base(id)
	{
	}

	public long CustomTemplateOrderId => Id;
	public int OrganizationId => (int)DataRow["OrganizationID"];
	public long LocationId => (long)DataRow["LocationID"];
	public Template Template => (Template)Convert.ToInt16(DataRow["TemplateID"]);
	public long? CustomTemplateId => GetColumnData<long?>("CustomTemplateID", null);
	public string Name => (string)DataRow["Name"];
	public int[] CustomOrder => ((string)DataRow["CustomOrder"]).FromStringToIntArray();

	protected override string TableName => "CustomTemplateOrder";
	protected override string PrimaryKeyName => "CustomTemplateOrderID";

	public static long AddCustomTemplateOrder(int organizationId, long locationId, long customTemplateId, string name, int[] customOrder)
		=> AddCustomTemplateOrder(organizationId, locationId, Template.Custom, customTemplateId, name, customOrder);

	public static long AddCustomTemplateOrder(int organizationId, long locationId, Template template, string name, int[] customOrder)
		=> AddCustomTemplateOrder(organizationId, locationId, template, null, name, customOrder);

	/// <summary>
	/// Returns the new id: from seq_CustomTemplateOrder on MSSQL and PostgreSQL, from the identity column on VistaDB.
	/// </summary>
	private static long AddCustomTemplateOrder(int organizationId, long locationId, Template template, long? customTemplateId, string name, int[] customOrder)
	{
		using var connection = GetConnection();
		connection.Open();

		long customTemplateOrderId;
		DbCommand command;
		switch (DataStore.DataProvider)
		{
			case DataProvider.MSSQL:
				command = GetCommand("SELECT NEXT VALUE FOR seq_CustomTemplateOrder", connection);
				customTemplateOrderId = Convert.ToInt64(command.ExecuteScalar());
				command.Dispose();
				command = GetCommand("INSERT INTO CustomTemplateOrder (CustomTemplateOrderID, OrganizationID, LocationID, TemplateID, CustomTemplateID, Name, CustomOrder) VALUES (@CustomTemplateOrderId, @OrganizationId, @LocationId, @TemplateId, @CustomTemplateId, @Name, @CustomOrder)", connection);
				command.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);
				break;
			case DataProvider.Postgresql:
				command = GetCommand("SELECT nextval('seq_CustomTemplateOrder')", connection);
				customTemplateOrderId = Convert.ToInt64(command.ExecuteScalar());
				command.Dispose();
				command = GetCommand("INSERT INTO CustomTemplateOrder (CustomTemplateOrderID, OrganizationID, LocationID, TemplateID, CustomTemplateID, Name, CustomOrder) VALUES (@CustomTemplateOrderId, @OrganizationId, @LocationId, @TemplateId, @CustomTemplateId, @Name, @CustomOrder)", connection);
				command.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);
				break;
			case DataProvider.VistaDB:
				customTemplateOrderId = -1L;
				command = GetCommand("INSERT INTO CustomTemplateOrder (OrganizationID, LocationID, TemplateID, CustomTemplateID, Name, CustomOrder) VALUES (@OrganizationId, @LocationId, @TemplateId, @CustomTemplateId, @Name, @CustomOrder); SELECT @@IDENTITY;", connection);
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}

		command.Parameters.AddWithValue("@OrganizationId", organizationId);
		command.Parameters.AddWithValue("@LocationId", locationId);
		command.Parameters.AddWithValue("@TemplateId", (short)template);
		command.Parameters.AddWithValue("@CustomTemplateId", customTemplateId ?? (object)DBNull.Value);
		command.Parameters.AddWithValue("@Name", name);
		command.Parameters.AddWithValue("@CustomOrder", customOrder.FromIntArrayToString());

		if (DataStore.DataProvider != DataProvider.VistaDB)
			command.ExecuteNonQuery();
		else
			customTemplateOrderId = Convert.ToInt64(command.ExecuteScalar());

		command.Dispose();
		connection.Close();

		return customTemplateOrderId;
	}

	public static void DeleteCustomTemplateOrder(long customTemplateOrderId)
	{
		using var connection = GetConnection();
		using var command = GetCommand("DELETE FROM CustomTemplateOrder WHERE CustomTemplateOrderID = @CustomTemplateOrderId", connection);
		command.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);
		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}

	public static IEnumerable<long> GetCustomTemplateOrdersByOrganizationId(int organizationId)
		=> GetCustomTemplateOrderIds("OrganizationID = @OrganizationId", ("@OrganizationId", organizationId));

	public static IEnumerable<long> GetCustomTemplateOrdersByLocationId(long locationId, long customTemplateId)
		=> GetCustomTemplateOrderIds("LocationID = @LocationId AND CustomTemplateID = @CustomTemplateId", ("@LocationId", locationId), ("@CustomTemplateId", customTemplateId));

	public static IEnumerable<long> GetCustomTemplateOrdersByLocationId(long locationId, Template template)
		=> GetCustomTemplateOrderIds("LocationID = @LocationId AND TemplateID = @TemplateId", ("@LocationId", locationId), ("@TemplateId", (short)template));

	/// <summary>
	/// Throws when no order has this id, because Rows[0] does not exist.
	/// </summary>
	public static int GetOrganizationIdForCustomTemplateOrder(long customTemplateOrderId)
	{
		using var connection = GetConnection();
		using var adapter = GetDataAdapter("SELECT OrganizationID FROM CustomTemplateOrder WHERE CustomTemplateOrderID = @CustomTemplateOrderId", connection);
		adapter.SelectCommand.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);
		using var ds = new DataSet();
		adapter.Fill(ds);
		return (int)ds.Tables[0].Rows[0]["OrganizationID"];
	}

	private static long[] GetCustomTemplateOrderIds(string where, params (string Name, object Value)[] parameters)
	{
		using var connection = GetConnection();
		using var adapter = GetDataAdapter("SELECT CustomTemplateOrderID FROM CustomTemplateOrder WHERE " + where + " ORDER BY CustomTemplateOrderID", connection);
		foreach (var (name, value) in parameters)
			adapter.SelectCommand.Parameters.AddWithValue(name, value);
		using var ds = new DataSet();
		adapter.Fill(ds);

		var customTemplateOrderIds = new long[ds.Tables[0].Rows.Count];
		for (var i = 0; i < customTemplateOrderIds.Length; i++)
			customTemplateOrderIds[i] = (long)ds.Tables[0].Rows[i]["CustomTemplateOrderID"];

		return customTemplateOrderIds;
	}
}
