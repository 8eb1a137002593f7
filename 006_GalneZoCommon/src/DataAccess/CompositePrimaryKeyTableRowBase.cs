/*
 * Base for row objects whose table key spans several columns: the constructor stores the key
 * values and at once loads the matching row into DataRow. Derived classes supply TableName and
 * PrimaryKeyNames; GetWhereClause turns these into one WHERE clause used by both the initial
 * SELECT and every SetColumnData UPDATE, which writes to the database and then to the cached row.
 */
namespace GalneZo.Common.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;


    public abstract class CompositePrimaryKeyTableRowBase
    {
        protected DataRow DataRow;

        protected CompositePrimaryKeyTableRowBase(Dictionary<string, object> keyValues)
        {
            KeyValues = keyValues;
            // This runs before the derived constructor body, so the derived TableName and
            // PrimaryKeyNames overrides must not depend on fields that body sets.
            GetAllRowData();
        }

        protected abstract IEnumerable<string> PrimaryKeyNames { get; }
        protected abstract string TableName { get; }

        protected Dictionary<string, object> KeyValues { get; }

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

        private string GetWhereClause(out List<KeyValuePair<string, object>> parameters)
        {
            parameters = new List<KeyValuePair<string, object>>();
            var whereClause = new List<string>();
            foreach (string primaryKeyName in PrimaryKeyNames)
            {
                whereClause.Add($"{primaryKeyName} = @{primaryKeyName}");
                parameters.Add(new KeyValuePair<string, object>(primaryKeyName, KeyValues[primaryKeyName]));
            }
            return String.Join(" AND ", whereClause);
        }

        protected void SetColumnData(string columnName, object data)
        {
            if (data == null)
                data = DBNull.Value;

            // DateTime values are clamped to the SqlDateTime range, so for instance
            // DateTime.MinValue is stored as SqlDateTime.MinValue.
            if (data is DateTime)
            {
                var convertedDateTime = (DateTime)data;
                if (convertedDateTime < System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                    convertedDateTime = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                if (convertedDateTime > System.Data.SqlTypes.SqlDateTime.MaxValue.Value)
                    convertedDateTime = System.Data.SqlTypes.SqlDateTime.MaxValue.Value;
                data = convertedDateTime;
            }
            using (DataStore.LockedConnection connection = GetConnection())
            {
                List<KeyValuePair<string, object>> parameters;
                string whereClause = GetWhereClause(out parameters);
                // Table and column names go into the SQL text itself; only the new value and the
                // key values are sent as parameters.
                using (DbCommand dbCommand = GetCommand($"UPDATE {TableName} SET {columnName} = @Data WHERE {whereClause}", connection))
                {
                    dbCommand.Parameters.AddWithValue("@Data", data);
                    foreach (var param in parameters)
                        dbCommand.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                    connection.Open();
                    dbCommand.ExecuteNonQuery();
                    connection.Close();
                }
            }
            // The cached row is updated only after the UPDATE succeeds, so getters reading DataRow
            // see the new value without reloading.
            DataRow[columnName] = data;
        }

        private void GetAllRowData()
        {
            using (DataStore.LockedConnection connection = GetConnection())
            {
                List<KeyValuePair<string, object>> parameters;
                string whereClause = GetWhereClause(out parameters);
                using (DbDataAdapter dbDataAdapter = GetDataAdapter($"SELECT * FROM {TableName} WHERE {whereClause}", connection))
                {
                    foreach (var param in parameters)
                        dbDataAdapter.SelectCommand.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                    using (DataSet dataSet = new DataSet())
                    {
                        dbDataAdapter.Fill(dataSet);
                        // Keeps the first matching row; if the key matches nothing, Rows[0] throws
                        // and the object is never constructed.
                        DataRow = dataSet.Tables[0].Rows[0];
                    }
                }
            }
        }
    }

}
