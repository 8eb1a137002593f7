/*
 * Wraps one VolumeWorkup row and provides static create, query, update and delete operations. Each
 * operation opens its own connection. Instance properties read columns from the base class's
 * DataRow with direct casts, so a DBNull or differently typed column throws InvalidCastException.
 * Behaviour depends on DataStore.DataProvider: MSSQL and PostgreSQL draw new ids from a sequence,
 * VistaDB uses an identity column, and bulk delete builds a different statement per provider.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class VolumeWorkup : TableRowBase
    {
        public VolumeWorkup(long id) : base(id) { }

        public long VolumeWorkupId => Id;
        public int OrganizationId => (int)DataRow["OrganizationID"];
        public long LocationId => (long)DataRow["LocationID"];
        public long ExamImageId => (long)DataRow["ExamImageID"];
        public string Name => (string)DataRow["Name"];
        public string Workup => (string)DataRow["Workup"];

        /// <summary>
        /// Supplies the table and key column names to the base class.
        /// </summary>
        protected override string TableName => "VolumeWorkup";
        protected override string PrimaryKeyName => "VolumeWorkupID";

        public static long AddVolumeWorkup(int organizationId, long locationId, long examImageId, string name, string workup)
        {

            using var connection = GetConnection();
            connection.Open();

            DbCommand cmnd;

            // Every provider branch either assigns this later or throws, so -1 never reaches the
            // caller on success.
            long newVolumeWorkupId = -1;

            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                    // Reserves the id from seq_VolumeWorkup in one round trip, then inserts with
                    // it in another, without a transaction. A failed insert leaves a gap in the
                    // sequence.
                    cmnd = GetCommand("SELECT NEXT VALUE FOR seq_VolumeWorkup", connection);
                    newVolumeWorkupId = Convert.ToInt64(cmnd.ExecuteScalar());
                    cmnd.Dispose();

                    cmnd = GetCommand("INSERT INTO VolumeWorkup (VolumeWorkupID, OrganizationID, LocationID, ExamImageID, Name, Workup) VALUES (@VolumeWorkupId, @OrganizationId, @LocationId, @ExamImageId, @Name, @Workup)", connection);
                    cmnd.Parameters.AddWithValue("@VolumeWorkupId", newVolumeWorkupId);
                    break;
                case DataProvider.Postgresql:
                    cmnd = GetCommand("SELECT nextval('seq_VolumeWorkup')", connection);
                    newVolumeWorkupId = Convert.ToInt64(cmnd.ExecuteScalar());
                    cmnd.Dispose();

                    cmnd = GetCommand("INSERT INTO VolumeWorkup (VolumeWorkupID, OrganizationID, LocationID, ExamImageID, Name, Workup) VALUES (@VolumeWorkupId, @OrganizationId, @LocationId, @ExamImageId, @Name, @Workup)", connection);
                    cmnd.Parameters.AddWithValue("@VolumeWorkupId", newVolumeWorkupId);
                    break;
                case DataProvider.VistaDB:
                    // VistaDB generates the id itself and returns it from SELECT @@IDENTITY in the
                    // same batch.
                    cmnd = GetCommand("INSERT INTO VolumeWorkup (OrganizationID, LocationID, ExamImageID, Name, Workup) VALUES (@OrganizationId, @LocationId, @ExamImageId, @Name, @Workup); SELECT @@IDENTITY;", connection);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Shared parameters are added to whichever command the switch chose. Only the sequence
            // providers also bind @VolumeWorkupId.
            cmnd.Parameters.AddWithValue("@OrganizationId", organizationId);
            cmnd.Parameters.AddWithValue("@LocationId", locationId);
            cmnd.Parameters.AddWithValue("@ExamImageId", examImageId);
            cmnd.Parameters.AddWithValue("@Name", name);
            // A null workup is stored as SQL NULL; the name is passed as given.
            cmnd.Parameters.AddWithValue("@Workup", workup ?? (object)DBNull.Value);

            // The VistaDB batch returns the generated id as a scalar; the other providers already
            // hold it.
            if (DataStore.DataProvider != DataProvider.VistaDB)
                cmnd.ExecuteNonQuery();
            else
                newVolumeWorkupId = Convert.ToInt64(cmnd.ExecuteScalar());

            cmnd.Dispose();
            connection.Close();

            return newVolumeWorkupId;
        }
        public static IEnumerable<long> GetVolumeWorkupsByExamImageId(long examImageId)
        {
            using var connection = GetConnection();
            using var adapter = GetDataAdapter("SELECT VolumeWorkupID from VolumeWorkup WHERE ExamImageID = @ExamImageId", connection);
            adapter.SelectCommand.Parameters.AddWithValue("@ExamImageId", examImageId);
            using var ds = new DataSet();
            adapter.Fill(ds);
            // An exam image with no workups yields an empty array, not null.
            var volumeWorkupIds = new long[ds.Tables[0].Rows.Count];

            for (var i = 0; i < volumeWorkupIds.Length; i++)
                volumeWorkupIds[i] = (long)ds.Tables[0].Rows[i]["VolumeWorkupID"];

            return volumeWorkupIds;
        }
        public static int GetOrganizationIdForVolumeWorkups(long volumeWorkupId)
        {
            using var connection = GetConnection();
            using var adapter = GetDataAdapter("SELECT OrganizationID FROM VolumeWorkup WHERE VolumeWorkupID = @VolumeWorkupID", connection);
            adapter.SelectCommand.Parameters.AddWithValue("@VolumeWorkupID", volumeWorkupId);
            using var ds = new DataSet();
            adapter.Fill(ds);
            // Throws IndexOutOfRangeException when no row has this id.
            return (int)ds.Tables[0].Rows[0]["OrganizationID"];
        }
        public static void SetVolumeWorkup(long volumeWorkupId, string name, string workup)
        {
            using var connection = GetConnection();
            // An unknown id updates zero rows and raises no error.
            using var cmnd = GetCommand("UPDATE VolumeWorkup SET Name = @Name, Workup = @Workup WHERE VolumeWorkupID = @VolumeWorkupId", connection);
            cmnd.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
            cmnd.Parameters.AddWithValue("@Name", name);
            cmnd.Parameters.AddWithValue("@Workup", workup ?? (object)DBNull.Value);
            connection.Open();
            cmnd.ExecuteNonQuery();
            connection.Close();

        }

        public static void DeleteVolumeWorkup(long volumeWorkupId)
        {
            using var connection = GetConnection();
            using var cmnd = GetCommand("DELETE FROM VolumeWorkup WHERE VolumeWorkupID = @VolumeWorkupId", connection);
            cmnd.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
            connection.Open();
            cmnd.ExecuteNonQuery();
            connection.Close();
        }

        public static int DeleteVolumeWorkupsByExamImageIds(List<long> examImageIds)
        {
            var rows = 0;
            // An empty list returns 0 without opening a connection.
            if (examImageIds.Count > 0)
            {
                using (var connection = GetConnection())
                {
                    connection.Open();

                    switch (DataStore.DataProvider)
                    {
                        case DataProvider.MSSQL:
                        case DataProvider.VistaDB:
                            //Both MSSQL and VistaDB support the "IN" operation over large sets. PostgreSQL does not.
                            var examImageIdStr = string.Join(",", examImageIds);
                            if (!string.IsNullOrEmpty(examImageIdStr))
                            {
                                using var cmnd = GetCommand($"DELETE FROM VolumeWorkup WHERE ExamImageID IN ({examImageIdStr})", connection);
                                rows = cmnd.ExecuteNonQuery();
                            }
                            break;
                        case DataProvider.Postgresql:
                            using (var cmnd = GetCommand("DELETE FROM VolumeWorkup WHERE ExamImageID = ANY(@examImageIds)", connection))
                            {
                                // PostgreSQL receives the whole list as one array parameter
                                // matched with ANY.
                                cmnd.Parameters.AddWithValue("@examImageIds", examImageIds);
                                rows = cmnd.ExecuteNonQuery();
                            }
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    connection.Close();
                }
                
            }
            // The number of rows deleted, as reported by the provider.
            return rows;
        }
    }
}
