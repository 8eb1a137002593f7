/*
 * Stores and reads favourite procedure rows, each tied to an organization and a location and
 * optionally to a procedure code and a custom template. Instances read column values from a row
 * the base class loads by id. The static methods each open their own connection for one insert,
 * delete or lookup. AddFavoriteProcedure picks its key strategy from DataStore.DataProvider: MSSQL
 * and Postgresql draw the key from a sequence before inserting, and VistaDB lets the table
 * generate it. The lookup methods return arrays of ids, which callers can pass to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Overrides TableName and PrimaryKeyName to give TableRowBase the table and key column for
    /// this row type.
    /// </summary>
    public class FavoriteProcedure : TableRowBase
    {
        public FavoriteProcedure(long id) : base(id) { }

        public long FavoriteProcedureId => Id;
        /// <summary>
        /// These direct casts throw if the column holds NULL or a value of another type. The
        /// optional columns below go through GetColumnData with a default instead.
        /// </summary>
        public int OrganizationId => (int)DataRow["OrganizationID"];
        public long LocationId => (long)DataRow["LocationID"];
        public string Name => (string)DataRow["Name"];
        /// <summary>
        /// string.Empty is passed as the fallback for ProcedureCode, and null for CustomTemplateId.
        /// </summary>
        public string ProcedureCode => GetColumnData<string>("ProcedureCode", string.Empty);
        public long? CustomTemplateId => GetColumnData<long?>("CustomTemplateID", null);
        protected override string TableName => "FavoriteProcedure";
        protected override string PrimaryKeyName => "FavoriteProcedureID";

        /// <summary>
        /// Opens one connection and runs every statement for the chosen provider on it. Returns the
        /// key of the new row, whichever provider produced it.
        /// </summary>
        public static long AddFavoriteProcedure(int organizationId, long locationId, string name, string? procedureCode, long? customTemplateId)
        {
            using var conn = GetConnection();
            conn.Open();

            // The -1 is never returned, because every case either assigns an id or throws.
            long favoriteProcedureId = -1;
            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                    // The id is taken from the sequence first so the INSERT can supply an explicit
                    // key and the method can return it without reading it back.
                    using (var cmd = GetCommand("SELECT NEXT VALUE FOR seq_FavoriteProcedure", conn))
                    {
                        favoriteProcedureId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
#pragma warning disable CA1859
                    using (var cmd = GetCommand("INSERT INTO FavoriteProcedure (FavoriteProcedureID, OrganizationID, LocationID, Name, ProcedureCode, CustomTemplateID) VALUES (@FavoriteProcedureId, @OrganizationId, @LocationId, @Name, @ProcedureCode, @CustomTemplateId)", conn))
#pragma warning restore CA1859
                    {
                        cmd.Parameters.AddWithValue("@FavoriteProcedureId", favoriteProcedureId);
                        cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        cmd.Parameters.AddWithValue("@Name", name);
                        // The (object) cast gives both sides of ?? a common type, and a null code
                        // is sent as SQL NULL.
                        cmd.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId ?? (object)DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                    break;
                case DataProvider.Postgresql:
                    using (var cmd = GetCommand("SELECT nextval('seq_FavoriteProcedure')", conn))
                    {
                        favoriteProcedureId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
#pragma warning disable CA1859
                    using (var cmd = GetCommand("INSERT INTO FavoriteProcedure (FavoriteProcedureID, OrganizationID, LocationID, Name, ProcedureCode, CustomTemplateID) VALUES (@FavoriteProcedureId, @OrganizationId, @LocationId, @Name, @ProcedureCode, @CustomTemplateId)", conn))
#pragma warning restore CA1859
                    {
                        cmd.Parameters.AddWithValue("@FavoriteProcedureId", favoriteProcedureId);
                        cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId ?? (object)DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                    break;
                case DataProvider.VistaDB:
#pragma warning disable CA1859
                    // VistaDB has no sequence here. The identity column creates the key, and
                    // SELECT @@IDENTITY in the same batch on the same connection returns it
                    // through ExecuteScalar.
                    using (var cmd = GetCommand("INSERT INTO FavoriteProcedure (OrganizationID, LocationID, Name, ProcedureCode, CustomTemplateID) VALUES (@OrganizationId, @LocationId, @Name, @ProcedureCode, @CustomTemplateId); SELECT @@IDENTITY;", conn))
#pragma warning restore CA1859
                    {
                        cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                        cmd.Parameters.AddWithValue("@LocationId", locationId);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId ?? (object)DBNull.Value);
                        favoriteProcedureId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    break;
                default:
                    // An unknown provider throws before any statement runs, so no row is written.
                    throw new ArgumentOutOfRangeException();
            }

            conn.Close();
            return favoriteProcedureId;
        }

        /// <summary>
        /// An id that matches no row deletes nothing and raises no error.
        /// </summary>
        public static void DeleteFavoriteProcedure(long favoriteProcedureId)
        {
            using var conn = GetConnection();
            using var cmd = GetCommand("DELETE FROM FavoriteProcedure WHERE FavoriteProcedureID = @FavoriteProcedureId", conn);
            cmd.Parameters.AddWithValue("@FavoriteProcedureId", favoriteProcedureId);
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        public static IEnumerable<long> GetFavoriteProceduresByLocationId(long locationId)
        {
            using var conn = GetConnection();
            // No Open call is needed because Fill opens a closed connection itself and closes it
            // again afterwards.
            using var adapter = GetDataAdapter("SELECT FavoriteProcedureID FROM FavoriteProcedure WHERE LocationID = @LocationId", conn);
            adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);

            using var ds = new DataSet();
            adapter.Fill(ds);
            // The array is sized from the row count, so no matches give an empty array. The ids
            // are copied out before the connection and DataSet are disposed.
            var ids = new long[ds.Tables[0].Rows.Count];
            for (var i = 0; i < ids.Length; i++)
            {
                ids[i] = (long)ds.Tables[0].Rows[i]["FavoriteProcedureID"];
            }

            return ids;
        }
        /// <summary>
        /// Same pattern as the location lookup, filtered on OrganizationID.
        /// </summary>
        public static IEnumerable<long> GetFavoriteProceduresByOrganizationId(int organizationId)
        {
            using var conn = GetConnection();
            using var adapter = GetDataAdapter("SELECT FavoriteProcedureID FROM FavoriteProcedure WHERE OrganizationID = @OrganizationId", conn);
            adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

            using var ds = new DataSet();
            adapter.Fill(ds);
            var ids = new long[ds.Tables[0].Rows.Count];
            for (var i = 0; i < ids.Length; i++)
            {
                ids[i] = (long)ds.Tables[0].Rows[i]["FavoriteProcedureID"];
            }

            return ids;
        }

        /// <summary>
        /// Same pattern, filtered on CustomTemplateID. Rows whose template is NULL never match.
        /// </summary>
        public static IEnumerable<long> GetFavoriteProceduresByCustomTemplateId(long customTemplateId)
        {
            using var conn = GetConnection();
            using var adapter = GetDataAdapter("SELECT FavoriteProcedureID FROM FavoriteProcedure WHERE CustomTemplateID = @CustomTemplateId", conn);
            adapter.SelectCommand.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);

            using var ds = new DataSet();
            adapter.Fill(ds);
            var ids = new long[ds.Tables[0].Rows.Count];
            for (var i = 0; i < ids.Length; i++)
            {
                ids[i] = (long)ds.Tables[0].Rows[i]["FavoriteProcedureID"];
            }

            return ids;
        }

        public static int GetOrganizationIdForFavoriteProcedure(long favoriteProcedureId)
        {
            using var conn = GetConnection();
            using var adapter = GetDataAdapter("SELECT OrganizationID FROM FavoriteProcedure WHERE FavoriteProcedureID = @FavoriteProcedureId", conn);
            adapter.SelectCommand.Parameters.AddWithValue("@FavoriteProcedureId", favoriteProcedureId);

            using var ds = new DataSet();
            adapter.Fill(ds);
            // If no row has this id, Rows[0] throws IndexOutOfRangeException rather than returning
            // a default.
            return (int)ds.Tables[0].Rows[0]["OrganizationID"];
        }

        /// <summary>
        /// Reads the Code column and passes string.Empty to GetColumnData as the default.
        /// </summary>
        public string GetLegacyCodeValue() => GetColumnData<string>("Code", string.Empty);
    }
}
