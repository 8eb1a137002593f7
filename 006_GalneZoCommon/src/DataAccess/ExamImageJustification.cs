using System;
using System.Data.Common;

namespace GalneZo.Common.DataAccess;

/// <summary>
/// The justification text for one exam image. The static methods are keyed by the exam image id.
/// </summary>
public class ExamImageJustification : TableRowBase
{
	public ExamImageJustification(long id) : base(id)
	{
	}

	public long ExamImageJustificationId => Id;
	public string Justification => (string)DataRow["Justification"];

	protected override string TableName => "ExamImageJustification";
	protected override string PrimaryKeyName => "ExamImageJustificationID";

	/// <summary>
	/// Returns the new id: from seq_ExamImageJustification on MSSQL and PostgreSQL, from the identity column on VistaDB.
	/// </summary>
	public static long AddExamImageJustification(int organizationId, long locationId, long examImageId, string justification)
	{
		using var connection = GetConnection();
		connection.Open();

		long examImageJustificationId;
		DbCommand command;
		switch (DataStore.DataProvider)
		{
			case DataProvider.MSSQL:
				command = GetCommand("SELECT NEXT VALUE FOR seq_ExamImageJustification", connection);
				examImageJustificationId = Convert.ToInt64(command.ExecuteScalar());
				command.Dispose();
				command = GetCommand("INSERT INTO ExamImageJustification (ExamImageJustificationID, OrganizationID, LocationID, ExamImageID, Justification) VALUES (@ExamImageJustificationId, @OrganizationId, @LocationId, @ExamImageId, @Justification)", connection);
				command.Parameters.AddWithValue("@ExamImageJustificationId", examImageJustificationId);
				break;
			case DataProvider.Postgresql:
				command = GetCommand("SELECT nextval('seq_ExamImageJustification')", connection);
				examImageJustificationId = Convert.ToInt64(command.ExecuteScalar());
				command.Dispose();
				command = GetCommand("INSERT INTO ExamImageJustification (ExamImageJustificationID, OrganizationID, LocationID, ExamImageID, Justification) VALUES (@ExamImageJustificationId, @OrganizationId, @LocationId, @ExamImageId, @Justification)", connection);
				command.Parameters.AddWithValue("@ExamImageJustificationId", examImageJustificationId);
				break;
			case DataProvider.VistaDB:
				examImageJustificationId = -1L;
				command = GetCommand("INSERT INTO ExamImageJustification (OrganizationID, LocationID, ExamImageID, Justification) VALUES (@OrganizationId, @LocationId, @ExamImageId, @Justification); SELECT @@IDENTITY;", connection);
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}

		command.Parameters.AddWithValue("@OrganizationId", organizationId);
		command.Parameters.AddWithValue("@LocationId", locationId);
		command.Parameters.AddWithValue("@ExamImageId", examImageId);
		command.Parameters.AddWithValue("@Justification", justification);

		if (DataStore.DataProvider != DataProvider.VistaDB)
			command.ExecuteNonQuery();
		else
			examImageJustificationId = Convert.ToInt64(command.ExecuteScalar());

		command.Dispose();
		connection.Close();

		return examImageJustificationId;
	}

	public static bool DoesExamImageJustificationExist(long examImageId) => DoesExamImageJustificationExist(examImageId, out _);

	/// <summary>
	/// On a miss, returns false and sets the out id to -1.
	/// </summary>
	public static bool DoesExamImageJustificationExist(long examImageId, out long examImageJustificationId)
	{
		using var connection = GetConnection();
		using var command = GetCommand("SELECT ExamImageJustificationID FROM ExamImageJustification WHERE ExamImageID = @ExamImageId", connection);
		command.Parameters.AddWithValue("@ExamImageId", examImageId);
		connection.Open();
		var result = command.ExecuteScalar();
		connection.Close();

		examImageJustificationId = result == null ? -1L : Convert.ToInt64(result);
		return result != null;
	}

	/// <summary>
	/// Returns the text, or null when the image has none.
	/// </summary>
	public static string GetExamImageJustification(long examImageId)
	{
		using var connection = GetConnection();
		using var command = GetCommand("SELECT Justification FROM ExamImageJustification WHERE ExamImageID = @ExamImageId", connection);
		command.Parameters.AddWithValue("@ExamImageId", examImageId);
		connection.Open();
		var justification = command.ExecuteScalar() as string;
		connection.Close();
		return justification;
	}

	public static void UpdateExamImageJustification(long examImageId, string justification)
	{
		using var connection = GetConnection();
		using var command = GetCommand("UPDATE ExamImageJustification SET Justification = @Justification WHERE ExamImageID = @ExamImageId", connection);
		command.Parameters.AddWithValue("@ExamImageId", examImageId);
		command.Parameters.AddWithValue("@Justification", justification);
		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}

	public static void DeleteExamImageJustification(long examImageId)
	{
		using var connection = GetConnection();
		using var command = GetCommand("DELETE FROM ExamImageJustification WHERE ExamImageID = @ExamImageId", connection);
		command.Parameters.AddWithValue("@ExamImageId", examImageId);
		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}
}
