/*
 * Stores, looks up, upserts and deletes the link between an exam image and the analysis ID an AI
 * provider issued for it, in a table keyed on the pair (exam image, provider). Each static method
 * opens its own connection from GetConnection, builds commands through GetCommand or
 * GetDataAdapter with named parameters, and closes the connection before returning, so calls need
 * no setup and share no state. Where SQL dialects differ, the current DataStore.DataProvider picks
 * the statement, and a provider other than MSSQL, VistaDB or Postgresql raises
 * ArgumentOutOfRangeException. An instance wraps one row, identified by the two key columns handed
 * to the base.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace GalneZo.Common.DataAccess;

public class ExamImageAIAnalysis : CompositePrimaryKeyTableRowBase
{
	/// <summary>
	/// The constructor passes the same two column names that PrimaryKeyNames lists, each paired
	/// with its key value.
	/// </summary>
	public ExamImageAIAnalysis(long examImageId, short aiProviderId) : base(new()
	{
		{ "ExamImageID", examImageId },
		{ "AIProviderID", aiProviderId }
	})
	{
	}

	public long ExamImageID => (long)DataRow["ExamImageID"];
	/// <summary>
	/// The provider is stored as a short ID; Convert.ToInt16 accepts whatever numeric type the
	/// column comes back as before the enum cast.
	/// </summary>
	public AIProvider AIProvider => (AIProvider)Convert.ToInt16(DataRow["AIProviderID"]);
	public string AnalysisID => (string)DataRow["AnalysisID"];

	protected override string TableName => "ExamImageAIAnalysis";
	protected override IEnumerable<string> PrimaryKeyNames => ["ExamImageID", "AIProviderID"];

	public static void AddExamImageAIAnalysis(long examImageId, AIProvider aiProvider, string analysisId)
	{
		using var connection = GetConnection();

		connection.Open();
		var command = GetCommand(@"INSERT INTO ExamImageAIAnalysis (ExamImageID, AIProviderID, AnalysisID) VALUES (@ExamImageId, @AIProviderId, @AnalysisId)", connection);

		command.Parameters.AddWithValue("@ExamImageId", examImageId);
		// The enum goes in as its short value, the same form AIProvider reads back.
		command.Parameters.AddWithValue("@AIProviderId", (short)aiProvider);
		command.Parameters.AddWithValue("@AnalysisId", analysisId);

		command.ExecuteNonQuery();
		command.Dispose();
		connection.Close();
	}

	/// <summary>
	/// Reads through a DataSet rather than ExecuteScalar; when no row matches the pair, the result
	/// is string.Empty, not null.
	/// </summary>
	public static string GetAIAnalysisIdForExamImage(long examImageId, AIProvider aiProvider)
	{
		string analysisId;

		using var connection = GetConnection();
		using var adapter = GetDataAdapter("SELECT AnalysisID FROM ExamImageAIAnalysis WHERE ExamImageID = @ExamImageId AND AIProviderID = @AIProviderId", connection);

		adapter.SelectCommand.Parameters.AddWithValue("@ExamImageId", examImageId);
		adapter.SelectCommand.Parameters.AddWithValue("@AIProviderId", (short)aiProvider);

		using var set = new DataSet();

		adapter.Fill(set);

		// Only the first returned row is used.
		analysisId = set.Tables[0].Rows.Count > 0 ? (string)set.Tables[0].Rows[0]["AnalysisID"] : string.Empty;

		return analysisId;
	}

	/// <summary>
	/// Reverse lookup that returns the exam image holding the given analysis ID, or -1 when none
	/// matches. If several rows share the ID, only one is returned, with no ordering applied.
	/// </summary>
	public static long GetExamImageIdByAnalysisId(string analysisId)
	{
		var examImageId = -1L;

		using (var connection = GetConnection())
		{
			// Row limiting differs by dialect: TOP 1 for MSSQL and VistaDB, LIMIT 1 for Postgres.
			// The provider is checked before the connection is opened, so an unknown one throws
			// without touching the database.
			var command = DataStore.GetCommand(DataStore.DataProvider switch
			{
				DataProvider.MSSQL or DataProvider.VistaDB => "SELECT TOP 1 ExamImageID FROM ExamImageAIAnalysis WHERE AnalysisID = @AnalysisId",
				DataProvider.Postgresql => "SELECT ExamImageID FROM ExamImageAIAnalysis WHERE AnalysisID = @AnalysisId LIMIT 1",
				_ => throw new ArgumentOutOfRangeException()
			}, connection);

			command.Parameters.AddWithValue("@AnalysisId", analysisId);

			connection.Open();

			var result = command.ExecuteScalar();

			command.Dispose();
			connection.Close();

			// ExecuteScalar yields null when no row comes back, which leaves examImageId at -1.
			if (result != null)
			{
				examImageId = Convert.ToInt64(result);
			}
		}

		return examImageId;
	}

	/// <summary>
	/// Changes only an existing row; if the pair has no row, nothing is written and no error is
	/// raised.
	/// </summary>
	public static void UpdateExamImageAIAnalysis(long examImageId, AIProvider aiProvider, string analysisId)
	{
		using var connection = GetConnection();
		using var command = GetCommand(@"UPDATE ExamImageAIAnalysis SET AnalysisID = @AnalysisId WHERE ExamImageID = @ExamImageId and AIProviderID = @AIProviderId", connection);

		command.Parameters.AddWithValue("@ExamImageId", examImageId);
		command.Parameters.AddWithValue("@AIProviderId", (short)aiProvider);
		command.Parameters.AddWithValue("@AnalysisId", analysisId);

		connection.Open();
		command.ExecuteNonQuery();
		connection.Close();
	}

	/// <summary>
	/// Writes the analysis ID whether or not the pair already has a row, with one dialect-specific
	/// approach per provider, all on the same open connection.
	/// </summary>
	public static void UpsertExamImageAIAnalysis(long examImageId, AIProvider aiProvider, string analysisId)
	{
		using var connection = GetConnection();
		connection.Open();

		switch (DataStore.DataProvider)
		{
			case DataProvider.MSSQL:

				// MERGE matches on both key columns, updating on a hit and inserting otherwise, in
				// one statement.
				using (var mergeCommand = GetCommand(@"MERGE ExamImageAIAnalysis AS target
                            USING (SELECT @ExamImageId AS ExamImageID, @AIProviderId AS AIProviderID, @AnalysisId AS AnalysisID) AS src
                            ON target.ExamImageID = src.ExamImageID AND target.AIProviderID = src.AIProviderID
                            WHEN MATCHED THEN UPDATE SET AnalysisID = src.AnalysisID
                            WHEN NOT MATCHED THEN INSERT (ExamImageID, AIProviderID, AnalysisID) VALUES (src.ExamImageID, src.AIProviderID, src.AnalysisID);", connection))
				{
					mergeCommand.Parameters.AddWithValue("@ExamImageId", examImageId);
					mergeCommand.Parameters.AddWithValue("@AIProviderId", (short)aiProvider);
					mergeCommand.Parameters.AddWithValue("@AnalysisId", analysisId);
					mergeCommand.ExecuteNonQuery();
				}
				break;

			case DataProvider.VistaDB:

				using (var upsertCommand = GetCommand(@"UPDATE ExamImageAIAnalysis SET AnalysisID = @AnalysisId WHERE ExamImageID = @ExamImageId AND AIProviderID = @AIProviderId", connection))
				{
					upsertCommand.Parameters.AddWithValue("@ExamImageId", examImageId);
					upsertCommand.Parameters.AddWithValue("@AIProviderId", (short)aiProvider);
					upsertCommand.Parameters.AddWithValue("@AnalysisId", analysisId);

					// ExecuteNonQuery returns the affected row count; 0 means the pair had no row,
					// so an insert with the same three values follows.
					if (upsertCommand.ExecuteNonQuery() == 0)
					{
						// No row updated, perform insert operation
						using var insertCommand = GetCommand(@"INSERT INTO ExamImageAIAnalysis (ExamImageID, AIProviderID, AnalysisID) VALUES (@ExamImageId, @AIProviderId, @AnalysisId)", connection);
						insertCommand.Parameters.AddWithValue("@ExamImageId", examImageId);
						insertCommand.Parameters.AddWithValue("@AIProviderId", (short)aiProvider);
						insertCommand.Parameters.AddWithValue("@AnalysisId", analysisId);
						insertCommand.ExecuteNonQuery();
					}
				}
				break;

			case DataProvider.Postgresql:

				// ON CONFLICT on (ExamImageID, AIProviderID) needs a unique constraint or index
				// over those columns; EXCLUDED holds the values the conflicting insert proposed.
				using (var upsertCommand = GetCommand(@"INSERT INTO ExamImageAIAnalysis (ExamImageID, AIProviderID, AnalysisID) VALUES (@ExamImageId, @AIProviderId, @AnalysisId) ON CONFLICT (ExamImageID, AIProviderID) DO UPDATE SET AnalysisID = EXCLUDED.AnalysisID", connection))
				{
					upsertCommand.Parameters.AddWithValue("@ExamImageId", examImageId);
					upsertCommand.Parameters.AddWithValue("@AIProviderId", (short)aiProvider);
					upsertCommand.Parameters.AddWithValue("@AnalysisId", analysisId);
					upsertCommand.ExecuteNonQuery();
				}
				break;

			default:
				throw new ArgumentOutOfRangeException();
		}

		connection.Close();
	}

	/// <summary>
	/// Deletes every analysis row for any of the given exam images and returns the total rows
	/// removed; an empty list returns 0 without opening a connection.
	/// </summary>
	public static int DeleteExamImageAIAnalysisForExamImageIds(List<long> examImageIds)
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
						// The ids are written straight into the SQL text, e.g. [5, 9] becomes
						// "5,9" and so IN (5,9).
						var ids = string.Join(",", examImageIds);
						if (!string.IsNullOrWhiteSpace(ids))
						{
							using var command = GetCommand($@"DELETE FROM ExamImageAIAnalysis WHERE ExamImageID IN ({ids})", connection);
							rowsAffected = command.ExecuteNonQuery();
						}

						break;
					}
				case DataProvider.Postgresql:
					{
						// Postgres takes the whole list as one array parameter matched with ANY,
						// so the SQL text stays fixed whatever the list length.
						using var command = GetCommand(@"DELETE FROM ExamImageAIAnalysis WHERE ExamImageID = ANY(@examImageIds)", connection);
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
