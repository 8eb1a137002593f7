/*
 * Reads and writes rows of the OrganizationSetting table, where each row ties a settings string to
 * an organization. Every static method gets its own connection from GetConnection, opens it, runs
 * its SQL and lets the using block dispose it. Instances wrap one row by id through TableRowBase
 * and expose its columns as read-only properties. New ids come from a database sequence on MSSQL
 * and Postgresql, or from the identity value the insert returns on VistaDB. A caller usually runs
 * DoesOrganizationSettingExist first, because the setting id it yields is the key that
 * UpdateOrganizationSetting and DeleteOrganizationSetting need.
 */
using System;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    ///   Implementation of the OrganizationSetting table.
    /// </summary>
    public class OrganizationSetting : TableRowBase
    {
        #region ClassConstructor

        /// <summary>
        /// The id is passed to TableRowBase, whose Id and DataRow the properties below read from.
        /// </summary>
        public OrganizationSetting(long id) : base(id)
        { }

        #endregion

        #region ClassProperties

        /// <summary>
        ///   Gets the settings id.
        /// </summary>
        public long OrganizationSettingId => Id;

        /// <summary>
        ///   Gets the organization identifier.
        /// </summary>
        public int OrganizationId => (int)DataRow["OrganizationID"];

        /// <summary>
        ///   Gets the organization settings.
        /// </summary>
        /// <value>
        /// The organization settings.
        /// </value>
        public string Settings => GetColumnData("Settings", string.Empty);

        /// <summary>
        ///   Gets the table name in DB.
        /// </summary>
        protected override string TableName => "OrganizationSetting";

        /// <summary>
        ///   Gets the table name's primary / unique key.
        /// </summary>
        protected override string PrimaryKeyName => "OrganizationSettingID";

        #endregion

        #region ClassMethods

        /// <summary>
        /// Adds the organization setting.
        /// </summary>
        /// <param name="organizationId">The organization identifier.</param>
        ///  <param name="settings">The settings.</param>
        /// <returns>The id of the inserted organization setting.</returns>
        public static long AddOrganizationSetting(int organizationId, string settings)
        {
            using (var DataConnection = GetConnection())
            {
                DataConnection.Open();

                DbCommand command;
                // Starts at -1 so the variable is definitely assigned even in the VistaDB branch,
                // which only sets it after the insert runs.
                var organizationSettingId = -1L;

                // Picks the SQL dialect for the configured provider; any provider outside these
                // three cases reaches the default branch.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // The connection is already open, so the sequence value is fetched before
                        // the insert and the id is known in advance.
                        command = GetCommand("SELECT NEXT VALUE FOR seq_OrganizationSetting", DataConnection);
                        organizationSettingId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();

                        // The id taken from the sequence is written explicitly into the key
                        // column, so the method can return it without reading anything back.
                        command = GetCommand("INSERT INTO OrganizationSetting (OrganizationSettingID, OrganizationID, Settings) VALUES (@OrganizationSettingId, @OrganizationId, @Settings)", DataConnection);
                        command.Parameters.AddWithValue("@OrganizationSettingId", organizationSettingId);
                        break;

                    case DataProvider.Postgresql:
                        command = GetCommand("SELECT nextval('seq_OrganizationSetting')", DataConnection);
                        organizationSettingId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();

                        command = GetCommand("INSERT INTO OrganizationSetting (OrganizationSettingID, OrganizationID, Settings) VALUES (@OrganizationSettingId, @OrganizationId, @Settings)", DataConnection);
                        command.Parameters.AddWithValue("@OrganizationSettingId", organizationSettingId);
                        break;

                    case DataProvider.VistaDB:
                        // The key column is left out so the database assigns it, and the trailing
                        // SELECT @@IDENTITY in the same batch hands that value back.
                        command = GetCommand("INSERT INTO OrganizationSetting (OrganizationID, Settings) VALUES (@OrganizationId, @Settings); SELECT @@IDENTITY;", DataConnection);
                        break;

                    default:
                        // Throws before any row is inserted, so an unsupported provider writes
                        // nothing.
                        throw new ArgumentOutOfRangeException();
                }

                // These parameters are shared by every branch and added after the switch; a null
                // settings string becomes DBNull so the column stores NULL.
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@Settings", (object)settings ?? DBNull.Value);

                // Only VistaDB needs a result from the insert batch, because the other providers
                // already hold the id from the sequence.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    // ExecuteScalar returns the first column of the first row, which here is the
                    // identity produced by the insert, e.g. 42 becomes 42L.
                    organizationSettingId = Convert.ToInt64(command.ExecuteScalar());
                }

                // The command is disposed by hand rather than in a using block, because the
                // variable is reassigned across the branches.
                command.Dispose();
                DataConnection.Close();

                return organizationSettingId;
            }
        }

        #region Exists
        /// <summary>
        /// Does the organization setting row exist?
        /// </summary>
        /// <param name="organizationId">The organization identifier.</param>
        /// <param name="organizationSettingId">The organization setting identifier.</param>
        /// <returns>Does the organization setting exist.</returns>
        public static bool DoesOrganizationSettingExist(int organizationId, out long organizationSettingId)
        {
            using (var DataConnection = GetConnection())
            {
                using (var command = GetCommand("SELECT OrganizationSettingID FROM OrganizationSetting WHERE OrganizationID = @OrganizationId", DataConnection))
                {
                    bool Exists = false;

                    command.Parameters.AddWithValue("@OrganizationId", organizationId);

                    DataConnection.Open();
                    // ExecuteScalar yields null when no row matches; if several rows match the
                    // organization, only the first row's id comes back.
                    var result = command.ExecuteScalar();
                    DataConnection.Close();

                    if (result != null)
                    {
                        organizationSettingId = Convert.ToInt64(result);
                        Exists = true;
                    }
                    else
                    {
                        // Uses -1, the same value AddOrganizationSetting starts with, to mark that
                        // no row was found.
                        organizationSettingId = -1;
                    }

                    return Exists;
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets the settings by organization identifier.
        /// </summary>
        /// <param name="organizationId">The organization identifier.</param>
        /// <returns>The settings, or null if none are stored.</returns>
        public static string GetSettingsByOrganizationId(int organizationId)
        {
            using (var DataConnection = GetConnection())
            {
                using (var command = GetCommand("SELECT Settings FROM OrganizationSetting WHERE OrganizationID = @OrganizationId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OrganizationId", organizationId);

                    DataConnection.Open();
                    var result = command.ExecuteScalar();
                    DataConnection.Close();

                    // Both a missing row (null) and a stored NULL (DBNull) map to a null return,
                    // so callers cannot tell the two cases apart.
                    return result == null || result == DBNull.Value ? null : Convert.ToString(result);
                }
            }
        }

        /// <summary>
        /// Updates the organization setting.
        /// </summary>
        /// <param name="organizationSettingId">The organization setting identifier.</param>
        /// <param name="settings">The settings.</param>
        public static void UpdateOrganizationSetting(long organizationSettingId, string settings)
        {
            using (var DataConnection = GetConnection())
            {
                // Only the Settings column changes; an id that matches no row updates nothing and
                // raises no error.
                using (var command = GetCommand("UPDATE OrganizationSetting SET Settings = @Settings WHERE OrganizationSettingID = @OrganizationSettingId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OrganizationSettingId", organizationSettingId);
                    command.Parameters.AddWithValue("@Settings", (object)settings ?? DBNull.Value);

                    DataConnection.Open();
                    command.ExecuteNonQuery();
                    DataConnection.Close();
                }
            }
        }

        /// <summary>
        /// Deletes the organization setting.
        /// </summary>
        /// <param name="organizationSettingId">The organization setting identifier.</param>
        public static void DeleteOrganizationSetting(long organizationSettingId)
        {
            using (var DataConnection = GetConnection())
            {
                // Deletes by the setting's own id, not by organization id, so the id usually comes
                // from DoesOrganizationSettingExist first.
                using (var command = GetCommand("DELETE FROM OrganizationSetting WHERE OrganizationSettingID = @OrganizationSettingId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OrganizationSettingId", organizationSettingId);

                    DataConnection.Open();
                    command.ExecuteNonQuery();
                    DataConnection.Close();
                }
            }
        }

        #endregion
    }
}
