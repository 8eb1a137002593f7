/*
 * Wraps rows of the ExamImageCustomFilterLevel table, which store a filter level for an exam image
 * under an organization and location. Instance properties read columns from the base class's
 * DataRow, while static methods insert, look up by exam image, update and delete rows directly.
 * Each static method takes a locked connection from GetConnection, opens it, runs its commands and
 * closes it. Inserts and bulk deletes branch on DataStore.DataProvider because MSSQL, PostgreSQL
 * and VistaDB generate ids and accept lists differently. The id returned by
 * DoesExamImageCustomFilterLevelExist or AddExamImageCustomFilterLevel is the key that the update
 * and delete methods take.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalneZo.Common.DataAccess {
	/// <summary>
	/// Getters cast the column values directly, so a NULL column would throw InvalidCastException
	/// when read.
	/// </summary>
	public class ExamImageCustomFilterLevel : TableRowBase {
		public ExamImageCustomFilterLevel(long id) : base(id) { }

		public long ExamImageCustomFilterLevelId => Id;

		public int OrganizationId => (int)DataRow["OrganizationID"];

		public long LocationId => (long)DataRow["LocationID"];

		public long ExamImageId => (long)DataRow["ExamImageID"];

		public int FilterLevel => (int)DataRow["FilterLevel"];

		/// <summary>
		/// Table and key column names handed to the base class.
		/// </summary>
		protected override string TableName => "ExamImageCustomFilterLevel";
		protected override string PrimaryKeyName => "ExamImageCustomFilterLevelID";

		/// <summary>
		/// Returns the new row id; a provider outside the three cases throws
		/// ArgumentOutOfRangeException before anything is inserted.
		/// </summary>
		public static long AddExamImageCustomFilterLevel(int organizationId, long locationId, long examImageId,
			int filterLevel) {
			using (DataStore.LockedConnection conn = GetConnection()) {
				conn.Open();
				DbCommand cmd;
				long examImageCustomFilterLevelId = -1;
				switch (DataStore.DataProvider) {
					case DataProvider.MSSQL:
						// The id is drawn from the sequence first and written into the insert
						// explicitly, because ExecuteNonQuery returns only a row count, not the
						// key.
						cmd = GetCommand("SELECT NEXT VALUE FOR seq_ExamImageCustomFilterLevel", conn);
						examImageCustomFilterLevelId = System.Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						cmd = GetCommand(
							"INSERT INTO ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID, OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@ExamImageCustomFilterLevelId, @OrganizationId, @LocationId, @ExamImageId, @FilterLevel)",
							conn);
						cmd.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
						break;
					case DataProvider.Postgresql:
						cmd = GetCommand("SELECT nextval('seq_ExamImageCustomFilterLevel')", conn);
						examImageCustomFilterLevelId = System.Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						cmd = GetCommand(
							"INSERT INTO ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID, OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@ExamImageCustomFilterLevelId, @OrganizationId, @LocationId, @ExamImageId, @FilterLevel)",
							conn);
						cmd.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
						break;
					case DataProvider.VistaDB:
						// VistaDB assigns the key itself, so the batch ends with SELECT @@IDENTITY
						// and the ExecuteScalar below returns the generated id.
						cmd = GetCommand(
							"INSERT INTO ExamImageCustomFilterLevel (OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@OrganizationId, @LocationId, @ExamImageId, @FilterLevel); SELECT @@IDENTITY;",
							conn);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				// Shared parameters go in after the switch; only the sequence branches add the id
				// parameter, since the VistaDB statement has none.
				cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
				cmd.Parameters.AddWithValue("@LocationId", locationId);
				cmd.Parameters.AddWithValue("@ExamImageId", examImageId);
				cmd.Parameters.AddWithValue("@FilterLevel", filterLevel);
				if (DataStore.DataProvider != DataProvider.VistaDB) {
					cmd.ExecuteNonQuery();
				}
				else {
					examImageCustomFilterLevelId = System.Convert.ToInt64(cmd.ExecuteScalar());
				}


				cmd.Dispose();
				conn.Close();
				return examImageCustomFilterLevelId;
			}
		}

		/// <summary>
		/// ExecuteScalar returns the first column of the first row, or null when no row matches;
		/// for an exam image with no row, the out value is -1 and the result is false.
		/// </summary>
		public static bool DoesExamImageCustomFilterLevelExist(long examImageId, out long examImageCustomFilterLevelId) {
			using (DataStore.LockedConnection conn = GetConnection()) {
				using (DbCommand cmd =
				       GetCommand("SELECT ExamImageCustomFilterLevelID from ExamImageCustomFilterLevel WHERE ExamImageID = @ExamImageId",
					       conn)) {
					cmd.Parameters.AddWithValue("@ExamImageId", examImageId);
					conn.Open();
					object cmdRes = cmd.ExecuteScalar();
					conn.Close();
					if (cmdRes != null) {
						examImageCustomFilterLevelId = System.Convert.ToInt64(cmdRes);
						return true;
					}
				}
			}

			examImageCustomFilterLevelId = -1;
			return false;
		}

		/// <summary>
		/// Only FilterLevel changes; an id that matches no row changes nothing and raises no error.
		/// </summary>
		public static void UpdateExamImageCustomFilterLevel(long examImageCustomFilterLevelId, int filterLevel) {
			using (DataStore.LockedConnection conn = GetConnection()) {
				using (DbCommand cmd =
				       GetCommand(
					       "UPDATE ExamImageCustomFilterLevel SET FilterLevel = @FilterLevel WHERE ExamImageCustomFilterLevelID = @ExamImageCustomFilterLevelId",
					       conn)) {
					cmd.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
					cmd.Parameters.AddWithValue("@FilterLevel", filterLevel);
					conn.Open();
					cmd.ExecuteNonQuery();
					conn.Close();
				}
			}
		}

		/// <summary>
		/// An id that matches no row deletes nothing and raises no error.
		/// </summary>
		public static void DeleteExamImageCustomFilterLevel(long examImageCustomFilterLevelId) {
			using (DataStore.LockedConnection conn = GetConnection()) {
				using (DbCommand cmd =
				       GetCommand(
					       "DELETE FROM ExamImageCustomFilterLevel WHERE ExamImageCustomFilterLevelID = @ExamImageCustomFilterLevelId",
					       conn)) {
					cmd.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
					conn.Open();
					cmd.ExecuteNonQuery();
					conn.Close();
				}
			}
		}

		/// <summary>
		/// Returns the number of rows deleted; an empty list opens no connection and returns 0.
		/// </summary>
		public static int DeleteExamImageCustomFilterLevelsByExamImageIds(List<long> examImageIds) {
			int linesAffected = 0;
			if (examImageIds.Count > 0) {
				using (DataStore.LockedConnection conn = GetConnection()) {
					conn.Open();

					switch (DataStore.DataProvider) {
						case DataProvider.MSSQL:
						case DataProvider.VistaDB: {
							// The ids are joined into the SQL text, so [5, 9] produces "IN (5,9)".
							string idsText = string.Join(",", examImageIds);
							if (!string.IsNullOrEmpty(idsText)) {
								using (DbCommand cmd =
								       GetCommand($"DELETE FROM ExamImageCustomFilterLevel WHERE ExamImageID IN ({idsText})", conn)) {
									linesAffected = cmd.ExecuteNonQuery();
								}
							}

							break;
						}
						case DataProvider.Postgresql:
							using (DbCommand cmd =
							       GetCommand("DELETE FROM ExamImageCustomFilterLevel WHERE ExamImageID = ANY(@examImageIds)", conn)) {
								// PostgreSQL takes the whole list as one array parameter matched
								// with = ANY.
								cmd.Parameters.AddWithValue("@examImageIds", examImageIds);
								linesAffected = cmd.ExecuteNonQuery();
							}

							break;
						default:
							throw new ArgumentOutOfRangeException();
					}

					conn.Close();
				}
			}

			return linesAffected;
		}
	}
}
