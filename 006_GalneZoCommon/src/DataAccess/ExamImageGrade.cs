/*
 * Keeps a grade and free-text comment for each exam image, with organization and location, in rows
 * identified by their own long ID. Adding uses the same provider split as the filter-level table:
 * a sequence value fetched and inserted explicitly on MSSQL and Postgres, and an identity read
 * back with @@IDENTITY on VistaDB. Lookups by exam image return the row ID, updates and single
 * deletes address that ID, and a batch delete removes rows for a list of exam images. Each method
 * opens and closes its own connection, and the Grade enum travels as a short in both directions.
 */
using System;
using System.Collections.Generic;

namespace GalneZo.Common.DataAccess;

public class ExamImageGrade : TableRowBase
{
	/// <summary>
	/// Only the ID reaches the base; the properties read columns of its DataRow.
	/// </summary>
	public ExamImageGrade(long id) : base(id)
	{
	}

	public long ExamImageGradeId => Id;
	public int OrganizationId => (int)DataRow["OrganizationID"];
	public long LocationId => (long)DataRow["LocationID"];
	public long ExamImageId => (long)DataRow["ExamImageID"];
	/// <summary>
	/// GradeID is read through Convert.ToInt16 so the enum cast works whatever numeric type the
	/// column comes back as.
	/// </summary>
	public Grade Grade => (Grade)Convert.ToInt16(DataRow["GradeID"]);
	public string Comment => (string)DataRow["Comment"];

	protected override string TableName => "ExamImageGrade";
	protected override string PrimaryKeyName => "ExamImageGradeID";

	/// <summary>
	/// Returns the new row's ID; the comment is stored as given, alongside the grade's short value.
	/// </summary>
	public static long AddExamImageGrade(int organizationId, long locationId, long examImageId, Grade grade, string comment)
	{
		using var connection = GetConnection();
		connection.Open();

		long newExamImageGradeId;

		switch (DataStore.DataProvider)
		{
			default:
				throw new ArgumentOutOfRangeException();

			case DataProvider.MSSQL:
				{
					// Reserves the ID from seq_ExamImageGrade before inserting, so the returned ID
					// is known even though the insert returns nothing.
					var idCommand = GetCommand(@"SELECT NEXT VALUE FOR seq_ExamImageGrade", connection);

					newExamImageGradeId = Convert.ToInt64(idCommand.ExecuteScalar());

					idCommand.Dispose();

					var command = GetCommand(@"INSERT INTO ExamImageGrade (ExamImageGradeID, OrganizationID, LocationID, ExamImageID, GradeID, Comment) VALUES (@ExamImageGradeId, @OrganizationId, @LocationId, @ExamImageId, @GradeId, @Comment)", connection);
					command.Parameters.AddWithValue("@ExamImageGradeId", newExamImageGradeId);

					command.Parameters.AddWithValue("@OrganizationId", organizationId);
					command.Parameters.AddWithValue("@LocationId", locationId);
					command.Parameters.AddWithValue("@ExamImageId", examImageId);
					command.Parameters.AddWithValue("@GradeId", (short)grade);
					command.Parameters.AddWithValue("@Comment", comment);

					command.ExecuteNonQuery();
					command.Dispose();

					break;
				}
			case DataProvider.Postgresql:
				{
					// Postgres form of the same reserve-then-insert steps.
					var idCommand = GetCommand(@"SELECT nextval('seq_ExamImageGrade')", connection);

					newExamImageGradeId = Convert.ToInt64(idCommand.ExecuteScalar());

					idCommand.Dispose();

					var command = GetCommand(@"INSERT INTO ExamImageGrade (ExamImageGradeID, OrganizationID, LocationID, ExamImageID, GradeID, Comment) VALUES (@ExamImageGradeId, @OrganizationId, @LocationId, @ExamImageId, @GradeId, @Comment)", connection);
					command.Parameters.AddWithValue("@ExamImageGradeId", newExamImageGradeId);

					command.Parameters.AddWithValue("@OrganizationId", organizationId);
					command.Parameters.AddWithValue("@LocationId", locationId);
					command.Parameters.AddWithValue("@ExamImageId", examImageId);
					command.Parameters.AddWithValue("@GradeId", (short)grade);
					command.Parameters.AddWithValue("@Comment", comment);

					command.ExecuteNonQuery();
					command.Dispose();
					break;
				}
			case DataProvider.VistaDB:
				{
					newExamImageGradeId = -1L;

					// The insert and the @@IDENTITY select run as one batch; ExecuteScalar returns
					// the identity the insert produced, replacing the -1 set above.
					var command = GetCommand(@"INSERT INTO ExamImageGrade (OrganizationID, LocationID, ExamImageID, GradeID, Comment) VALUES (@OrganizationId, @LocationId, @ExamImageId, @GradeId, @Comment); SELECT @@IDENTITY;", connection);

					command.Parameters.AddWithValue("@OrganizationId", organizationId);
					command.Parameters.AddWithValue("@LocationId", locationId);
					command.Parameters.AddWithValue("@ExamImageId", examImageId);
					command.Parameters.AddWithValue("@GradeId", (short)grade);
					command.Parameters.AddWithValue("@Comment", comment);

					newExamImageGradeId = Convert.ToInt64(command.ExecuteScalar());

					command.Dispose();
					break;
				}
		}

		connection.Close();

		return newExamImageGradeId;
	}

