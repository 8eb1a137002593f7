using System;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// One stored settings text per online user, keyed by OnlineUserSettingID and linked to the
    /// user through OnlineUserID.
    /// </summary>
    public class OnlineUserSetting : TableRowBase
    {
        #region ClassConstructor

        /// <summary>
        /// Initializes a new instance of the <see cref="OnlineUserSetting"/> class.
        /// </summary>
        /// <param name="id">The Online User Setting Id.</param>
        public OnlineUserSetting(long id) : base(id)
        { }

        #endregion

        #region ClassProperties

        /// <summary>
        ///   Gets the settings id.
        /// </summary>
        public long OnlineUserSettingId => Id;

        /// <summary>
        ///   Gets the Online User Id.
        /// </summary>
        public long OnlineUserId => (long)DataRow["OnlineUserID"];

        /// <summary>
        ///   Gets the online user settings.
        /// </summary>
        /// <value>
        /// The online user settings.
        /// </value>
        public string Settings => GetColumnData("Settings", string.Empty);

        /// <summary>
        ///   Gets the table name in DB.
        /// </summary>
        protected override string TableName => "OnlineUserSetting";

        /// <summary>
        ///   Gets the table name's primary / unique key.
        /// </summary>
        protected override string PrimaryKeyName => "OnlineUserSettingID";

        #endregion

        #region ClassMethods

        /// <summary>
        /// Adds the online user setting.
        /// </summary>
        /// <param name="onlineUserId">The online user identifier.</param>
        ///  <param name="settings">The settings.</param>
        /// <returns>The id of the inserted online user setting.</returns>
        public static long AddOnlineUserSetting(long onlineUserId, string settings)
        {
            using (var DataConnection = GetConnection())
            {
                // Opened once so that the id query and the insert, or VistaDB's combined insert
                // and identity select, share one connection.
                DataConnection.Open();

                DbCommand command;
                // -1 is overwritten on every branch that does not throw: from the sequence here,
                // or from @@IDENTITY after the VistaDB insert.
                var onlineUserSettingId = -1L;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // The id is taken from a sequence before the insert; a value consumed by a
                        // failed insert is lost.
                        command = GetCommand("SELECT NEXT VALUE FOR seq_OnlineUserSetting", DataConnection);
                        onlineUserSettingId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();

                        command = GetCommand("INSERT INTO OnlineUserSetting (OnlineUserSettingID, OnlineUserID, Settings) VALUES (@OnlineUserSettingId, @OnlineUserId, @Settings)", DataConnection);
                        command.Parameters.AddWithValue("@OnlineUserSettingId", onlineUserSettingId);
                        break;

                    case DataProvider.Postgresql:
                        command = GetCommand("SELECT nextval('seq_OnlineUserSetting')", DataConnection);
                        onlineUserSettingId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();

                        command = GetCommand("INSERT INTO OnlineUserSetting (OnlineUserSettingID, OnlineUserID, Settings) VALUES (@OnlineUserSettingId, @OnlineUserId, @Settings)", DataConnection);
                        command.Parameters.AddWithValue("@OnlineUserSettingId", onlineUserSettingId);
                        break;

                    case DataProvider.VistaDB:
                        // VistaDB generates the key as an identity column, so the id column is
                        // left out of the insert and read back by the trailing SELECT @@IDENTITY
                        // in the same batch.
                        command = GetCommand("INSERT INTO OnlineUserSetting (OnlineUserID, Settings) VALUES (@OnlineUserId, @Settings); SELECT @@IDENTITY;", DataConnection);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Added after the switch so every provider's command gets these parameters; only
                // the sequence branches add the id parameter.
                command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                command.Parameters.AddWithValue("@Settings", (object)settings ?? DBNull.Value);

                // Only VistaDB's batch returns the new id as a result; the other providers already
                // hold it in onlineUserSettingId.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    onlineUserSettingId = Convert.ToInt64(command.ExecuteScalar());
                }

                command.Dispose();
                DataConnection.Close();

                return onlineUserSettingId;
            }
        }

        /// <summary>
        /// Does the online user setting row exist?
        /// </summary>
        /// <param name="onlineUserId">The online user identifier.</param>
        /// <param name="onlineUserSettingId">The online user setting identifier.</param>
        /// <returns>Does the online user setting exist.</returns>
        public static bool DoesOnlineUserSettingExist(long onlineUserId, out long onlineUserSettingId)
        {
            using (var DataConnection = GetConnection())
            {
                // Nothing here limits a user to one settings row. If several exist, ExecuteScalar
                // reports only the first returned.
                using (var command = GetCommand("SELECT OnlineUserSettingID FROM OnlineUserSetting WHERE OnlineUserID = @OnlineUserId", DataConnection))
                {
                    bool Exists = false;

                    command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);

                    DataConnection.Open();
                    var result = command.ExecuteScalar();
                    DataConnection.Close();

                    // A null result means no row. -1 is then returned through the out parameter
                    // alongside false.
                    if (result != null)
                    {
                        onlineUserSettingId = Convert.ToInt64(result);
                        Exists = true;
                    }
                    else
                    {
                        onlineUserSettingId = -1;
                    }

                    return Exists;
                }
            }
        }

        /// <summary>
        /// Gets the settings by online user identifier.
        /// </summary>
        /// <param name="onlineUserId">The online user identifier.</param>
        /// <returns>The settings, or null if none are stored.</returns>
        public static string GetSettingsByOnlineUserId(long onlineUserId)
        {
            using (var DataConnection = GetConnection())
            {
                // A null from ExecuteScalar means no settings row, and DBNull means a row whose
                // Settings column is NULL; both come back as null.
                using (var command = GetCommand("SELECT Settings FROM OnlineUserSetting WHERE OnlineUserID = @OnlineUserId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);

                    DataConnection.Open();
                    var result = command.ExecuteScalar();
                    DataConnection.Close();

                    return result == null || result == DBNull.Value ? null : Convert.ToString(result);
                }
            }
        }

        /// <summary>
        /// Updates the online user setting.
        /// </summary>
        /// <param name="onlineUserSettingId">The online user setting identifier.</param>
        /// <param name="settings">The settings.</param>
        public static void UpdateOnlineUserSetting(long onlineUserSettingId, string settings)
        {
            using (var DataConnection = GetConnection())
            {
                // A null settings value is stored as SQL NULL. An unknown id updates nothing and
                // raises no error.
                using (var command = GetCommand("UPDATE OnlineUserSetting SET Settings = @Settings WHERE OnlineUserSettingID = @OnlineUserSettingId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OnlineUserSettingId", onlineUserSettingId);
                    command.Parameters.AddWithValue("@Settings", (object)settings ?? DBNull.Value);

                    DataConnection.Open();
                    command.ExecuteNonQuery();
                    DataConnection.Close();
                }
            }
        }

        /// <summary>
        /// Deletes the online user setting.
        /// </summary>
        /// <param name="onlineUserSettingId">The online user setting identifier.</param>
        public static void DeleteOnlineUserSetting(long onlineUserSettingId)
        {
            using (var DataConnection = GetConnection())
            {
                // Deleting an id that does not exist affects no rows and does not throw.
                using (var command = GetCommand("DELETE FROM OnlineUserSetting WHERE OnlineUserSettingID = @OnlineUserSettingId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OnlineUserSettingId", onlineUserSettingId);

                    DataConnection.Open();
                    command.ExecuteNonQuery();
                    DataConnection.Close();
                }
            }
        }

        #endregion
    }
}
