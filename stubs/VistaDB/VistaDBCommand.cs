// Stand-in for VistaDB.Provider.VistaDBCommand: runs VistaDB (T-SQL) text on SQLite after turning the few VistaDB forms the project uses into SQLite ones.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace VistaDB.Provider
{
	public class VistaDBCommand : DbCommand
	{
		private static readonly Regex CreateDatabase = new Regex(@"^\s*CREATE\s+DATABASE\s+'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
		private static readonly Regex AlterIdentity = new Regex(@"^\s*ALTER\s+TABLE\s+\[?(\w+)\]?\s+ALTER\s+COLUMN\s+\[?(\w+)\]?\s+\w+\s+IDENTITY\s*\(", RegexOptions.IgnoreCase);
		private static readonly Regex Top = new Regex(@"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+(?<rest>[^;]*)", RegexOptions.IgnoreCase);
		private static readonly Regex OffsetFetch = new Regex(@"\bOFFSET\s+(\S+)\s+ROWS\s+FETCH\s+NEXT\s+(\S+)\s+ROWS\s+ONLY", RegexOptions.IgnoreCase);
		private static readonly Regex Concat = new Regex(@"(?<='[^']*'\s*)\+|\+(?=\s*'[^']*')");
		private static readonly Regex BoolLiteral = new Regex(@"(=|<>|!=)\s*'(true|false)'", RegexOptions.IgnoreCase);
		private static readonly Regex Parameter = new Regex(@"(?<![@\w])@\w+");

		public VistaDBCommand() { }

		public VistaDBCommand(string commandText, VistaDBConnection connection)
		{
			CommandText = commandText;
			Connection = connection;
		}

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; } = 30;
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		public new VistaDBConnection Connection { get; set; }
		public new VistaDBParameterCollection Parameters { get; } = new VistaDBParameterCollection();

		protected override DbConnection DbConnection
		{
			get => Connection;
			set => Connection = (VistaDBConnection)value;
		}

		protected override DbParameterCollection DbParameterCollection => Parameters;
		protected override DbTransaction DbTransaction { get; set; }

		public override void Cancel() { }
		public override void Prepare() { }

		protected override DbParameter CreateDbParameter()
		{
			return new SqliteParameter();
		}

		public override int ExecuteNonQuery()
		{
			Match createDatabase = CreateDatabase.Match(CommandText);
			if (createDatabase.Success)
			{
				VistaDBConnection.CreateDatabaseFile(createDatabase.Groups[1].Value.Replace("''", "'"));
				return 0;
			}

			Match alterIdentity = AlterIdentity.Match(CommandText);
			if (alterIdentity.Success)
			{
				AddIdentity(alterIdentity.Groups[1].Value, alterIdentity.Groups[2].Value);
				return 0;
			}

			using (SqliteCommand command = Build())
			{
				return command.ExecuteNonQuery();
			}
		}

		public override object ExecuteScalar()
		{
			using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
			{
				return reader.Read() ? reader.GetValue(0) : null;
			}
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			SqliteCommand command = Build();
			return new VistaDBDataReader(command.ExecuteReader(behavior), command);
		}

		// SQLite cannot alter a column: the table is built again with the key as its auto-numbered rowid, keeping rows and indexes.
		private void AddIdentity(string table, string column)
		{
			List<string> schema = new List<string>();
			using (SqliteCommand read = new SqliteCommand("SELECT sql FROM sqlite_master WHERE tbl_name = @table AND sql IS NOT NULL ORDER BY type DESC", Connection.Inner))
			{
				read.Parameters.AddWithValue("@table", table);
				using (SqliteDataReader reader = read.ExecuteReader())
				{
					while (reader.Read())
					{
						schema.Add(reader.GetString(0));
					}
				}
			}

			schema[0] = Regex.Replace(schema[0], @"\[?\b" + column + @"\b\]?\s+\w+(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY", column + " INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
			string rebuild = "ALTER TABLE " + table + " RENAME TO " + table + "_old; " + string.Join("; ", schema.Take(1)) + "; INSERT INTO " + table + " SELECT * FROM " + table + "_old; DROP TABLE " + table + "_old; " + string.Join("; ", schema.Skip(1));
			using (SqliteCommand command = new SqliteCommand(rebuild, Connection.Inner))
			{
				command.ExecuteNonQuery();
			}
		}

		private SqliteCommand Build()
		{
			if (Connection?.Inner == null || Connection.State != ConnectionState.Open)
			{
				throw new InvalidOperationException("The connection is not open.");
			}

			string text = Translate(CommandText);
			SqliteCommand command = new SqliteCommand(text, Connection.Inner) { CommandTimeout = CommandTimeout };

			foreach (string name in Parameter.Matches(text).Cast<Match>().Select(m => m.Value).Distinct())
			{
				DbParameter parameter = Parameters.Cast<DbParameter>().FirstOrDefault(p => VistaDBParameterCollection.Same(p.ParameterName, name));
				if (parameter != null)
				{
					command.Parameters.AddWithValue(name, parameter.Value);
				}
			}

			return command;
		}

		private static string Translate(string sql)
		{
			sql = sql.Replace("@@IDENTITY", "last_insert_rowid()");
			sql = Top.Replace(sql, m => "SELECT " + m.Groups["rest"].Value.TrimEnd() + " LIMIT " + m.Groups[1].Value);
			sql = OffsetFetch.Replace(sql, "LIMIT $2 OFFSET $1");
			sql = Concat.Replace(sql, "||");
			return BoolLiteral.Replace(sql, m => m.Groups[1].Value + " " + (m.Groups[2].Value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : "0"));
		}
	}
}
