/*
 * Keeps per-exam-image custom filter levels, each row tagged with organization and location and
 * identified by its own long ID. Adding a row returns its new ID, taken from a sequence before the
 * insert on MSSQL and Postgres, or from the identity the insert generates on VistaDB. Adding does
 * not look for an existing row for the exam image; DoesExamImageCustomFilterLevelExist returns the
 * ID that the update and single-delete methods take. Each method opens and closes its own
 * connection, and a batch delete removes rows for a list of exam images.
 */
using System;
using System.Collections.Generic;

namespace GalneZo.Common.DataAccess;

public class ExamImageCustomFilterLevel : TableRowBase
{
	/// <summary>
	/// Only the ID is passed on; the column properties below read from the row the base exposes.
	/// </summary>
	public ExamImageCustomFilterLevel(long id) : base(id)
	{
	}

	public long ExamImageCustomFilterLevelId => Id;
	public int OrganizationId => (int)DataRow["OrganizationID"];
	public long LocationId => (long)DataRow["LocationID"];
	public long ExamImageId => (long)DataRow["ExamImageID"];
	public int FilterLevel => (int)DataRow["FilterLevel"];

	protected override string TableName => "ExamImageCustomFilterLevel";
	protected override string PrimaryKeyName => "ExamImageCustomFilterLevelID";

	/// <summary>
	/// Returns the ID of the inserted row; an unknown provider throws after the connection is
	/// opened and before any SQL runs.
	/// </summary>
	public static long AddExamImageCustomFilterLevel(int organizationId, long locationId, long examImageId, int filterLevel)
	{
		using var connection = GetConnection();
		connection.Open();

		long newExamImageCustomFilterLevelId;

		switch (DataStore.DataProvider)
		{
			// A default placed first still matches only when no case label does.
			default:
				throw new ArgumentOutOfRangeException();

			case DataProvider.MSSQL:
				{
					// The ID is reserved from the sequence first and then written explicitly, so
					// the insert needs no identity column; a failed insert leaves that sequence
					// value unused.
					var idCommand = GetCommand(@"SELECT NEXT VALUE FOR seq_ExamImageCustomFilterLevel", connection);

					newExamImageCustomFilterLevelId = Convert.ToInt64(idCommand.ExecuteScalar());

					idCommand.Dispose();

					var command = GetCommand(@"INSERT INTO ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID, OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@ExamImageCustomFilterLevelId, @OrganizationId, @LocationId, @ExamImageId, @FilterLevel)", connection);
					command.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", newExamImageCustomFilterLevelId);

					command.Parameters.AddWithValue("@OrganizationId", organizationId);
					command.Parameters.AddWithValue("@LocationId", locationId);
					command.Parameters.AddWithValue("@ExamImageId", examImageId);
					command.Parameters.AddWithValue("@FilterLevel", filterLevel);

					command.ExecuteNonQuery();
					command.Dispose();

					break;
				}
			case DataProvider.Postgresql:
				{
					// Same two-step pattern as the MSSQL branch, with Postgres nextval syntax.
					var idCommand = GetCommand(@"SELECT nextval('seq_ExamImageCustomFilterLevel')", connection);

					newExamImageCustomFilterLevelId = Convert.ToInt64(idCommand.ExecuteScalar());

					idCommand.Dispose();

					var command = GetCommand(@"INSERT INTO ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID, OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@ExamImageCustomFilterLevelId, @OrganizationId, @LocationId, @ExamImageId, @FilterLevel)", connection);
					command.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", newExamImageCustomFilterLevelId);

					command.Parameters.AddWithValue("@OrganizationId", organizationId);
					command.Parameters.AddWithValue("@LocationId", locationId);
					command.Parameters.AddWithValue("@ExamImageId", examImageId);
					command.Parameters.AddWithValue("@FilterLevel", filterLevel);

					command.ExecuteNonQuery();
					command.Dispose();
					break;
				}
			case DataProvider.VistaDB:
				{
					// The -1 is overwritten by the scalar below.
					newExamImageCustomFilterLevelId = -1L;

					// One batch inserts and then selects @@IDENTITY; ExecuteScalar returns that
					// selected value as the new ID, since the insert itself yields no result set.
					var command = GetCommand(@"INSERT INTO ExamImageCustomFilterLevel (OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@OrganizationId, @LocationId, @ExamImageId, @FilterLevel); SELECT @@IDENTITY;", connection);

					command.Parameters.AddWithValue("@OrganizationId", organizationId);
					command.Parameters.AddWithValue("@LocationId", locationId);
					command.Parameters.AddWithValue("@ExamImageId", examImageId);
					command.Parameters.AddWithValue("@FilterLevel", filterLevel);

					newExamImageCustomFilterLevelId = Convert.ToInt64(command.ExecuteScalar());

					command.Dispose();
					break;
				}
		}

		connection.Close();

		return newExamImageCustomFilterLevelId;
	}

	/// <summary>
	/// Returns true with the row's ID when the exam image has a row, otherwise false with -1. With
	/// more than one row, ExecuteScalar gives the first column of whichever row comes back first.
	/// </summary>
	public static bool DoesExamImageCustomFilterLevelExist(long examImageId, out long examImageCustomFilterLevelId)
	{
		using var connection = GetConnection();
		using var command = GetCommand(@"SELECT ExamImageCustomFilterLevelID from ExamImageCustomFilterLevel WHERE ExamImageID = @ExamImageId", connection);

		command.Parameters.AddWithValue("@ExamImageId", examImageId);

		connection.Open();

		var result = command.ExecuteScalar();

		connection.Close();

		// A null result means no row matched.
		if (result != null)
		{
			examImageCustomFilterLevelId = Convert.ToInt64(result);
			return true;
		}

		examImageCustomFilterLevelId = -1L;
		return false;
	}

	/// <summary>
	/// Changes only FilterLevel, addressed by the row's own ID rather than by the exam image.
	/// </summary>
	public static void UpdateExamImageCustomFilterLevel(long examImageCustomFilterLevelId, int filterLevel)
	{
		using var connection = GetConnection();
		using var command = GetCommand(@"UPDATE ExamImageCustomFilterLevel SET FilterLevel = @FilterLevel WHERE ExamImageCustomFilterLevelID = @ExamImageCustomFilterLevelId", connection);

		command.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
		command.Parameters.AddWithValue("@FilterLevel", filterLevel);

		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}

	public static void DeleteExamImageCustomFilterLevel(long examImageCustomFilterLevelId)
	{
		using var connection = GetConnection();
		using var command = GetCommand(@"DELETE FROM ExamImageCustomFilterLevel WHERE ExamImageCustomFilterLevelID = @ExamImageCustomFilterLevelId", connection);

		command.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);

		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}

	/// <summary>
	/// Batch delete by exam image, returning the rows removed; an empty list returns 0 without
	/// connecting. The MSSQL/VistaDB branch builds an IN list from the ids, e.g. [3, 8] gives IN
	/// (3,8), while Postgres passes the list as one array parameter for ANY.
	/// </summary>
	public static int DeleteExamImageCustomFilterLevelsByExamImageIds(List<long> examImageIds)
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
							using var command = GetCommand($@"DELETE FROM ExamImageCustomFilterLevel WHERE ExamImageID IN ({ids})", connection);
							rowsAffected = command.ExecuteNonQuery();
						}

						break;
					}
				case DataProvider.Postgresql:
					{
						using var command = GetCommand(@"DELETE FROM ExamImageCustomFilterLevel WHERE ExamImageID = ANY(@examImageIds)", connection);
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
