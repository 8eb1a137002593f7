// Stand-in for VistaDB.Provider.VistaDBParameterCollection: the parameters of a VistaDBCommand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace VistaDB.Provider
{
	public class VistaDBParameterCollection : DbParameterCollection
	{
		private readonly List<DbParameter> _items = new List<DbParameter>();

		public SqliteParameter AddWithValue(string parameterName, object value)
		{
			SqliteParameter parameter = new SqliteParameter(parameterName, value);
			_items.Add(parameter);
			return parameter;
		}

		public override int Count => _items.Count;
		public override object SyncRoot => _items;
		public override int Add(object value) { _items.Add((DbParameter)value); return _items.Count - 1; }
		public override void AddRange(Array values) { foreach (object value in values) Add(value); }
		public override void Clear() => _items.Clear();
		public override bool Contains(object value) => _items.Contains((DbParameter)value);
		public override bool Contains(string value) => IndexOf(value) >= 0;
		public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
		public override IEnumerator GetEnumerator() => _items.GetEnumerator();
		public override int IndexOf(object value) => _items.IndexOf((DbParameter)value);
		public override int IndexOf(string parameterName) => _items.FindIndex(p => Same(p.ParameterName, parameterName));
		public override void Insert(int index, object value) => _items.Insert(index, (DbParameter)value);
		public override void Remove(object value) => _items.Remove((DbParameter)value);
		public override void RemoveAt(int index) => _items.RemoveAt(index);
		public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
		protected override DbParameter GetParameter(int index) => _items[index];
		protected override DbParameter GetParameter(string parameterName) => _items.FirstOrDefault(p => Same(p.ParameterName, parameterName));
		protected override void SetParameter(int index, DbParameter value) => _items[index] = value;
		protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = value;

		// Parameter names match without regard to case, as the callers expect.
		internal static bool Same(string a, string b) => string.Equals(a?.TrimStart('@'), b?.TrimStart('@'), StringComparison.OrdinalIgnoreCase);
	}
}