	/// <summary>
	/// True with the found ID when the exam image has a grade row, false with -1 otherwise; if
	/// several rows exist, the first one returned is used.
	/// </summary>
	public static bool DoesExamImageGradeExist(long examImageId, out long examImageGradeId)
	{
		using var connection = GetConnection();
		using var command = GetCommand(@"SELECT ExamImageGradeID from ExamImageGrade WHERE ExamImageID = @ExamImageId", connection);

		command.Parameters.AddWithValue("@ExamImageId", examImageId);

		connection.Open();

		var result = command.ExecuteScalar();

		connection.Close();

		if (result != null)
		{
			examImageGradeId = Convert.ToInt64(result);
			return true;
		}

		examImageGradeId = -1L;
		return false;
	}

	/// <summary>
	/// Returns the grade row's ID for the exam image, not a grade value or a count. When no row
	/// matches, ExecuteScalar gives null and Convert.ToInt64(null) yields 0, so here 0 means no
	/// row, where DoesExamImageGradeExist would give -1.
	/// </summary>
	public static long GetExamImageGrade(long examImageId)
	{
		using var connection = GetConnection();
		using var command = GetCommand(@"SELECT ExamImageGradeID from ExamImageGrade WHERE ExamImageID = @ExamImageId", connection);

		command.Parameters.AddWithValue("@ExamImageId", examImageId);

		connection.Open();

		var count = command.ExecuteScalar();

		connection.Close();

		return Convert.ToInt64(count);
	}

	/// <summary>
	/// Overwrites both the grade and the comment of the row with this ID; an ID with no row updates
	/// nothing.
	/// </summary>
	public static void UpdateExamImageGrade(long examImageGradeId, Grade grade, string comment)
	{
		using var connection = GetConnection();
		using var command = GetCommand(@"UPDATE ExamImageGrade SET GradeID = @GradeId, Comment = @Comment WHERE ExamImageGradeID = @ExamImageGradeId", connection);

		command.Parameters.AddWithValue("@ExamImageGradeId", examImageGradeId);
		command.Parameters.AddWithValue("@GradeId", (short)grade);
		command.Parameters.AddWithValue("@Comment", comment);

		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}

	public static void DeleteExamImageGrade(long examImageGradeId)
	{
		using var connection = GetConnection();
		using var command = GetCommand(@"DELETE FROM ExamImageGrade WHERE ExamImageGradeID = @ExamImageGradeId", connection);

		command.Parameters.AddWithValue("@ExamImageGradeId", examImageGradeId);

		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}

	/// <summary>
	/// Deletes grade rows for all listed exam images and returns how many were removed; an empty
	/// list returns 0 without connecting. MSSQL and VistaDB inline the ids into IN, e.g. [12, 40]
	/// gives IN (12,40), while Postgres binds the list as one array for ANY.
	/// </summary>
	public static int DeleteExamImageGradeForExamImageIds(List<long> examImageIds)
	{
		var rowsAffected = 0;

		if (examImageIds.Count > 0)
		{
			using var connection = GetConnection();
			connection.Open();

			switch (DataStore.DataProvider)
			{
				case DataProvider.MSSQL:
				case DataProvider.VistaDB:
					{
						var ids = string.Join(",", examImageIds);
						if (!string.IsNullOrEmpty(ids))
						{
							using var command = GetCommand($@"DELETE FROM ExamImageGrade WHERE ExamImageID IN ({ids})", connection);
							rowsAffected = command.ExecuteNonQuery();
						}

						break;
					}
				case DataProvider.Postgresql:
					{
						using var command = GetCommand(@"DELETE FROM ExamImageGrade WHERE ExamImageID = ANY(@examImageIds)", connection);
						command.Parameters.AddWithValue("@examImageIds", examImageIds);
						rowsAffected = command.ExecuteNonQuery();

						break;
					}
				default:
					throw new ArgumentOutOfRangeException();
			}

			connection.Close();
		}

		return rowsAffected;
	}
}
