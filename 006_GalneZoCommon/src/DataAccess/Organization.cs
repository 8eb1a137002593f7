using System;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    ///   An Organization that Employees work for.
    /// </summary>
    public class Organization : TableRowBase
    {
        #region ClassConstructor

        /// <summary>
        /// The id is taken as a long for TableRowBase but is exposed as int through OrganizationId.
        /// </summary>
        public Organization(long id) : base(id)
        { }

        #endregion

        #region ClassProperties

        /// <summary>
        ///   Gets the Organization's Id, Unique.
        /// </summary>
        public int OrganizationId => (int)Id;

        /// <summary>
        ///   Gets the Organization's Alias, Unique.
        /// </summary>
        public string Alias => (string)DataRow["Alias"];

        /// <summary>
        ///   Gets the Organization's Name, Unique.
        /// </summary>
        public string Name => (string)DataRow["Name"];

        /// <summary>
        ///   Gets the table name in DB.
        /// </summary>
        protected override string TableName => "Organization";

        /// <summary>
        ///   Gets the table name's primary / unique key.
        /// </summary>
        protected override string PrimaryKeyName => "OrganizationID";

        #endregion

        #region ClassMethods

        /// <summary>
        /// Does the Organization Exist.
        /// </summary>
        /// <param name="organizationId">The Id of the Organization.</param>
        /// <returns>Does the Organization Exist.</returns>
        public static bool DoesOrganizationExist(int organizationId)
        {
            // -1 is treated as "no organization" and is answered without querying the database.
            if (organizationId == -1)
            {
                return false;
            }

            using (var DataConnection = GetConnection())
            {
                // COUNT(1) always returns one row, so the scalar is never null.
                using (var command = GetCommand("SELECT COUNT(1) FROM Organization WHERE OrganizationID = @OrganizationId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OrganizationId", organizationId);

                    DataConnection.Open();
                    var returnValue = Convert.ToInt32(command.ExecuteScalar());
                    DataConnection.Close();

                    return returnValue != 0;
                }
            }
        }

        /// <summary>
        /// Add a Organization to the DB with a specific Organization Id.
        /// </summary>
        /// <param name="organizationId">The Organization Id to use.</param>
        /// <param name="alias">The alias.</param>
        /// <param name="name">The name.</param>
        public static void AddOrganization(int organizationId, string alias, string name)
        {
            // The caller supplies the id, which bypasses seq_Organization; a later generated id
            // may collide with it.
            using (var DataConnection = GetConnection())
            {
                using (var command = GetCommand("INSERT INTO Organization (OrganizationID, Alias, Name) VALUES (@OrganizationId, @Alias, @Name)", DataConnection))
                {
                    command.Parameters.AddWithValue("@OrganizationId", organizationId);
                    command.Parameters.AddWithValue("@Alias", alias);
                    command.Parameters.AddWithValue("@Name", name);

                    DataConnection.Open();
                    command.ExecuteNonQuery();
                    DataConnection.Close();
                }
            }
        }

        /// <summary>
        /// Add a Organization to the DB with a newly generated Organization Id.
        /// </summary>
        /// <param name="alias">The alias.</param>
        /// <param name="name">The name.</param>
        /// <returns>The newly inserted Organization id.</returns>
        public static int AddOrganization(string alias, string name)
        {
            // The sequence query and the insert run on this single open connection.
            using (var DataConnection = GetConnection())
            {
                DataConnection.Open();

                DbCommand command;

                int organizationId;

                // Only MSSQL and PostgreSQL can generate Organization ids here; any other provider
                // throws ArgumentOutOfRangeException.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        command = GetCommand("SELECT NEXT VALUE FOR seq_Organization", DataConnection);
                        // The sequence value is narrowed to int. A value outside the int range
                        // throws OverflowException before anything is inserted.
                        organizationId = Convert.ToInt32(command.ExecuteScalar());
                        command.Dispose();

                        command = GetCommand("INSERT INTO Organization (OrganizationID, Alias, Name) VALUES (@OrganizationId, @Alias, @Name)", DataConnection);
                        command.Parameters.AddWithValue("@OrganizationId", organizationId);
                        break;

                    case DataProvider.Postgresql:
                        command = GetCommand("SELECT nextval('seq_Organization')", DataConnection);
                        // nextval advances the sequence even when the insert below fails, which
                        // leaves a gap in the ids.
                        organizationId = Convert.ToInt32(command.ExecuteScalar());
                        command.Dispose();

                        command = GetCommand("INSERT INTO Organization (OrganizationID, Alias, Name) VALUES (@OrganizationId, @Alias, @Name)", DataConnection);
                        command.Parameters.AddWithValue("@OrganizationId", organizationId);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Alias and Name are added after the switch; each branch must leave an INSERT
                // command in command.
                command.Parameters.AddWithValue("@Alias", alias);
                command.Parameters.AddWithValue("@Name", name);
                command.ExecuteNonQuery();
                command.Dispose();

                DataConnection.Close();

                return organizationId;
            }
        }

        /// <summary>
        /// Update an existing organization.
        /// </summary>
        /// <param name="organizationId">The organization id.</param>
        /// <param name="alias">The alias.</param>
        /// <param name="name">The name.</param>
        public static void UpdateOrganization(int organizationId, string alias, string name)
        {
            using (var DataConnection = GetConnection())
            {
                // Both columns are overwritten. An id that matches no row updates nothing and
                // raises no error.
                using (var command = GetCommand("UPDATE Organization SET Alias = @Alias, Name = @Name WHERE OrganizationID = @OrganizationId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OrganizationId", organizationId);
                    command.Parameters.AddWithValue("@Alias", alias);
                    command.Parameters.AddWithValue("@Name", name);

                    DataConnection.Open();
                    command.ExecuteNonQuery();
                    DataConnection.Close();
                }
            }
        }

        /// <summary>
        /// Deletes an organization.
        /// </summary>
        /// <param name="organizationId">The id of the organization being deleted.</param>
        public static void DeleteOrganization(int organizationId)
        {
            using (var DataConnection = GetConnection())
            {
                // Only the Organization row is removed by this statement; settings and users
                // referencing the id are not touched here.
                using (var command = GetCommand("DELETE FROM Organization WHERE OrganizationID = @OrganizationId", DataConnection))
                {
                    command.Parameters.AddWithValue("@OrganizationId", organizationId);

                    DataConnection.Open();
                    command.ExecuteNonQuery();
                    DataConnection.Close();
                }
            }
        }

        /// <summary>Gets the first organization.</summary>
        /// <returns>A Organization Id.</returns>
        public static int GetFirstOrganization()
        {
            int organizationId;

            using (var DataConnection = GetConnection())
            {
                // The lowest OrganizationID is returned, using OFFSET … FETCH syntax that both SQL
                // Server and PostgreSQL accept.
                using (var command = GetCommand("SELECT OrganizationID FROM Organization ORDER BY OrganizationID OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", DataConnection))
                {
                    DataConnection.Open();
                    // With no organizations, ExecuteScalar returns null and the unboxing cast
                    // throws. The column must come back as a 32-bit integer.
                    organizationId = (int)command.ExecuteScalar();
                    DataConnection.Close();
                }
            }

            return organizationId;
        }

        #endregion
    }
}
