/*
 * Stores a settings string per location in the LocationSetting table. Instances read it through a
 * row the base class loads by id. The static methods each open their own connection.
 * AddLocationSetting chooses its key strategy from DataStore.DataProvider: sequences for MSSQL and
 * Postgresql, an identity column for VistaDB. Lookups go by LocationID, but updates and deletes go
 * by LocationSettingID. DoesLocationSettingExist is how a caller gets from one key to the other.
 */
using System;
using System.Data;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Overrides TableName and PrimaryKeyName to point TableRowBase at LocationSetting and its key
    /// column.
    /// </summary>
    public class LocationSetting : TableRowBase
    {
        public LocationSetting(long id) : base(id) { }

        public long LocationSettingId => Id;
        public long LocationId => (long)DataRow["LocationID"];
        /// <summary>
        /// string.Empty is passed to GetColumnData as the fallback for Settings.
        /// </summary>
        public string Settings => GetColumnData<string>("Settings", string.Empty);
        protected override string TableName => "LocationSetting";
        protected override string PrimaryKeyName => "LocationSettingID";

        /// <summary>
        /// Returns the new row's key. The initial -1 is always replaced by a sequence or identity
        /// value, unless the provider is unknown and the method throws.
        /// </summary>
        public static long AddLocationSetting(long locationId, string? settings)
        {
            using var conn = GetConnection();
            conn.Open();

            long locationSettingId = -1;
            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                    using (var cmd = GetCommand("SELECT NEXT VALUE FOR seq_LocationSetting", conn))
                    {
                        locationSettingId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
#pragma warning disable CA1859
                    using (var cmd = GetCommand("INSERT INTO LocationSetting (LocationSettingID, LocationID, Settings) VALUES (@LocationSettingId, @LocationId, @Settings)", conn))
#pragma warning restore CA1859
                    {
                        cmd.Parameters.AddWithValue("@LocationSettingId", locationSettingId);
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        // A null settings string is stored as SQL NULL. The cast to object lets ??
                        // mix string and DBNull.
                        cmd.Parameters.AddWithValue("@Settings", settings ?? (object)DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                    break;
                case DataProvider.Postgresql:
                    using (var cmd = GetCommand("SELECT nextval('seq_LocationSetting')", conn))
                    {
                        locationSettingId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
#pragma warning disable CA1859
                    using (var cmd = GetCommand("INSERT INTO LocationSetting (LocationSettingID, LocationID, Settings) VALUES (@LocationSettingId, @LocationId, @Settings)", conn))
#pragma warning restore CA1859
                    {
                        cmd.Parameters.AddWithValue("@LocationSettingId", locationSettingId);
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        cmd.Parameters.AddWithValue("@Settings", settings ?? (object)DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                    break;
                case DataProvider.VistaDB:
#pragma warning disable CA1859
                    // The identity column generates the key, and SELECT @@IDENTITY in the same
                    // batch returns it through ExecuteScalar.
                    using (var cmd = GetCommand("INSERT INTO LocationSetting (LocationID, Settings) VALUES (@LocationId, @Settings); SELECT @@IDENTITY;", conn))
#pragma warning restore CA1859
                    {
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        cmd.Parameters.AddWithValue("@Settings", settings ?? (object)DBNull.Value);
                        locationSettingId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            conn.Close();
            return locationSettingId;
        }

        /// <summary>
        /// ExecuteScalar returns only the first column of the first row, so if a location had
        /// several settings rows, just one id would come back. The out value is set on both paths,
        /// to -1 when nothing is found.
        /// </summary>
        public static bool DoesLocationSettingExist(long locationId, out long locationSettingId)
        {
            using var conn = GetConnection();
            using var cmd = GetCommand("SELECT LocationSettingID FROM LocationSetting WHERE LocationID = @LocationId", conn);
            var doesExist = false;

            cmd.Parameters.AddWithValue("@LocationId", locationId);
            conn.Open();
            var result = cmd.ExecuteScalar();
            conn.Close();
            if (result != null)
            {
                locationSettingId = Convert.ToInt64(result);
                doesExist = true;
            }
            else
            {
                locationSettingId = -1;
            }
            return doesExist;
        }

        public static string? GetSettingsByLocationId(long locationId)
        {
            using var conn = GetConnection();
            using var cmd = GetCommand("SELECT Settings FROM LocationSetting WHERE LocationID = @LocationId", conn);

            cmd.Parameters.AddWithValue("@LocationId", locationId);
            conn.Open();
            var result = cmd.ExecuteScalar();
            conn.Close();
            
            // No row (null) and a stored NULL (DBNull) both map to null, so this result cannot
            // tell them apart. DoesLocationSettingExist can.
            return result is null or DBNull
                ? null
                : Convert.ToString(result);
        }

        /// <summary>
        /// Targets the settings row by its own key, not by location. A null value clears the column
        /// to SQL NULL.
        /// </summary>
        public static void UpdateLocationSetting(long locationSettingId, string? settings)
        {
            using var conn = GetConnection();
            using var cmd = GetCommand("UPDATE LocationSetting SET Settings = @Settings WHERE LocationSettingID = @LocationSettingId", conn);

            cmd.Parameters.AddWithValue("@LocationSettingId", locationSettingId);
            cmd.Parameters.AddWithValue("@Settings", settings ?? (object)DBNull.Value);
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        /// <summary>
        /// Deletes by settings key. An id that matches nothing removes no rows and raises no error.
        /// </summary>
        public static void DeleteLocationSetting(long locationSettingId)
        {
            using var conn = GetConnection();
            using var cmd = GetCommand("DELETE FROM LocationSetting WHERE LocationSettingID = @LocationSettingId", conn);

            cmd.Parameters.AddWithValue("@LocationSettingId", locationSettingId);
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }
    }
}
