/*
 * Maps one ConvertedExam row to read-only properties and provides static queries to page, test,
 * count, add and delete such rows. Instances read columns from the inherited DataRow for the
 * ConvertedExamID passed in. AddConvertedExam returns the new id from a database sequence, which a
 * caller can later check with DoesConvertedExamExist or pass to the constructor.
 */
namespace GalneZo.Common.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;


    public class ConvertedExam : TableRowBase
    {
        public ConvertedExam(long id) : base(id)
        {
        }

        public long ConvertedExamId => Id;
        public int OrganizationId => (int)DataRow["OrganizationID"];
        public Int64 PatientId => (Int64)DataRow["PatientID"];
        public Int64 ExamId => (Int64)DataRow["ExamID"];
        /// <summary>
        /// Converted through Int16 to match the short written by AddConvertedExam.
        /// </summary>
        public ExamCategory ExamCategory => (ExamCategory)Convert.ToInt16(DataRow["ExamCategoryID"]);
        /// <summary>
        /// Both date properties mark the stored value as UTC without converting it.
        /// </summary>
        public DateTime ExamDate => DateTime.SpecifyKind((DateTime)DataRow["ExamDate"], DateTimeKind.Utc);
        /// <summary>
        /// Direct string casts: a NULL ExternalID or ExternalSystemID makes these getters throw
        /// InvalidCastException.
        /// </summary>
        public string ExternalId => (string)DataRow["ExternalID"];
        public string ExternalSystemId => (string)DataRow["ExternalSystemID"];
        public DateTime ConversionDate => DateTime.SpecifyKind((DateTime)DataRow["ConversionDate"], DateTimeKind.Utc);

        protected override string TableName => "ConvertedExam";
        protected override string PrimaryKeyName => "ConvertedExamID";

        /// <summary>
        /// Returns one page of ids for an organization whose ConversionDate lies in the inclusive
        /// range, latest first. pageNumber starts at 1: page 2 with pageSize 50 skips 50 rows and
        /// fetches the next 50.
        /// </summary>
        public static IEnumerable<long> GetConvertedExamForOrganization(int organizationId, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize)
        {
            using (DataStore.LockedConnection connection = GetConnection())
            using (DbDataAdapter dataAdapter = GetDataAdapter("SELECT ConvertedExamId FROM ConvertedExam WHERE OrganizationID = @OrganizationId AND ConversionDate >= @MinimumDate AND ConversionDate <= @MaximumDate " +
                                                              "ORDER BY ConversionDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY", connection))
            {
                dataAdapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);
                using (DataSet dataSet = new DataSet())
                {
                    dataAdapter.Fill(dataSet);
                    long[] list = new long[dataSet.Tables[0].Rows.Count];
                    for (int i = 0; i < list.Length; i++)
                        list[i] = (Int64)dataSet.Tables[0].Rows[i]["ConvertedExamId"];
                    return list;
                }
            }
        }

        /// <summary>
        /// True when at least one row has the id; COUNT(1) returns 0 rather than no row when
        /// nothing matches.
        /// </summary>
        public static bool DoesConvertedExamExist(long convertedExamId)
        {
            using (DataStore.LockedConnection connection = GetConnection())
            using (DbCommand dbCommand = GetCommand("SELECT COUNT(1) FROM ConvertedExam WHERE ConvertedExamID = @ConvertedExamId", connection))
            {
                dbCommand.Parameters.AddWithValue("@ConvertedExamId", convertedExamId);
                connection.Open();
                int count = Convert.ToInt32(dbCommand.ExecuteScalar());
                connection.Close();
                return count != 0;
            }
        }


        /// <summary>
        /// Counts all converted exams for a patient with no date filter.
        /// </summary>
        public static int GetConvertedExamCountForPatient(long patientId)
        {
            using (DataStore.LockedConnection connection = GetConnection())
            using (DbCommand dbCommand = GetCommand("SELECT COUNT(*) FROM ConvertedExam WHERE PatientId = @PatientId", connection))
            {
                dbCommand.Parameters.AddWithValue("@PatientId", patientId);
                connection.Open();
                int count = Convert.ToInt32(dbCommand.ExecuteScalar());
                connection.Close();
                return count;
            }
        }

        /// <summary>
        /// Supports only MSSQL and Postgresql; any other provider, VistaDB included, throws
        /// ArgumentOutOfRangeException before anything is written. Each branch reads the next
        /// seq_ConvertedExam value on the open connection, inserts it as ConvertedExamID and
        /// returns it.
        /// </summary>
        public static long AddConvertedExam(int organizationId, long patientId, long examId, ExamCategory examCategory, DateTime examDate, string externalId, string externalSystemId, DateTime? conversionDate)
        {
            using (DataStore.LockedConnection connection = GetConnection())
            {
                connection.Open();
                DbCommand cmd;
                // Replaced by the sequence value in each supported branch; the default branch
                // throws, so -1 is never returned.
                long sequenceId = -1;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_ConvertedExam", connection);
                        sequenceId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        // With no conversionDate the server's clock fills ConversionDate
                        // (GETUTCDATE() here, now() on Postgresql) and no @ConversionDate
                        // parameter is added; otherwise the supplied value is used.
                        string date = conversionDate.HasValue ? "@ConversionDate" : "GETUTCDATE()";

                        cmd = GetCommand("INSERT INTO ConvertedExam (ConvertedExamID, OrganizationID, PatientID, ExamId, ExamCategoryId, ExamDate, ExternalID, ExternalSystemID, ConversionDate) " +
                                "VALUES (@ConvertedExamId, @OrganizationId, @PatientId, @ExamId, @ExamCategoryId, @ExamDate, @ExternalId, @ExternalSystemId, " + date + ")", connection);
                        cmd.Parameters.AddWithValue("@ConvertedExamId", sequenceId);
                        break;
                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_ConvertedExam')", connection);
                        sequenceId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        // The date variable declared in the MSSQL case is in scope for the whole
                        // switch, so this case assigns it again rather than redeclaring it.
                        date = conversionDate.HasValue ? "@ConversionDate" : "now()";
                        cmd = GetCommand("INSERT INTO ConvertedExam (ConvertedExamID, OrganizationID, PatientID, ExamId, ExamCategoryId, ExamDate, ExternalID, ExternalSystemID, ConversionDate) " +
                                "VALUES (@ConvertedExamId, @OrganizationId, @PatientId, @ExamId, @ExamCategoryId, @ExamDate, @ExternalId, @ExternalSystemId, " + date + ")", connection);
                        cmd.Parameters.AddWithValue("@ConvertedExamId", sequenceId);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                cmd.Parameters.AddWithValue("@ExamId", examId);
                cmd.Parameters.AddWithValue("@ExamCategoryId", (short)examCategory);
                cmd.Parameters.AddWithValue("@ExamDate", examDate);
                cmd.Parameters.AddWithValue("@externalId", externalId);
                cmd.Parameters.AddWithValue("@externalSystemId", externalSystemId);
                // Added only when a value is present, matching the placeholder chosen above.
                if (conversionDate is DateTime)
                    cmd.Parameters.AddWithValue("@ConversionDate", conversionDate);

                cmd.ExecuteNonQuery();
                cmd.Dispose();
                connection.Close();
                return sequenceId;
            }
        }

        /// <summary>
        /// Deletes every converted exam row for a patient and returns the number of rows removed.
        /// </summary>
        public static int DeleteConvertedExamForPatient(long patientId)
        {
            using (DataStore.LockedConnection connection = GetConnection())
            using (DbCommand command = GetCommand("DELETE FROM ConvertedExam WHERE PatientId = @PatientId", connection))
            {
                command.Parameters.AddWithValue("@PatientId", patientId);
                connection.Open();
                int rowsDeleted = command.ExecuteNonQuery();
                connection.Close();
                return rowsDeleted;
            }
        }
    }
}
