/*
 * Runs database work against SQL Server, PostgreSQL or VistaDB, chosen by the static provider
 * setting; SetConnectionString must be called before any connection, command or adapter is
 * created. LockedConnection wraps the one provider connection that matches that setting, and for
 * VistaDB it holds a process-wide monitor from construction until Dispose, so VistaDB work is
 * serialized across threads. RunSqlScript splits a script file into batches and runs them one by
 * one on a single connection, collecting error messages instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using VistaDB;
using VistaDB.Provider;
using Npgsql;

namespace GalneZo.Common.DataAccess
{
	public static class DataStore
	{
		/// <summary>
		/// Only the property matching DataProvider at construction is set; the other two stay null.
		/// </summary>
		public class LockedConnection : IDisposable
		{
			private static readonly object Locker = new object();

			public SqlConnection SqlConnection { get; }
			public NpgsqlConnection NpgsqlConnection { get; }
			public VistaDBConnection VistaDbConnection { get; }

			public LockedConnection(string connectionString)
			{
				switch (DataProvider)
				{
					case DataProvider.MSSQL:
						SqlConnection = new SqlConnection(connectionString);
						break;
					case DataProvider.Postgresql:
						NpgsqlConnection = new NpgsqlConnection(connectionString);
						break;
					case DataProvider.VistaDB:
						// Taken before the connection exists and held until Dispose, so any other
						// thread creating a VistaDB LockedConnection blocks here; Monitor is
						// reentrant, so nesting on one thread does not deadlock.
						Monitor.Enter(Locker);
						VistaDbConnection = new VistaDBConnection(connectionString);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			public void Open()
			{
				switch (DataProvider)
				{
					case DataProvider.MSSQL:
						SqlConnection.Open();
						break;
					case DataProvider.Postgresql:
						NpgsqlConnection.Open();
						break;
					case DataProvider.VistaDB:
						VistaDbConnection.Open();
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			public void Close()
			{
				switch (DataProvider)
				{
					case DataProvider.MSSQL:
						SqlConnection.Close();
						break;
					case DataProvider.Postgresql:
						NpgsqlConnection.Close();
						break;
					case DataProvider.VistaDB:
						VistaDbConnection.Close();
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			public void Dispose()
			{
				SqlConnection?.Dispose();
				NpgsqlConnection?.Dispose();
				VistaDbConnection?.Dispose();

				// Monitor.IsEntered is true only on the thread that holds the lock, and each
				// instance exits once, pairing its own Enter in the constructor.
				if (DataProvider == DataProvider.VistaDB && Monitor.IsEntered(Locker))
				{
					Monitor.Exit(Locker);
				}
			}
		}

		public const int HighestDataStoreRevision = 37;

		private static string _connectionString;

		public static DataProvider DataProvider { get; private set; }
		public static string StoragePath { get; private set; }

		public static void SetConnectionString(string connectionString, DataProvider dataProvider)
		{
			_connectionString = connectionString;
			DataProvider = dataProvider;
		}

		public static void SetStoragePath(string storagePath)
		{
			StoragePath = storagePath;
		}

		public static string GetVistaDbDatabasePath()
		{
			// Example: a DataSource of "|DataDirectory|store.db" with DataDirectory "C:\App"
			// becomes "C:\App\store.db", because a separator is added after the directory.
			string path = new VistaDBConnectionStringBuilder { ConnectionString = _connectionString }.DataSource;

			if (path.Contains("|DataDirectory|"))
			{
				path = path.Replace("|DataDirectory|", (string)AppDomain.CurrentDomain.GetData("DataDirectory") + Path.DirectorySeparatorChar);
			}

			return path;
		}

		public static void CreateVistaDbDatabase(string databasePath)
		{
			using (VistaDBConnection vistaDbConnection = new VistaDBConnection())
			{
				using (VistaDBCommand vistaDbCommand = new VistaDBCommand())
				{
					vistaDbCommand.Connection = vistaDbConnection;
					// Single quotes in the path are doubled so it stays one SQL string literal,
					// e.g. a'b becomes a''b.
					vistaDbCommand.CommandText = "CREATE DATABASE '" + databasePath?.Replace("'", "''") + "', PAGE SIZE 4, LCID 1033, CASE SENSITIVE FALSE;";
					vistaDbCommand.ExecuteNonQuery();
				}
			}
		}

		public static string[] RunSqlScript(string scriptPath)
		{
			List<string> errors = new List<string>();

			using (LockedConnection connection = GetConnection())
			{
				connection.Open();

				string[] lines = File.ReadAllLines(scriptPath);
				// If any line starts with GO, batches end at GO lines; otherwise they end at lines
				// starting or ending with a semicolon.
				string delimiter = lines.Any(l => l.StartsWith("GO")) ? "GO" : ";";
				string batch = string.Empty;
				bool vistadbSpecific = false;

				for (int i = 0; i < lines.Length; i++)
				{
					string line = lines[i];

					if (line.StartsWith("/* VistaDB: ") && DataProvider == DataProvider.VistaDB)
					{
						vistadbSpecific = true;
						line = line.Replace("/* VistaDB: ", string.Empty);
						line = line.Replace(" */", string.Empty);
					}

					bool includeLine = !string.IsNullOrWhiteSpace(line);

					// ignore computer created comments (VistaDB doesn't support /* */ syntax so go by ' * ')

					if (includeLine && line.StartsWith("GO"))
					{
						includeLine = false;
					}

					if (includeLine)
					{
						if (line.StartsWith("/*") || line.StartsWith(" *"))
						{
							includeLine = false;
						}
					}

					if (includeLine && DataProvider == DataProvider.VistaDB)
					{
						// Any VistaDB line containing these words is dropped outright, not just
						// the column.
						if (line.Contains("Created") || line.Contains("LastModified"))
						{
							includeLine = false;
						}
					}

					if (includeLine)
					{
						batch = string.IsNullOrEmpty(batch) ? line : batch + Environment.NewLine + line;
					}

					// The test uses the line even when it was excluded, so a GO line ends a batch
					// without being added to it. The final line always flushes what remains.
					// Example: "CREATE TABLE A (" then "Id INT);" run together as one two-line
					// batch at the second line.
					if (line.StartsWith(delimiter) || line.EndsWith(delimiter) || i == lines.Length - 1)
					{
						// don't run stored procedures,functions,triggers in VistaDB as they are not supported

						if (!string.IsNullOrEmpty(batch) && (DataProvider != DataProvider.VistaDB
							|| vistadbSpecific || (!batch.Contains("EXEC") && !batch.Contains("DECLARE") && !batch.Contains("CREATE TRIGGER") && !batch.Contains("CREATE INDEX") && !batch.Contains("DROP INDEX"))))
						{
							try
							{
								using (DbCommand command = GetCommand(batch, connection))
								{
									command.ExecuteNonQuery();
								}
							}
							catch (Exception ex)
							{
								// A failed batch is recorded and the script carries on with the
								// next batch on the same open connection.
								errors.Add("Error: " + ex.Message + " Batch: " + batch);
							}
						}

						// Reset after every delimiter, including skipped or empty batches, so the
						// VistaDB flag never leaks into the next batch.
						batch = string.Empty;
						vistadbSpecific = false;
					}
				}

				connection.Close();
			}

			return errors.ToArray();
		}

		public static LockedConnection GetConnection()
		{
			// The caller owns the result and must dispose it; under VistaDB, not disposing it
			// leaves every other thread blocked.
			return new LockedConnection(_connectionString);
		}

		public static DbCommand GetCommand(string cmdText, LockedConnection connection)
		{
			switch (DataProvider)
			{
				case DataProvider.MSSQL:
					return new SqlCommand(cmdText, connection.SqlConnection);

				case DataProvider.Postgresql:
					return new NpgsqlCommand(cmdText, connection.NpgsqlConnection);

				case DataProvider.VistaDB:
					return new VistaDBCommand(cmdText, connection.VistaDbConnection);

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public static DbDataAdapter GetDataAdapter(string selectCommandText, LockedConnection selectConnection)
		{
			switch (DataProvider)
			{
				case DataProvider.MSSQL:
					return new SqlDataAdapter(selectCommandText, selectConnection.SqlConnection);

				case DataProvider.Postgresql:
					return new NpgsqlDataAdapter(selectCommandText, selectConnection.NpgsqlConnection);

				case DataProvider.VistaDB:
					return new VistaDBDataAdapter(selectCommandText, selectConnection.VistaDbConnection);

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public static string GetShardConfigurationValue(string configurationName)
		{
			using (LockedConnection connection = GetConnection())
			{
				// DbDataAdapter.Fill opens the connection itself if it is closed and closes it
				// again afterwards.
				using (DbDataAdapter adapter = GetDataAdapter("SELECT ConfigurationValue FROM ShardConfiguration WHERE ConfigurationName = @ConfigurationName", connection))
				{
					adapter.SelectCommand.Parameters.AddWithValue("@ConfigurationName", configurationName);

					using (DataSet ds = new DataSet())
					{
						adapter.Fill(ds);
						// Throws if no row matches, or if the stored value is DBNull.
						return (string)ds.Tables[0].Rows[0]["ConfigurationValue"];
					}
				}
			}
		}

		/// <summary>
		/// For SQL Server and PostgreSQL this does nothing.
		/// </summary>
		public static void ClearConnectionPools()
		{
			if (DataProvider == DataProvider.VistaDB)
			{
				VistaDBConnection.ClearAllPools();
			}
		}

		public static T GetColumnData<T>(DataRow dataRow, string columnName)
		{
			// This is a direct unboxing cast, so T must match the stored type exactly; a DBNull
			// value throws unless T is object.
			return (T)dataRow[columnName];
		}

		/// <summary>
		/// Only DBNull returns the fallback; an int column read as long still throws
		/// InvalidCastException.
		/// </summary>
		public static T GetColumnData<T>(DataRow dataRow, string columnName, T valueIfDbNull)
		{
			if (dataRow[columnName] == DBNull.Value)
			{
				return valueIfDbNull;
			}

			return (T)dataRow[columnName];
		}
	}
}
