// Stand-in for VistaDB.Provider.VistaDBDataReader: gives each column the .NET type of its declared VistaDB (T-SQL) type.
using System;
using System.Collections;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace VistaDB.Provider
{
	public class VistaDBDataReader : DbDataReader
	{
		private readonly SqliteDataReader _reader;
		private readonly SqliteCommand _command;

		internal VistaDBDataReader(SqliteDataReader reader, SqliteCommand command)
		{
			_reader = reader;
			_command = command;
		}

		public override Type GetFieldType(int ordinal)
		{
			string declared = _reader.GetDataTypeName(ordinal).ToUpperInvariant();
			int paren = declared.IndexOf('(');
			switch (paren < 0 ? declared : declared.Substring(0, paren).Trim())
			{
				case "BIT": return typeof(bool);
				case "TINYINT": return typeof(byte);
				case "SMALLINT": return typeof(short);
				case "INT": return typeof(int);
				case "BIGINT": return typeof(long);
				case "FLOAT": return typeof(double);
				case "DECIMAL": case "NUMERIC": case "MONEY": return typeof(decimal);
				case "DATETIME": case "DATETIME2": case "DATE": return typeof(DateTime);
				case "UNIQUEIDENTIFIER": return typeof(Guid);
				case "CHAR": case "NCHAR": case "VARCHAR": case "NVARCHAR": case "TEXT": case "NTEXT": return typeof(string);
				case "VARBINARY": case "BINARY": case "IMAGE": return typeof(byte[]);
				default: return _reader.GetFieldType(ordinal);
			}
		}

		public override object GetValue(int ordinal)
		{
			if (_reader.IsDBNull(ordinal))
			{
				return DBNull.Value;
			}

			Type type = GetFieldType(ordinal);
			if (type == typeof(DateTime)) return _reader.GetDateTime(ordinal);
			if (type == typeof(Guid)) return _reader.GetGuid(ordinal);
			if (type == typeof(byte[])) return _reader.GetFieldValue<byte[]>(ordinal);
			return Convert.ChangeType(_reader.GetValue(ordinal), type);
		}

		public override int GetValues(object[] values)
		{
			int count = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < count; i++)
			{
				values[i] = GetValue(i);
			}

			return count;
		}

		public override object this[int ordinal] => GetValue(ordinal);
		public override object this[string name] => GetValue(GetOrdinal(name));
		public override int Depth => _reader.Depth;
		public override int FieldCount => _reader.FieldCount;
		public override bool HasRows => _reader.HasRows;
		public override bool IsClosed => _reader.IsClosed;
		public override int RecordsAffected => _reader.RecordsAffected;
		public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
		public override byte GetByte(int ordinal) => (byte)GetValue(ordinal);
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
		public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
		public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);
		public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
		public override decimal GetDecimal(int ordinal) => (decimal)GetValue(ordinal);
		public override double GetDouble(int ordinal) => (double)GetValue(ordinal);
		public override float GetFloat(int ordinal) => (float)GetValue(ordinal);
		public override Guid GetGuid(int ordinal) => _reader.GetGuid(ordinal);
		public override short GetInt16(int ordinal) => (short)GetValue(ordinal);
		public override int GetInt32(int ordinal) => (int)GetValue(ordinal);
		public override long GetInt64(int ordinal) => (long)GetValue(ordinal);
		public override string GetName(int ordinal) => _reader.GetName(ordinal);
		public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
		public override string GetString(int ordinal) => (string)GetValue(ordinal);
		public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
		public override bool NextResult() => _reader.NextResult();
		public override bool Read() => _reader.Read();
		public override IEnumerator GetEnumerator() => new DbEnumerator(this);

		public override void Close()
		{
			_reader.Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_reader.Dispose();
				_command.Dispose();
			}

			base.Dispose(disposing);
		}
	}
}
