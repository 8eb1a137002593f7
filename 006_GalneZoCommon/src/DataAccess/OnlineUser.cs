using System;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    ///   A Online User.
    /// </summary>
    public class OnlineUser : TableRowBase
    {
        #region ClassConstructor

        /// <summary>
        /// Initializes a new instance of the <see cref="OnlineUser"/> class.
        /// </summary>
        /// <param name="id">The Online Users Id.</param>
        public OnlineUser(long id) : base(id)
        { }

        #endregion

        #region ClassProperties

        /// <summary>
        ///   Gets the Online User Id, Unique.
        /// </summary>
        public long OnlineUserId => Id;

        /// <summary>
        ///   Gets the Online Users's Organization Id.
        /// </summary>
        public int OrganizationId => (int)DataRow["OrganizationID"];

        /// <summary>
        ///   Gets the Online Users's Email address.
        /// </summary>
        public string Email => (string)DataRow["Email"];
        
        /// <summary>
        ///   Gets the Online Users's First Name (Nullable).
        /// </summary>
        public string FirstName => GetColumnData("FirstName", string.Empty);

        /// <summary>
        ///   Gets the Online Users's Last Name (Nullable).
        /// </summary>
        public string LastName => GetColumnData("LastName", string.Empty);
        
        /// <summary>
        ///   Gets the Online Users's Username.
        /// </summary>
        public string Username => (string)DataRow["Username"];

        /// <summary>
        ///   Gets the table name in DB.
        /// </summary>
        protected override string TableName => "OnlineUser";

        /// <summary>
        ///   Gets the table name's primary / unique key.
        /// </summary>
        protected override string PrimaryKeyName => "OnlineUserID";

        #endregion

        #region ClassMethods

        /// <summary>
        /// Does the Online User Exist.
        /// </summary>
        /// <param name="onlineUserId">The Id of the Online User.</param>
        /// <returns>Does the Online User Exist.</returns>
        public static bool DoesOnlineUserExist(long onlineUserId)
        {
            // -1 is the id the username overload of DoesOnlineUserExist hands back when nothing
            // matched, so it is answered here without a database round trip.
            if (onlineUserId == -1)
            {
                return false;
            }

            using (var DataConnection = GetConnection())
            {
                // COUNT(1) always yields one row, so ExecuteScalar never returns null here and the
                // conversion gets a number even when no user matches.
                using (var command = GetCommand("SELECT COUNT(1) FROM OnlineUser WHERE OnlineUserID = @OnlineUserId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);

                    DataConnection.Open();
                    // The count is greater than 1 only if OnlineUserID holds duplicates; any
                    // non-zero count is treated as existing.
                    var returnValue = Convert.ToInt32(command.ExecuteScalar());
                    DataConnection.Close();

                    return returnValue != 0;
                }
            }
        }

        /// <summary>
        /// Does the Online User Exist.
        /// </summary>
        /// <param name="username">The username of the Online User.</param>
        /// <param name="onlineUserId">The OnlineUserId if it exists.</param>
        /// <returns>Does the Online User Exist.</returns>
        public static bool DoesOnlineUserExist(string username, out long onlineUserId)
        {
            using (var DataConnection = GetConnection())
            {
                // ExecuteScalar returns only the first column of the first row, so if several
                // users share a username, just one of their ids is reported.
                using (var command = GetCommand("SELECT OnlineUserID FROM OnlineUser WHERE Username = @Username", DataConnection))
                {
                    command.Parameters.AddWithValue("@Username", username);

                    DataConnection.Open();
                    var returnValue = command.ExecuteScalar();
                    DataConnection.Close();

                    // A null result means no row matched. OnlineUserID is read back as the key, so
                    // a DBNull value is not handled separately.
                    if (returnValue != null)
                    {
                        onlineUserId = Convert.ToInt64(returnValue);
                        return true;
                    }

                    // -1 marks "not found" and is the same value the id overload of
                    // DoesOnlineUserExist rejects up front.
                    onlineUserId = -1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Add a Online User to the DB with a specific Online User Id.
        /// </summary>
        /// <param name="onlineUserId">The Online User Id to use.</param>
        /// <param name="organizationId">The Organization Id for this Online User.</param>
        /// <param name="email">The email for this Online User.</param>
        /// <param name="firstName">The first name for this Online User.</param>
        /// <param name="lastName">The last name for this Online User.</param>
        /// <param name="username">The username for this Online User.</param>
        public static void AddOnlineUser(long onlineUserId, int organizationId, string email, string firstName, string lastName, string username)
        {
            // The caller chooses the id, so no sequence is advanced. A later generated id from
            // seq_OnlineUser can collide with an id inserted here.
            using (var DataConnection = GetConnection())
            {
                using (var command = GetCommand("INSERT INTO OnlineUser (OnlineUserID, OrganizationID, Email, FirstName, LastName, Username) VALUES (@OnlineUserId, @OrganizationId, @Email, @FirstName, @LastName, @Username)", DataConnection))
                {
                    command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                    command.Parameters.AddWithValue("@OrganizationId", organizationId);
                    command.Parameters.AddWithValue("@Email", email);
                    // A null first or last name is stored as SQL NULL; the FirstName and LastName
                    // properties read such a value back as an empty string.
                    command.Parameters.AddWithValue("@FirstName", (object)firstName ?? DBNull.Value);
                    command.Parameters.AddWithValue("@LastName", (object)lastName ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Username", username);

                    DataConnection.Open();
                    command.ExecuteNonQuery();
                    DataConnection.Close();
                }
            }
        }

        /// <summary>
        /// Add a Online User to the DB with a newly generated Online User Id.
        /// </summary>
        /// <param name="organizationId">The Organization Id for this Online User.</param>
        /// <param name="email">The email for this Online User.</param>
        /// <param name="firstName">The first name for this Online User.</param>
        /// <param name="lastName">The last name for this Online User.</param>
        /// <param name="username">The username for this Online User.</param>
        /// <returns>The online user id of the inserted record.</returns>
        public static long AddOnlineUser(int organizationId, string email, string firstName, string lastName, string username)
        {
            // The connection is opened once and shared by the sequence query and the insert, so
            // both run on the same session.
            using (var DataConnection = GetConnection())
            {
                DataConnection.Open();

                DbCommand command;

                long onlineUserId;

                // Only MSSQL and PostgreSQL are handled for this table; any other configured
                // provider, VistaDB included, ends in ArgumentOutOfRangeException before anything
                // is written.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // The next id is taken from the sequence before the insert so it can be
                        // returned to the caller. A sequence value that is drawn but never
                        // inserted is not given back, which leaves a gap in the ids.
                        command = GetCommand("SELECT NEXT VALUE FOR seq_OnlineUser", DataConnection);
                        onlineUserId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();

                        command = GetCommand("INSERT INTO OnlineUser (OnlineUserID, OrganizationID, Email, FirstName, LastName, Username) VALUES (@OnlineUserId, @OrganizationId, @Email, @FirstName, @LastName, @Username)", DataConnection);
                        command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                        break;

                    case DataProvider.Postgresql:
                        // nextval advances the PostgreSQL sequence even if the insert below fails.
                        command = GetCommand("SELECT nextval('seq_OnlineUser')", DataConnection);
                        onlineUserId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();

                        command = GetCommand("INSERT INTO OnlineUser (OnlineUserID, OrganizationID, Email, FirstName, LastName, Username) VALUES (@OnlineUserId, @OrganizationId, @Email, @FirstName, @LastName, @Username)", DataConnection);
                        command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // These parameters are shared by both provider branches and are added after the id
                // parameter. Each branch must leave an INSERT command assigned to command.
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@Email", email);
                command.Parameters.AddWithValue("@FirstName", (object)firstName ?? DBNull.Value);
                command.Parameters.AddWithValue("@LastName", (object)lastName ?? DBNull.Value);
                command.Parameters.AddWithValue("@Username", username);
                command.ExecuteNonQuery();
                command.Dispose();

                DataConnection.Close();

                return onlineUserId;
            }
        }

        /// <summary>
        /// Update an existing Online User.
        /// </summary>
        /// <param name="organizationId">The Organization Id for this Online User.</param>
        /// <param name="email">The email for this Online User.</param>
        /// <param name="firstName">The first name for this Online User.</param>
        /// <param name="lastName">The last name for this Online User.</param>
        /// <param name="onlineUserId">The online user Id to update.</param>
        /// <param name="username">The username for this Online User.</param>
        public static void UpdateOnlineUser(long onlineUserId, int organizationId, string email, string firstName, string lastName, string username)
        {
            using (var DataConnection = GetConnection())
            {
                // Every column is overwritten. Null names become SQL NULL, and an id that matches
                // no row updates nothing without raising an error.
                using (var command = GetCommand("UPDATE OnlineUser SET OrganizationID = @OrganizationId, Email = @Email, FirstName = @FirstName, LastName = @LastName, Username = @Username WHERE OnlineUserID = @OnlineUserId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                    command.Parameters.AddWithValue("@OrganizationId", organizationId);
                    command.Parameters.AddWithValue("@Email", email);
                    command.Parameters.AddWithValue("@FirstName", (object)firstName ?? DBNull.Value);
                    command.Parameters.AddWithValue("@LastName", (object)lastName ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Username", username);

                    DataConnection.Open();
                    command.ExecuteNonQuery();
                    DataConnection.Close();
                }
            }
        }

        /// <summary>
        /// Get the first Online User in the DB.
        /// </summary>
        /// <returns>An Online User Id.</returns>
        public static long GetFirstOnlineUser()
        {
            long onlineUserId;

            using (var DataConnection = GetConnection())
            {
                // The OFFSET … FETCH syntax is accepted by both SQL Server and PostgreSQL. The
                // lowest id is returned.
                using (var command = GetCommand("SELECT OnlineUserID FROM OnlineUser ORDER BY OnlineUserID OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", DataConnection))
                {
                    DataConnection.Open();
                    // On an empty table ExecuteScalar returns null and this unboxing cast throws.
                    // The cast also requires the column to come back as a 64-bit integer.
                    onlineUserId = (long)command.ExecuteScalar();
                    DataConnection.Close();
                }
            }

            return onlineUserId;
        }

        /// <summary>
        /// Get the first Online User for a specific Organization in the DB.
        /// </summary>
        /// <param name="organizationId">An Organization Id.</param>
        /// <returns>An Online User Id.</returns>
        public static long GetFirstOnlineUser(int organizationId)
        {
            long onlineUserId;

            using (var DataConnection = GetConnection())
            {
                // The lowest OnlineUserID within the organization is returned.
                using (var command = GetCommand("SELECT OnlineUserID FROM OnlineUser WHERE OrganizationID = @OrganizationId ORDER BY OnlineUserID OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", DataConnection))
                {
                    command.Parameters.AddWithValue("@OrganizationId", organizationId);

                    DataConnection.Open();
                    // If the organization has no users, ExecuteScalar returns null and the cast
                    // throws.
                    onlineUserId = (long)command.ExecuteScalar();
                    DataConnection.Close();
                }
            }

            return onlineUserId;
        }

        /// <summary>
        /// Gets the OrganizationId for an OnlineUser.
        /// </summary>
        /// <param name="onlineUserId">The OnlineUserId to lookup</param>
        /// <returns>The OrganizationId</returns>
        public static int GetOrganizationIdForOnlineUser(long onlineUserId)
        {
            using (var DataConnection = GetConnection())
            {
                // The data adapter opens and closes the connection itself during Fill, so no
                // explicit Open is needed here.
                using (var adapter = GetDataAdapter("SELECT OrganizationID FROM OnlineUser WHERE OnlineUserId = @OnlineUserId", DataConnection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);
                        // If no user has this id, Rows[0] throws. The column must come back as a
                        // 32-bit integer for the cast to succeed.
                        return (int)dataSet.Tables[0].Rows[0]["OrganizationID"];
                    }
                }
            }
        }

        #endregion
    }
}
