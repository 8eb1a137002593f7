/*
 * Manages named templates owned by an organization and a location, and optionally tied to an
 * online user. Each template has an exam category, a procedure code and options, the template
 * text, and a hidden flag. An instance wraps one row keyed by CustomTemplateID and reads columns
 * from the DataRow given by TableRowBase; nullable columns go through GetColumnData with a
 * fallback value. The static methods each open their own connection. They cover insert, update,
 * hide and delete by id, lookup of the owning organization, and id lists filtered by location or
 * organization, either whole or paged. The paged list and its total count build the same WHERE
 * clause from the same optional filters. Only the insert branches on DataStore.DataProvider,
 * because key generation differs: SQL Server and PostgreSQL read a sequence first, while VistaDB
 * lets the table assign the key and selects it back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using VistaDB.Provider;

namespace GalneZo.Common.DataAccess
{
    public class CustomTemplate : TableRowBase
    {
        public CustomTemplate(long id) : base(id)
        {
        }

        public long CustomTemplateId => Id;

        public int OrganizationId => (int) DataRow["OrganizationID"];

        public long LocationId => (long) DataRow["LocationID"];

        /// <summary>
        /// The column may be null, so it goes through GetColumnData with null as the fallback
        /// instead of a direct cast.
        /// </summary>
        public long? OnlineUserId => GetColumnData<long?>("OnlineUserID", null);

        public ExamCategory ExamCategory => (ExamCategory) Convert.ToInt16(DataRow["ExamCategoryID"]);

        public string Name => (string) DataRow["Name"];

        /// <summary>
        /// Passes string.Empty as the fallback, as AddCustomTemplate and UpdateCustomTemplate may
        /// store DBNull when no procedure code is given.
        /// </summary>
        public string ProcedureCode => GetColumnData<string>("ProcedureCode", string.Empty);

        public string ProcedureOptions => (string) DataRow["ProcedureOptions"];

        public string Template => (string) DataRow["Template"];

        public bool IsHidden => (bool) DataRow["IsHidden"];

        protected override string TableName => "CustomTemplate";

        protected override string PrimaryKeyName => "CustomTemplateID";

        /// <summary>
        /// Inserts a template and returns its new id. The statement does not write IsHidden, so
        /// that column's value is left to the table definition. onlineUserId is a plain long here,
        /// so a new row always gets a user id even though the column is read as nullable.
        /// </summary>
        public static long AddCustomTemplate(int organizationId, long locationId, long onlineUserId,
            ExamCategory examCategory, string name, string procedureCode, string procedureOptions, string template)
        {
            using (var con = GetConnection())
            {
                con.Open();
                // Overwritten in every supported branch: from the sequence on SQL Server and
                // PostgreSQL, and from the scalar result on VistaDB.
                long newId = -1;

                DbCommand cmd;
                // SQL Server and PostgreSQL reserve the key from seq_CustomTemplate before
                // inserting it explicitly. VistaDB omits the key column and reads it back
                // afterwards.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_CustomTemplate", con);
                        newId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();
                        
                        cmd = GetCommand("INSERT INTO CustomTemplate (CustomTemplateID, OrganizationID, LocationID, OnlineUserID, ExamCategoryID, Name, ProcedureCode, ProcedureOptions, Template) VALUES (@CustomTemplateId, @OrganizationId, @LocationId, @OnlineUserId, @ExamCategoryId, @Name, @ProcedureCode, @ProcedureOptions, @Template)", con);
                        cmd.Parameters.AddWithValue("@CustomTemplateId", newId);
                        break;
                    
                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_CustomTemplate')", con);
                        newId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();
                        
                        cmd = GetCommand("INSERT INTO CustomTemplate (CustomTemplateID, OrganizationID, LocationID, OnlineUserID, ExamCategoryID, Name, ProcedureCode, ProcedureOptions, Template) VALUES (@CustomTemplateId, @OrganizationId, @LocationId, @OnlineUserId, @ExamCategoryId, @Name, @ProcedureCode, @ProcedureOptions, @Template)", con);
                        cmd.Parameters.AddWithValue("@CustomTemplateId", newId);
                        break;
                    
                    // The insert and SELECT @@IDENTITY run as one batch on the same connection, so
                    // the identity returned is the one produced by this insert.
                    case DataProvider.VistaDB:
                        cmd = GetCommand("INSERT INTO CustomTemplate (OrganizationID, LocationID, OnlineUserID, ExamCategoryID, Name, ProcedureCode, ProcedureOptions, Template) VALUES " +
                                         "(@OrganizationId, @LocationId, @OnlineUserId, @ExamCategoryId, @Name, @ProcedureCode, @ProcedureOptions, @Template); SELECT @@IDENTITY;", con);
                        break;
                    
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@LocationId", locationId);
                cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                // Stored as a short, matching the Convert.ToInt16 read in ExamCategory.
                cmd.Parameters.AddWithValue("@ExamCategoryId", (short) examCategory);
                cmd.Parameters.AddWithValue("@Name", name);
                // A null procedure code is sent as DBNull so the column is stored as NULL.
                cmd.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object) DBNull.Value);
                cmd.Parameters.AddWithValue("@ProcedureOptions", procedureOptions);
                cmd.Parameters.AddWithValue("@Template", template);

                // The branch must match the SQL chosen above. Only the VistaDB text returns a
                // value, so it needs ExecuteScalar to learn the new id.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    newId = Convert.ToInt64(cmd.ExecuteScalar());
                }

                cmd.Dispose();

                con.Close();

                return newId;
            }
        }

        /// <summary>
        /// Rewrites the category, name, procedure fields and template text of one row.
        /// OrganizationID, LocationID, OnlineUserID and IsHidden are left unchanged, and a missing
        /// id simply updates nothing.
        /// </summary>
        public static void UpdateCustomTemplate(long customTemplateId, ExamCategory examCategory, string name,
            string procedureCode, string procedureOptions, string template)
        {
            using (var con = GetConnection())
            using (var cmd =
                GetCommand(
                    "UPDATE CustomTemplate " +
                    "SET ExamCategoryID = @ExamCategoryId, Name = @Name, ProcedureCode = @ProcedureCode, ProcedureOptions = @ProcedureOptions, Template = @Template " +
                    "WHERE CustomTemplateID = @CustomTemplateId", con))
            {
                cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);
                cmd.Parameters.AddWithValue("@ExamCategoryId", (short) examCategory);
                cmd.Parameters.AddWithValue("@Name", name);
                cmd.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object) DBNull.Value);
                cmd.Parameters.AddWithValue("@ProcedureOptions", procedureOptions);
                cmd.Parameters.AddWithValue("@Template", template);

                con.Open();
                cmd.ExecuteNonQuery();
                con.Close();
            }
        }

        /// <summary>
        /// Returns only templates at the location whose IsHidden is false, in the order the
        /// database returns them.
        /// </summary>
        public static IEnumerable<long> GetCustomTemplatesByLocationId(long locationId)
        {
            using (var con = GetConnection())
            using (var adapter =
                GetDataAdapter(
                    "SELECT CustomTemplateID FROM CustomTemplate WHERE LocationID = @LocationId AND IsHidden = 'false'",
                    con))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);
                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    var customTemplateIds = new long[ds.Tables[0].Rows.Count];

                    for (var i = 0; i < customTemplateIds.Length; i++)
                    {
                        customTemplateIds[i] = (long) ds.Tables[0].Rows[i]["CustomTemplateID"];
                    }

                    return customTemplateIds;
                }
            }
        }

        /// <summary>
        /// Like GetCustomTemplatesByOrganizationId, but drops hidden templates and does no paging.
        /// </summary>
        public static IEnumerable<long> GetNonHiddenCustomTemplatesByOrgId(int organizationId)
        {
            using (var con = GetConnection())
            using (var adapter =
                GetDataAdapter(
                    "SELECT CustomTemplateID FROM CustomTemplate WHERE OrganizationId = @OrganizationId AND IsHidden = 'false'",
                    con))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    var customTemplateIds = new long[ds.Tables[0].Rows.Count];

                    for (var i = 0; i < customTemplateIds.Length; i++)
                    {
                        customTemplateIds[i] = (long) ds.Tables[0].Rows[i]["CustomTemplateID"];
                    }

                    return customTemplateIds;
                }
            }
        }

        /// <summary>
        /// Returns every template of the organization, hidden ones included, with no ordering or
        /// paging.
        /// </summary>
        public static IEnumerable<long> GetCustomTemplatesByOrganizationId(int organizationId)
        {
            using (var con = GetConnection())
            using (var adapter =
                GetDataAdapter(
                    "SELECT CustomTemplateID FROM CustomTemplate WHERE OrganizationID = @OrganizationId",
                    con))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    var customTemplateIds = new long[ds.Tables[0].Rows.Count];

                    for (var i = 0; i < customTemplateIds.Length; i++)
                    {
                        customTemplateIds[i] = (long) ds.Tables[0].Rows[i]["CustomTemplateID"];
                    }

                    return customTemplateIds;
                }
            }
        }

        /// <summary>
        /// Each optional filter narrows the query only when it has a value. For example, passing
        /// locationId 7 and leaving the rest null adds only the LocationID condition. The results
        /// are ids ordered by CustomTemplateID descending and sliced into 1-based pages.
        /// </summary>
        public static IEnumerable<long> GetCustomTemplatesByOrganizationId(int organizationId, long? locationId,
            long? onlineUserId, bool? isHidden, int pageNumber, int pageSize)
        {
            var query = "SELECT CustomTemplateID FROM CustomTemplate WHERE OrganizationID = @OrganizationId";

            // Clause text and parameter binding further down use the same HasValue checks, so
            // every placeholder in the query has exactly one bound parameter.
            if (locationId.HasValue)
            {
                query += " AND LocationID = @LocationId";
            }

            if (onlineUserId.HasValue)
            {
                query += " AND OnlineUserID = @OnlineUserId";
            }

            if (isHidden.HasValue)
            {
                query += " AND IsHidden = @IsHidden";
            }

            // OFFSET requires ORDER BY, and ordering on the key keeps page boundaries stable
            // between calls.
            query += " ORDER BY CustomTemplateID DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var con = GetConnection())
            using (var adapter = GetDataAdapter(query, con))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                // These bindings must mirror the clauses appended above, or the query references
                // an unbound name.
                if (locationId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);
                }

                if (onlineUserId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                }

                if (isHidden.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@IsHidden", isHidden);
                }

                // pageNumber 4 with pageSize 25 gives offset 75, which returns rows 76 to 100 of
                // the filtered set.
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    var customTemplateIds = new long[ds.Tables[0].Rows.Count];

                    for (var i = 0; i < customTemplateIds.Length; i++)
                    {
                        customTemplateIds[i] = (long) ds.Tables[0].Rows[i]["CustomTemplateID"];
                    }

                    return customTemplateIds;
                }
            }
        }

        /// <summary>
        /// Counts the rows matching the same filters as the paged overload but without OFFSET and
        /// FETCH. A caller can therefore size its pages: for example, a total of 45 with pageSize
        /// 20 spans 3 pages.
        /// </summary>
        public static int GetCustomTemplatesTotalByOrganizationId(int organizationId, long? locationId, long? onlineUserId,
            bool? isHidden)
        {
            int total;

            // The filter clauses below repeat those of the paged query and must be kept identical
            // so the count describes the same set.
            var query = "SELECT COUNT(*) FROM CustomTemplate WHERE OrganizationID = @OrganizationId";

            if (locationId.HasValue)
            {
                query += " AND LocationID = @LocationId";
            }

            if (onlineUserId.HasValue)
            {
                query += " AND OnlineUserID = @OnlineUserId";
            }

            if (isHidden.HasValue)
            {
                query += " AND IsHidden = @IsHidden";
            }

            using (var con = GetConnection())
            using (var cmd = GetCommand(query, con))
            {
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                if (locationId.HasValue)
                {
                    cmd.Parameters.AddWithValue("@LocationId", locationId);
                }

                if (onlineUserId.HasValue)
                {
                    cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                }

                if (isHidden.HasValue)
                {
                    cmd.Parameters.AddWithValue("@IsHidden", isHidden);
                }

                con.Open();
                total = Convert.ToInt32(cmd.ExecuteScalar());
                con.Close();
            }

            return total;
        }

        /// <summary>
        /// Flips only the hidden flag of one row. Hidden templates drop out of the location and
        /// non-hidden organization lists but remain in the unfiltered organization list.
        /// </summary>
        public static void SetIsHiddenForCustomTemplate(long customTemplateId, bool isHidden)
        {
            using (var con = GetConnection())
            using (var cmd =
                GetCommand("UPDATE CustomTemplate SET IsHidden = @IsHidden WHERE CustomTemplateID = @CustomTemplateId",
                    con))
            {
                cmd.Parameters.AddWithValue("@CustomTemplateID", customTemplateId);
                cmd.Parameters.AddWithValue("@IsHidden", isHidden);

                con.Open();
                cmd.ExecuteNonQuery();
                con.Close();
            }
        }

        /// <summary>
        /// Reads the owning organization of one template.
        /// </summary>
        public static int GetOrganizationIdForCustomTemplate(long customTemplateId)
        {
            using (var con = GetConnection())
            using (var adapter =
                GetDataAdapter(
                    "SELECT OrganizationID FROM CustomTemplate WHERE CustomTemplateID = @CustomTemplateId", con))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);
                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    // When no row has that id, Rows[0] throws instead of returning a default
                    // value.
                    return (int) ds.Tables[0].Rows[0]["OrganizationID"];
                }
            }
        }

        /// <summary>
        /// Removes one template by key. A missing id removes nothing and raises no error here.
        /// </summary>
        public static void DeleteCustomTemplate(long customTemplateId)
        {
            using (var con = GetConnection())
            using (var cmd =
                GetCommand("DELETE FROM CustomTemplate WHERE CustomTemplateID = @CustomTemplateId", con))
            {
                cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);

                con.Open();
                cmd.ExecuteNonQuery();
                con.Close();
            }
        }
    }
}
