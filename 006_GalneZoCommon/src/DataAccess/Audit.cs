/*
 * Maps one row of the Audit table to read-only properties and provides static queries that insert,
 * delete, count and page audit rows. Instances read their columns from the inherited DataRow,
 * using the TableName and PrimaryKeyName overrides here. AddAudit picks its SQL by
 * DataStore.DataProvider and returns the new AuditID, which a caller can pass to the constructor.
 * The count and paging methods build the same optional filters, so a count and a page taken with
 * the same arguments describe the same set of rows.
 */
namespace GalneZo.Common.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;


    public class Audit : TableRowBase
    {
        public Audit(long id) : base(id)
        {
        }

        public long AuditId => Id;
        public int OrganizationId => (int)DataRow["OrganizationID"];
        public Int64 LocationId => (Int64)DataRow["LocationID"];
        public Int64 OnlineUserId => (Int64)DataRow["OnlineUserID"];
        public Int64 PatientId => (Int64)DataRow["PatientID"];
        /// <summary>
        /// Read through Convert.ToInt16 so the stored action id becomes the enum whatever integer
        /// type the provider returns; AddAudit writes it as a short.
        /// </summary>
        public AuditAction AuditAction => (AuditAction)Convert.ToInt16(DataRow["AuditActionID"]);

        /// <summary>
        /// Marks the stored value as UTC without shifting it, since AddAudit on MSSQL and VistaDB
        /// stamps rows with GETUTCDATE().
        /// </summary>
        public DateTime AuditDate => DateTime.SpecifyKind((DateTime)DataRow["AuditDate"], DateTimeKind.Utc);

        public string Timezone => (string)DataRow["Timezone"];

        /// <summary>
        /// Unlike the other columns, a NULL AdditionalInfo reads as an empty string instead of
        /// failing a cast; AddAudit stores null input as NULL.
        /// </summary>
        public string AdditionalInfo => GetColumnData("AdditionalInfo", string.Empty);

        protected override string TableName => "Audit";
        protected override string PrimaryKeyName => "AuditID";

        public static long AddAudit(int organizationId, long locationId, Int64 onlineUserId, Int64 patientId, AuditAction auditAction, string timezone, string additionalInfo)
        {
            using (DataStore.LockedConnection connection = GetConnection())
            {
                connection.Open();
                DbCommand cmd;
                // Every branch that does not throw replaces this -1, so it is never returned.
                long sequenceId = -1;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_Audit", connection);
                        sequenceId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO Audit (AuditID, OrganizationID, LocationID, OnlineUserID, PatientID, AuditActionID, AuditDate, Timezone, AdditionalInfo) " +
                                "VALUES (@AuditID, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @AuditActionId, GETUTCDATE(), @Timezone, @AdditionalInfo)", connection);
                        cmd.Parameters.AddWithValue("@AuditId", sequenceId);
                        break;
                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_Audit')", connection);
                        sequenceId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO Audit (AuditID, OrganizationID, LocationID, OnlineUserID, PatientID, AuditActionID, AuditDate, Timezone, AdditionalInfo) " +
                                "VALUES (@AuditID, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @AuditActionId, now(), @Timezone, @AdditionalInfo)", connection);
                        cmd.Parameters.AddWithValue("@AuditId", sequenceId);
                        break;
                    case DataProvider.VistaDB:
                        cmd = GetCommand("INSERT INTO Audit (OrganizationID, LocationID, OnlineUserID, PatientID, AuditActionID, AuditDate, Timezone, AdditionalInfo) " +
                                "VALUES (@OrganizationId, @LocationId, @OnlineUserId, @PatientId, @AuditActionId, GETUTCDATE(), @Timezone, @AdditionalInfo); SELECT @@IDENTITY;", connection);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Parameters shared by all three statements are added after the switch; the enum
                // goes in as a short to match the Int16 read in the AuditAction property.
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@LocationId", locationId);
                cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                cmd.Parameters.AddWithValue("@AuditActionId", (short)auditAction);
                cmd.Parameters.AddWithValue("@Timezone", timezone);
                // A null reference is replaced by DBNull.Value so the parameter is sent as SQL
                // NULL rather than left without a value.
                cmd.Parameters.AddWithValue("@AdditionalInfo", additionalInfo ?? (object)DBNull.Value);
                // Only the VistaDB batch returns a value, the identity from its trailing SELECT;
                // the other inserts already know their id.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                    cmd.ExecuteNonQuery();
                else
                    sequenceId = Convert.ToInt64(cmd.ExecuteScalar());
                cmd.Dispose();

                connection.Close();
                return sequenceId;
            }
        }

        /// <summary>
        /// Removes every audit row for one patient and returns how many rows the database reports
        /// as deleted, 0 if none matched.
        /// </summary>
        public static int DeleteAuditsForPatient(long patientId)
        {
            using (DataStore.LockedConnection connection = GetConnection())
            using (DbCommand command = GetCommand("DELETE FROM Audit WHERE PatientID = @PatientId", connection))
            {
                command.Parameters.AddWithValue("@PatientId", patientId);
                connection.Open();
                int rowsDeleted = command.ExecuteNonQuery();
                connection.Close();
                return rowsDeleted;
            }
        }

        public static int GetAuditsByPatientIdCount(long patientId, DateTime minimumDate, DateTime maximumDate, long? onlineUserId, long? locationId, AuditAction? auditAction)
        {
            string commandText = "SELECT COUNT(*) FROM Audit WHERE PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate";
            if (onlineUserId.HasValue)
                commandText += " AND OnlineUserID = @OnlineUserId";
            if (locationId.HasValue)
                commandText += " AND LocationID = @LocationId";
            if (auditAction.HasValue)
                commandText += " AND AuditActionID = @AuditActionId";
            using (DataStore.LockedConnection connection = GetConnection())
            using (DbCommand command = GetCommand(commandText, connection))
            {
                command.Parameters.AddWithValue("@PatientId", patientId);
                command.Parameters.AddWithValue("@MinimumDate", minimumDate);
                command.Parameters.AddWithValue("@MaximumDate", maximumDate);
                // Parameters are added under the same HasValue tests that built the SQL text, so
                // every placeholder in it has a value.
                if (onlineUserId.HasValue)
                    command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                if (locationId.HasValue)
                    command.Parameters.AddWithValue("@LocationId", locationId);
                if (auditAction.HasValue)
                    command.Parameters.AddWithValue("@AuditActionId", (short)auditAction);
                connection.Open();
                int count = Convert.ToInt32(command.ExecuteScalar());
                connection.Close();
                return count;
            }
        }


        /// <summary>
        /// Same as the filtered overload with all three filters null: patient and inclusive date
        /// range only.
        /// </summary>
        public static int GetAuditsByPatientIdCount(long patientId, DateTime minimumDate, DateTime maximumDate)
        {
            using (DataStore.LockedConnection connection = GetConnection())
            using (DbCommand command = GetCommand("SELECT COUNT(*) FROM Audit WHERE PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate", connection))
            {
                command.Parameters.AddWithValue("@PatientId", patientId);
                command.Parameters.AddWithValue("@MinimumDate", minimumDate);
                command.Parameters.AddWithValue("@MaximumDate", maximumDate);
                connection.Open();
                int count = Convert.ToInt32(command.ExecuteScalar());
                connection.Close();
                return count;
            }
        }
        /// <summary>
        /// Returns one page of AuditIDs for a patient, newest AuditDate first, with the same
        /// filters as the matching count overload. pageNumber starts at 1: page 3 with pageSize 20
        /// gives offset 40 and fetch 20, so rows 41 to 60 of the ordered set.
        /// </summary>
        public static IEnumerable<long> GetAuditsByPatientId(long patientId, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize, long? onlineUserId, long? locationId, AuditAction? auditAction)
        {
            string commandText = "SELECT AuditID FROM Audit WHERE PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate";
            if (onlineUserId.HasValue)
                commandText += " AND OnlineUserID = @OnlineUserId";
            if (locationId.HasValue)
                commandText += " AND LocationID = @LocationId";
            if (auditAction.HasValue)
                commandText += " AND AuditActionID = @AuditActionId";
            // The ORDER BY clause is appended last because OFFSET and FETCH must follow it.
            commandText += " ORDER BY AuditDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";
            using (DataStore.LockedConnection connection = GetConnection())
            using (DbDataAdapter dataAdapter = GetDataAdapter(commandText, connection))
            {
                dataAdapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);
                if (onlineUserId.HasValue)
                    dataAdapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                if (locationId.HasValue)
                    dataAdapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);
                if (auditAction.HasValue)
                    dataAdapter.SelectCommand.Parameters.AddWithValue("@AuditActionId", (short)auditAction);
                using (DataSet dataSet = new DataSet())
                {
                    dataAdapter.Fill(dataSet);
                    // Copies only the AuditID column of the first result table into an array sized
                    // to the row count; an empty page yields an empty array.
                    long[] list = new long[dataSet.Tables[0].Rows.Count];
                    for (int i = 0; i < list.Length; i++)
                        list[i] = (long)dataSet.Tables[0].Rows[i]["AuditID"];
                    return list;
                }
            }
        }
    }

}
