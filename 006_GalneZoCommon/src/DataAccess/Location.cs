/*
 * Stores and reads location rows, each owned by an organization and carrying an alias, a name and
 * a timezone. Instances expose columns from a row the base class loads by id. The static methods
 * each open their own connection. There are two ways to add a location: the caller can supply the
 * key, or the key can be drawn from seq_Location on MSSQL or Postgresql. UpdateLocation switches
 * on DataStore.DataProvider only to quote the Timezone column for VistaDB. The remaining methods
 * look up an owning organization or the lowest location id.
 */
using System;
using System.Data;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Overrides TableName and PrimaryKeyName to point TableRowBase at the Location table and its
    /// LocationID key.
    /// </summary>
    public class Location : TableRowBase
    {
        public Location(long id) : base(id) { }

        public long LocationId => Id;
        /// <summary>
        /// Every column is read with a direct cast, so a NULL in any of them throws when the
        /// property is read.
        /// </summary>
        public int OrganizationId => (int)DataRow["OrganizationID"];
        public string Alias => (string)DataRow["Alias"];
        public string Name => (string)DataRow["Name"];
        public string Timezone => (string)DataRow["Timezone"];
        protected override string TableName => "Location";
        protected override string PrimaryKeyName => "LocationID";

        public static bool DoesLocationExist(long locationId)
        {
            // Special handling required for LocationId of -1.  In this condition we return false as we cannot 
            // permit multiple invalid records to be created (e.g. the default of -1 can only exist 
            // once in the Location table.  To that end we identify a 'valid' record as that 
            // which doesn't have a -1 primary key value.
            if (locationId == -1)
            {
                return false;
            }

            // COUNT(1) always returns exactly one row, so ExecuteScalar is never null here. Any
            // count other than zero means the id exists.
            using var conn = GetConnection();
            using var cmd = GetCommand("SELECT COUNT(1) FROM Location WHERE LocationID = @LocationId", conn);
            cmd.Parameters.AddWithValue("@LocationId", locationId);
            conn.Open();
            var count = Convert.ToInt32(cmd.ExecuteScalar());
            conn.Close();
            return count != 0;
        }

        /// <summary>
        /// The caller supplies the key, so no sequence is used and the same SQL runs for every
        /// provider.
        /// </summary>
        public static void AddLocation(long locationId, int organizationId, string alias, string name, string timezone)
        {
            using var conn = GetConnection();
#pragma warning disable CA1859
            using var cmd = GetCommand("INSERT INTO Location (LocationID, OrganizationID, Alias, Name, Timezone) VALUES (@LocationId, @OrganizationId, @Alias, @Name, @Timezone)", conn);
#pragma warning restore CA1859
            cmd.Parameters.AddWithValue("@LocationId", locationId);
            cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
            cmd.Parameters.AddWithValue("@Alias", alias);
            cmd.Parameters.AddWithValue("@Name", name);
            cmd.Parameters.AddWithValue("@Timezone", timezone);
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        /// <summary>
        /// Draws the next value from seq_Location, then inserts with that value as the explicit key
        /// on the same open connection. Only MSSQL and Postgresql are handled. Any other provider
        /// reaches the default and throws before anything is written.
        /// </summary>
        public static long AddLocation(int organizationId, string alias, string name, string timezone)
        {
            using var conn = GetConnection();
            conn.Open();

            long locationId;
            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                    using (var cmd = GetCommand("SELECT NEXT VALUE FOR seq_Location", conn))
                    {
                        locationId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
#pragma warning disable CA1859
                    using (var cmd = GetCommand("INSERT INTO Location (LocationID, OrganizationID, Alias, Name, Timezone) VALUES (@LocationId, @OrganizationId, @Alias, @Name, @Timezone)", conn))
#pragma warning restore CA1859
                    {
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                        cmd.Parameters.AddWithValue("@Alias", alias);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@Timezone", timezone);
                        cmd.ExecuteNonQuery();
                    }
                    break;
                case DataProvider.Postgresql:
                    using (var cmd = GetCommand("SELECT nextval('seq_Location')", conn))
                    {
                        locationId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
#pragma warning disable CA1859
                    using (var cmd = GetCommand("INSERT INTO Location (LocationID, OrganizationID, Alias, Name, Timezone) VALUES (@LocationId, @OrganizationId, @Alias, @Name, @Timezone)", conn))
#pragma warning restore CA1859
                    {
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                        cmd.Parameters.AddWithValue("@Alias", alias);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@Timezone", timezone);
                        cmd.ExecuteNonQuery();
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            conn.Close();
            return locationId;
        }
        /// <summary>
        /// If no location has this id, Rows[0] throws IndexOutOfRangeException.
        /// </summary>
        public static int GetOrganizationIdForLocation(long locationId)
        {
            using var conn = GetConnection();
            using var adapter = GetDataAdapter("SELECT OrganizationID FROM Location WHERE LocationID = @LocationId", conn);
            adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);

            using var ds = new DataSet();
            adapter.Fill(ds);
            return (int)ds.Tables[0].Rows[0]["OrganizationID"];
        }


        /// <summary>
        /// Overwrites all four non-key columns, OrganizationID included, so callers must pass the
        /// current values for the fields they are not changing. An id that matches nothing updates
        /// no rows.
        /// </summary>
        public static void UpdateLocation(long locationId, int organizationId, string alias, string name, string timezone)
        {
            using var conn = GetConnection();

            conn.Open();

            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                case DataProvider.Postgresql:
#pragma warning disable CA1859
                    // MSSQL and Postgresql share one statement with the Timezone column left
                    // unquoted.
                    using (var cmd = GetCommand("UPDATE Location SET OrganizationID = @OrganizationId, Alias = @Alias, Name = @Name, Timezone = @Timezone WHERE LocationID = @LocationId", conn))
#pragma warning restore CA1859
                    {
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                        cmd.Parameters.AddWithValue("@Alias", alias);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@Timezone", timezone);
                        cmd.ExecuteNonQuery();
                    }
                    break;
                case DataProvider.VistaDB:
                    // VistaDB converts Timezone to timezone so they need to be escaped
                    using (var cmd = GetCommand("UPDATE Location SET OrganizationID = @OrganizationId, Alias = @Alias, Name = @Name, \"Timezone\" = @Timezone WHERE LocationID = @LocationId", conn))
                    {
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                        cmd.Parameters.AddWithValue("@Alias", alias);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@Timezone", timezone);
                        cmd.ExecuteNonQuery();
                    }
                    break;
                default:
                    // Providers other than the three listed throw before any update runs.
                    throw new ArgumentOutOfRangeException();
            }

            conn.Close();
        }

        /// <summary>
        /// ORDER BY LocationID with OFFSET 0 and FETCH NEXT 1 returns the smallest id. For example,
        /// ids 7, 3 and 12 give 3. On an empty table ExecuteScalar returns null, and unboxing that
        /// to long throws.
        /// </summary>
        public static long GetFirstLocation()
        {
            long locationId;

            using (var conn = GetConnection())
            using (var cmd = GetCommand("SELECT LocationID FROM Location ORDER BY LocationID OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", conn))
            {
                conn.Open();
                locationId = (long)cmd.ExecuteScalar();
                conn.Close();
            }

            return locationId;
        }

        /// <summary>
        /// Same query restricted to one organization. An organization with no locations makes the
        /// unboxing cast throw.
        /// </summary>
        public static long GetFirstLocation(int organizationId)
        {
            long locationId;

            using (var conn = GetConnection())
            using (var cmd = GetCommand("SELECT LocationID FROM Location WHERE OrganizationID = @OrganizationId ORDER BY LocationID OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", conn))
            {
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                conn.Open();
                locationId = (long)cmd.ExecuteScalar();
                conn.Close();
            }

            return locationId;
        }
    }
}
