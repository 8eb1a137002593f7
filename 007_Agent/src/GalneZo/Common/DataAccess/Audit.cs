/*
 * Reads and writes rows of the Audit table. An Audit instance exposes one row's columns as typed
 * properties through the base class's DataRow, while the static methods each open their own
 * connection to insert an audit, delete a patient's audits, count matching audits or fetch one
 * page of matching IDs. The insert path branches on the configured DataProvider: on MSSQL and
 * PostgreSQL the new ID is drawn from a sequence before the insert, and on VistaDB it is read back
 * from the identity value after the insert. The count and page queries apply the same optional
 * filters, so a caller can pair a total with the pages it fetches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Wraps one Audit row, identified by the id handed to the base constructor; the properties
    /// below read that row's columns.
    /// </summary>
    public class Audit : TableRowBase
    {

        public Audit(long id)
            : base(id)
        {
        }

        public long AuditId { get { return Id; } }
        /// <summary>
        /// These are direct unboxing casts, so each column must hold exactly the cast type (int or
        /// long), and a DBNull value throws InvalidCastException.
        /// </summary>
        public int OrganizationId { get { return (int)DataRow["OrganizationID"]; } }
        public long LocationId { get { return (long)DataRow["LocationID"]; } }
        public long OnlineUserId { get { return (long)DataRow["OnlineUserID"]; } }
        public long PatientId { get { return (long)DataRow["PatientID"]; } }
        /// <summary>
        /// Convert.ToInt16 accepts any numeric column type before the enum cast; the result is not
        /// checked against the defined AuditAction members.
        /// </summary>
        public AuditAction AuditAction { get { return (AuditAction)Convert.ToInt16(DataRow["AuditActionID"]); } }
        /// <summary>
        /// SpecifyKind relabels the stored value as UTC without shifting it, which matches inserts
        /// that take the date from GETUTCDATE().
        /// </summary>
        public DateTime AuditDate { get { return DateTime.SpecifyKind((DateTime)DataRow["AuditDate"], DateTimeKind.Utc); } }
        public string Timezone { get { return (string)DataRow["Timezone"]; } }
        /// <summary>
        /// The only column read with a fallback: DBNull becomes an empty string, pairing with
        /// AddAudit writing a null additionalInfo as DBNull.
        /// </summary>
        public string AdditionalInfo { get { return this.GetColumnData("AdditionalInfo", string.Empty); } }

        protected override string TableName
        {
            get { return "Audit"; }
        }

        protected override string PrimaryKeyName
        {
            get { return "AuditID"; }
        }

        /// <summary>
        /// Inserts one audit and returns its new AuditID. AuditDate comes from the database clock,
        /// not from the caller, and additionalInfo may be null.
        /// </summary>
        public static long AddAudit(int organizationId, long locationId, long onlineUserId, long patientId, AuditAction auditAction, string timezone, string additionalInfo)
        {
            using (var connection = TableRowBase.GetConnection())
            {
                connection.Open();
                DbCommand command;
                long auditId = -1;

                // An unrecognised provider throws before any command runs; the using block still
                // disposes the opened connection.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // last inserted id must always be pulled explicitly
                        command = GetCommand("SELECT NEXT VALUE FOR seq_Audit", connection);
                        // Reserving the sequence value first means the ID is known without reading
                        // it back after the insert; a value reserved for an insert that then fails
                        // is not reused by the sequence.
                        auditId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();

                        command = GetCommand("INSERT INTO Audit (AuditID, OrganizationID, LocationID, OnlineUserID, PatientID, AuditActionID, AuditDate, Timezone, AdditionalInfo) VALUES (@AuditID, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @AuditActionId, GETUTCDATE(), @Timezone, @AdditionalInfo)", connection);
                        command.Parameters.AddWithValue("@AuditId", auditId);
                        break;

                    case DataProvider.Postgresql:
                        // last inserted id must always be pulled explicitly
                        command = GetCommand("SELECT nextval('seq_Audit')", connection);
                        auditId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();

                        // Same shape as the MSSQL insert, but the date comes from PostgreSQL's
                        // now() and the sequence from nextval.
                        command = GetCommand("INSERT INTO Audit (AuditID, OrganizationID, LocationID, OnlineUserID, PatientID, AuditActionID, AuditDate, Timezone, AdditionalInfo) VALUES (@AuditID, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @AuditActionId, now(), @Timezone, @AdditionalInfo)", connection);
                        command.Parameters.AddWithValue("@AuditId", auditId);
                        break;

                    case DataProvider.VistaDB:
                        // VistaDB fills AuditID itself; the trailing SELECT @@IDENTITY in the same
                        // batch returns that value, which ExecuteScalar reads below.
                        command = GetCommand("INSERT INTO Audit (OrganizationID, LocationID, OnlineUserID, PatientID, AuditActionID, AuditDate, Timezone, AdditionalInfo) VALUES (@OrganizationId, @LocationId, @OnlineUserId, @PatientId, @AuditActionId, GETUTCDATE(), @Timezone, @AdditionalInfo); SELECT @@IDENTITY;", connection);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
                // The shared parameters are added after the switch so every provider's command
                // gets them; each name has to match a placeholder in the chosen SQL text.
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                command.Parameters.AddWithValue("@PatientId", patientId);
                // Stored as a 16-bit integer, the same width the AuditAction property converts
                // back from.
                command.Parameters.AddWithValue("@AuditActionId", (Int16)auditAction);
                command.Parameters.AddWithValue("@Timezone", timezone);
                // The cast to object lets ?? mix a string with DBNull; DBNull.Value makes the
                // database store SQL NULL.
                command.Parameters.AddWithValue("@AdditionalInfo", (object)additionalInfo ?? DBNull.Value);

                // Run the query and return the inserted ID
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    // The ID is already known from the sequence here, so only the row count comes
                    // back and it is ignored.
                    command.ExecuteNonQuery();
                }
                else
                {
                    auditId = Convert.ToInt64(command.ExecuteScalar());
                }

                command.Dispose();
                connection.Close();

                return auditId;
            }
        }

        /// <summary>
        /// Removes every audit of the patient and returns how many rows went; 0 when the patient
        /// has none.
        /// </summary>
        public static int DeleteAuditsForPatient(long patientId)
        {
            using (var connection = TableRowBase.GetConnection())
            {
                using (var command = GetCommand("DELETE FROM Audit WHERE PatientID = @PatientId", connection))
                {
                    command.Parameters.AddWithValue("@PatientId", patientId);

                    // Run the query and return the affected rows
                    connection.Open();
                    var affectedRows = command.ExecuteNonQuery();
                    connection.Close();
                    return affectedRows;
                }
            }
        }

        /// <summary>
        /// Counts a patient's audits between minimumDate and maximumDate, both inclusive; each
        /// nullable filter left null is omitted from the WHERE clause rather than matched against
        /// NULL.
        /// </summary>
        public static int GetAuditsByPatientIdCount(long patientId, DateTime minimumDate, DateTime maximumDate, long? onlineUserId, long? locationId, AuditAction? auditAction)
        {
            // Generate query
            string query = @"SELECT COUNT(*) FROM Audit WHERE PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate";
            // Each condition appended here needs its parameter added under the same HasValue test
            // below, otherwise the query would name a parameter the command lacks.
            if (onlineUserId.HasValue)  
            {
                query += " AND OnlineUserID = @OnlineUserId";
            }
            if (locationId.HasValue)
            {
                query += " AND LocationID = @LocationId";
            }
            if (auditAction.HasValue)
            {
                query += " AND AuditActionID = @AuditActionId";
            }

            using (var connection = TableRowBase.GetConnection())
            {
                using (var command = GetCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@PatientId", patientId);
                    command.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    command.Parameters.AddWithValue("@MaximumDate", maximumDate);
                    if (onlineUserId.HasValue)
                    {
                        command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                    }
                    if (locationId.HasValue)
                    {
                        command.Parameters.AddWithValue("@LocationId", locationId);
                    }
                    if (auditAction.HasValue)
                    {
                        command.Parameters.AddWithValue("@AuditActionId", (short)auditAction.Value);
                    }

                    // Run the query and return the row count
                    connection.Open();
                    // Convert.ToInt32 accepts whichever integer type the provider returns for
                    // COUNT(*).
                    var rowCount = Convert.ToInt32(command.ExecuteScalar());
                    connection.Close();

                    return rowCount;
                }
            }
        }

        /// <summary>
        /// Same result as the filtered overload with all three filters passed as null.
        /// </summary>
        public static int GetAuditsByPatientIdCount(long patientId, DateTime minimumDate, DateTime maximumDate)
        {
            using (var connection = TableRowBase.GetConnection())
            {
                using (var command = GetCommand(@"SELECT COUNT(*) FROM Audit WHERE PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate", connection))
                {
                    command.Parameters.AddWithValue("@PatientId", patientId);
                    command.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    command.Parameters.AddWithValue("@MaximumDate", maximumDate);

                    // Run the query and return the row count
                    connection.Open();
                    var rowCount = Convert.ToInt32(command.ExecuteScalar());
                    connection.Close();

                    return rowCount;
                }
            }
        }

        /// <summary>
        /// Returns one page of audit IDs, newest first, using the same filters as the filtered
        /// count; pageNumber starts at 1.
        /// </summary>
        public static IEnumerable<long/*auditId*/> GetAuditsByPatientId(long patientId, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize, long? onlineUserId, long? locationId, AuditAction? auditAction)
        {
            // Generate query
            var query = @"SELECT AuditID FROM Audit WHERE PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate";

            if (onlineUserId.HasValue)
            {
                query += " AND OnlineUserID = @OnlineUserId";
            }
            if (locationId.HasValue)
            {
                query += " AND LocationID = @LocationId";
            }
            if (auditAction.HasValue)
            {
                query += " AND AuditActionID = @AuditActionId";
            }

            // OFFSET/FETCH needs the ORDER BY, and ordering by AuditDate descending fixes which
            // rows land on which page.
            query += " ORDER BY AuditDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var connection = TableRowBase.GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                    adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                    // Example: pageNumber 3 with pageSize 20 skips 40 rows and returns rows 41 to
                    // 60.
                    adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                    adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);
                    if (onlineUserId.HasValue)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                    }
                    if (locationId.HasValue)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);
                    }
                    if (auditAction.HasValue)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@AuditActionId", (short)auditAction.Value);
                    }

                    using (DataSet dataSet = new DataSet())
                    {
                        // Fill opens the closed connection itself and closes it again when done.
                        adapter.Fill(dataSet);
                        // The IDs are copied into an array so the result outlives the DataSet and
                        // connection disposed on return; an empty page yields an empty array.
                        var returnValues = new long[dataSet.Tables[0].Rows.Count];
                        for (int i = 0; i < returnValues.Length; i++)
                        {
                            // A direct unboxing cast, so AuditID must come back as a 64-bit
                            // integer.
                            returnValues[i] = (long)dataSet.Tables[0].Rows[i]["AuditID"];
                        }
                        return returnValues;
                    }
                }
            }
        }
    }
}
