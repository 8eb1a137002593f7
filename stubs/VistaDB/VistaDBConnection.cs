// Stand-in for VistaDB.Provider.VistaDBConnection: an embedded database file, here a SQLite file opened through Microsoft.Data.Sqlite.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace VistaDB.Provider
{
	public class VistaDBConnection : DbConnection
	{
		internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

		internal SqliteConnection Inner;

		static VistaDBConnection()
		{
			SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
		}

		public VistaDBConnection() { }

		public VistaDBConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public override string ConnectionString { get; set; }
		public override string Database => string.Empty;
		public override string DataSource => new VistaDBConnectionStringBuilder { ConnectionString = ConnectionString }.DataSource;
		public override string ServerVersion => Inner?.ServerVersion;
		public override ConnectionState State => Inner?.State ?? ConnectionState.Closed;

		public override void Open()
		{
			if (State == ConnectionState.Open)
			{
				return;
			}

			VistaDBConnectionStringBuilder builder = new VistaDBConnectionStringBuilder { ConnectionString = ConnectionString };
			if (Inner == null)
			{
				string openMode = builder.TryGetValue("Open Mode", out object mode) ? mode.ToString() : string.Empty;
				Inner = new SqliteConnection(new SqliteConnectionStringBuilder
				{
					DataSource = builder.DataSource,
					Mode = openMode.IndexOf("ReadOnly", StringComparison.OrdinalIgnoreCase) >= 0 ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
					Pooling = !builder.TryGetValue("Pooling", out object pooling) || Convert.ToBoolean(pooling)
				}.ToString());

				// T-SQL date functions the project's SQL calls, in the text form SQLite keeps dates in.
				Inner.CreateFunction("GETUTCDATE", () => DateTime.UtcNow.ToString(DateFormat, CultureInfo.InvariantCulture));
				Inner.CreateFunction("GETDATE", () => DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
				Inner.CreateFunction("YEAR", (string d) => d == null ? (int?)null : ParseDate(d).Year);
				Inner.CreateFunction("MONTH", (string d) => d == null ? (int?)null : ParseDate(d).Month);
				Inner.CreateFunction("DAY", (string d) => d == null ? (int?)null : ParseDate(d).Day);
			}

			try
			{
				Inner.Open();
			}
			catch (SqliteException ex)
			{
				throw new VistaDBException("Cannot open database " + builder.DataSource + ": " + ex.Message, ex);
			}
		}

		internal static void CreateDatabaseFile(string path)
		{
			if (System.IO.File.Exists(path))
			{
				throw new VistaDBException("Database already exists: " + path);
			}

			using (SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()))
			{
				connection.Open();
				using (SqliteCommand command = new SqliteCommand("PRAGMA user_version = 1;", connection))
				{
					command.ExecuteNonQuery();
				}
			}
		}

		private static DateTime ParseDate(string value)
		{
			return DateTime.Parse(value, CultureInfo.InvariantCulture);
		}

		public override void Close()
		{
			Inner?.Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Inner?.Dispose();
				Inner = null;
			}

			base.Dispose(disposing);
		}

		public static void ClearAllPools()
		{
			SqliteConnection.ClearAllPools();
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return Inner.BeginTransaction(isolationLevel);
		}

		protected override DbCommand CreateDbCommand()
		{
			return new VistaDBCommand { Connection = this };
		}
	}

	public class VistaDBConnectionStringBuilder : DbConnectionStringBuilder
	{
		public string DataSource => TryGetValue("Data Source", out object value) ? (string)value : null;
	}
}
