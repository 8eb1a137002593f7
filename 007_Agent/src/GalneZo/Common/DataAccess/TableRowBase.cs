/*
 * Base for classes that wrap one database row. The constructor loads the whole row by ID into
 * DataRow using the subclass's TableName and PrimaryKeyName. Reads then come from that cached row,
 * and SetColumnData writes one column to the database and then to the cache. The static helpers
 * forward to DataStore.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;

namespace GalneZo.Common.DataAccess
{
    public abstract class TableRowBase
    {
        protected long Id { get; }

        /// <summary>
        /// The cached row is filled once at construction and is changed later only by
        /// SetColumnData, so static updates to the table do not show here.
        /// </summary>
        protected DataRow DataRow;

        protected TableRowBase(long id)
        {
            Id = id;
            // Runs virtual TableName and PrimaryKeyName from the constructor, so overrides must
            // not depend on subclass constructor state.
            GetAllRowData();
        }

        protected abstract string TableName { get; }
        protected abstract string PrimaryKeyName { get; }

        protected static DataStore.LockedConnection GetConnection()
        {
            return DataStore.GetConnection();
        }

        protected static DbCommand GetCommand(string cmdText, DataStore.LockedConnection connection)
        {
            return DataStore.GetCommand(cmdText, connection);
        }

        protected static DbDataAdapter GetDataAdapter(string selectCommandText, DataStore.LockedConnection selectConnection)
        {
            return DataStore.GetDataAdapter(selectCommandText, selectConnection);
        }

        protected T GetColumnData<T>(string columnName, T valueIfDbNull)
        {
            return DataStore.GetColumnData(DataRow, columnName, valueIfDbNull);
        }

        protected void SetColumnData(string columnName, object data)
        {
            if (data == null) data = DBNull.Value;

            // Dates are clamped to SqlDateTime's range, so DateTime.MinValue is stored as the
            // SqlDateTime minimum rather than rejected.
            if (data is DateTime time)
            {
                if (time < SqlDateTime.MinValue.Value) time = SqlDateTime.MinValue.Value;
                if (time > SqlDateTime.MaxValue.Value) time = SqlDateTime.MaxValue.Value;
                data = time;
            }

            using (var conn = GetConnection())
            {
                // Table and column names are joined into the SQL text and only the values are
                // parameters, so columnName must be a real column.
                using (var cmd = GetCommand("UPDATE " + TableName + " SET " + columnName + " = @Data WHERE " + PrimaryKeyName + " = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@Data", data);
                    cmd.Parameters.AddWithValue("@id", Id);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }

            // The cache is updated only after the write succeeds and holds the clamped value or
            // DBNull.
            DataRow[columnName] = data;
        }

        private void GetAllRowData()
        {
            using (var conn = GetConnection())
            {
                using (var cmd = GetDataAdapter("SELECT * FROM " + TableName + " WHERE " + PrimaryKeyName + " = @id", conn))
                {
                    cmd.SelectCommand.Parameters.AddWithValue("@id", Id);
                    using (var ds = new DataSet())
                    {
                        cmd.Fill(ds);
                        // An ID with no row leaves Rows empty, so this throws.
                        DataRow = ds.Tables[0].Rows[0];
                    }
                }
            }
        }
    }
}
