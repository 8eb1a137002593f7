/*
 * Stores and reads records that tie a patient of an organization to the ExternalID and
 * ExternalSystemID strings, together with the time of the conversion. An instance wraps one row
 * keyed by ConvertedPatientID, and its properties cast columns from the DataRow supplied by
 * TableRowBase. The static methods each open a connection for a single job: an existence check by
 * id, a delete by patient, a date-bounded page of ids per organization, and an insert that takes
 * its key from a provider-specific sequence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class ConvertedPatient : TableRowBase
    {
        public ConvertedPatient(long id) : base(id)
        {
        }

        public long ConvertedPatientId => Id;

        public int OrganizationId => (int) DataRow["OrganizationID"];

        public long PatientId => (long) DataRow["PatientID"];

        public string ExternalId => (string) DataRow["ExternalID"];

        public string ExternalSystemId => (string) DataRow["ExternalSystemID"];

        /// <summary>
        /// Marks the stored time as UTC without converting it.
        /// </summary>
        public DateTime ConversionDate =>
            DateTime.SpecifyKind((DateTime) DataRow["ConversionDate"], DateTimeKind.Utc);

        protected override string TableName => "ConvertedPatient";

        protected override string PrimaryKeyName => "ConvertedPatientID";

        /// <summary>
        /// Yields true when the count of rows with this key is nonzero. Because the key is the
        /// primary key, the count can only be 0 or 1.
        /// </summary>
        public static bool DoesConvertedPatientExist(long convertedPatientId)
        {
            using (var con = GetConnection())
            using (var cmd =
                GetCommand("SELECT COUNT(1) FROM ConvertedPatient WHERE ConvertedPatientID = @ConvertedPatientId",
                    con))
            {
                cmd.Parameters.AddWithValue("@ConvertedPatientId", convertedPatientId);
                con.Open();
                var result = Convert.ToInt32(cmd.ExecuteScalar());
                con.Close();
                return result != 0;
            }
        }

        /// <summary>
        /// The filter is on PatientId, not on the row key, so every ConvertedPatient row of that
        /// patient is removed. The affected-row count is discarded.
        /// </summary>
        public static void DeleteConvertedPatient(long patientId)
        {
            using (var con = GetConnection())
            using (var cmd = GetCommand("DELETE FROM ConvertedPatient WHERE PatientId = @PatientId", con))
            {
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                con.Open();
                cmd.ExecuteNonQuery();
                con.Close();
            }
        }

        /// <summary>
        /// Selects ids inside the inclusive ConversionDate range for the organization, newest
        /// first.
        /// </summary>
        public static IEnumerable<long> GetConvertedPatientForOrganization(int organizationId, DateTime minimumDate,
            DateTime maximumDate, int pageNumber, int pageSize)
        {
            using (var con = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ConvertedPatientId FROM ConvertedPatient WHERE OrganizationID = @OrganizationId AND ConversionDate >= @MinimumDate AND ConversionDate <= @MaximumDate ORDER BY ConversionDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY", con))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                // 1-based paging: pageNumber 2 with pageSize 50 skips 50 rows and fetches up to
                // the next 50.
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);
                
                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    // Sized to the rows actually returned, so the array is empty when the range or
                    // page holds nothing.
                    var convertedPatientIds = new long[ds.Tables[0].Rows.Count];

                    for (var i = 0; i < convertedPatientIds.Length; i++)
                    {
                        convertedPatientIds[i] = (long) ds.Tables[0].Rows[i]["ConvertedPatientID"];
                    }

                    return convertedPatientIds;
                }
            }
        }

        /// <summary>
        /// Reserves a key from seq_ConvertedPatient, inserts the row with that key, and returns it.
        /// The sequence read and the insert run one after the other on the same open connection.
        /// </summary>
        public static long AddConvertedPatient(int organizationId, long patientId, string externalId,
            string externalSystemId, DateTime? conversionDate)
        {
            using (var con = GetConnection())
            {
                con.Open();

                DbCommand cmd;

                var newConvertedPatientId = -1L;

                // The two supported providers differ only in sequence syntax and in which server
                // function supplies the default conversion time.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_ConvertedPatient", con);
                        newConvertedPatientId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();
                        
                        // A null conversionDate swaps the placeholder for GETUTCDATE(), so SQL
                        // Server stamps the row with its own UTC time.
                        var mssqlConversionDate = conversionDate.HasValue ? "@ConversionDate" : "GETUTCDATE()";
                        cmd = GetCommand("INSERT INTO ConvertedPatient (ConvertedPatientID, OrganizationID, PatientID, ExternalID, ExternalSystemID, ConversionDate) VALUES (@ConvertedPatientId, @OrganizationId, @PatientId, @ExternalId, @ExternalSystemId, " + mssqlConversionDate + ")", con);
                        cmd.Parameters.AddWithValue("@ConvertedPatientId", newConvertedPatientId);
                        break;
                    
                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_ConvertedPatient')", con);
                        newConvertedPatientId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();
                        
                        // On PostgreSQL the fallback is now().
                        var pgConversionDate = conversionDate.HasValue ? "@ConversionDate" : "now()";
                        cmd = GetCommand("INSERT INTO ConvertedPatient (ConvertedPatientID, OrganizationID, PatientID, ExternalID, ExternalSystemID, ConversionDate) VALUES (" +
                                         "@ConvertedPatientId, @OrganizationId, @PatientId, @ExternalId, @ExternalSystemId, " + pgConversionDate + ")", con);
                        cmd.Parameters.AddWithValue("@ConvertedPatientId", newConvertedPatientId);
                        break;
                    
                    default:
                        // Unsupported providers throw here, before anything is written.
                        throw new ArgumentOutOfRangeException();
                }

                // These placeholders appear in both INSERT texts, so they are filled once after
                // the switch.
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                cmd.Parameters.AddWithValue("@externalId", externalId);
                cmd.Parameters.AddWithValue("@externalSystemId", externalSystemId);

                // The parameter is only bound when the SQL text contains @ConversionDate, matching
                // the choice made in the switch.
                if (conversionDate.HasValue)
                {
                    cmd.Parameters.AddWithValue("@ConversionDate", conversionDate);
                }

                cmd.ExecuteNonQuery();
                cmd.Dispose();

                con.Close();

                return newConvertedPatientId;
            }
        }
    }
}
