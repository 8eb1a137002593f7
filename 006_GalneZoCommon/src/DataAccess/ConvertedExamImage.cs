/*
 * Stores and reads records that tie one exam image of a patient to the ExternalID and
 * ExternalSystemID strings, together with the time of that conversion. An instance stands for one
 * row keyed by ConvertedExamImageID, and its properties cast columns out of the DataRow that
 * TableRowBase exposes. The TableName and PrimaryKeyName overrides name the table and key column
 * for the base class. Each static method opens its own connection and runs parameterized SQL: a
 * count and a delete by patient, an existence check by id, a date-bounded page of ids per
 * organization, and an insert whose key comes from a database sequence picked by
 * DataStore.DataProvider.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class ConvertedExamImage : TableRowBase
    {
        public ConvertedExamImage(long id) : base(id)
        {
        }

        public long ConvertedExamImageId => Id;

        public int OrganizationId => (int) DataRow["OrganizationID"];

        public long PatientId => (long) DataRow["PatientID"];

        public long ExamId => (long) DataRow["ExamID"];

        public long ExamImageId => (long) DataRow["ExamImageID"];

        /// <summary>
        /// The column is numeric. Convert.ToInt16 accepts whichever numeric type the provider hands
        /// back before the enum cast, which mirrors the (short) value written by
        /// AddConvertedExamImage.
        /// </summary>
        public ImageCategory ImageCategory => (ImageCategory) Convert.ToInt16(DataRow["ImageCategoryID"]);

        /// <summary>
        /// SpecifyKind only labels the stored value as UTC. It does not shift the clock time, so a
        /// value stored as local time would be mislabelled rather than converted.
        /// </summary>
        public DateTime AcquisitionDate =>
            DateTime.SpecifyKind((DateTime) DataRow["AcquisitionDate"], DateTimeKind.Utc);

        public string ExternalId => (string) DataRow["ExternalID"];

        public string ExternalSystemId => (string) DataRow["ExternalSystemID"];

        public DateTime ConversionDate =>
            DateTime.SpecifyKind((DateTime) DataRow["ConversionDate"], DateTimeKind.Utc);

        protected override string TableName => "ConvertedExamImage";

        protected override string PrimaryKeyName => "ConvertedExamImageID";

        public static int GetConvertedExamImageCountForPatient(long patientId)
        {
            using (var con = GetConnection())
            using (var cmd = GetCommand("SELECT COUNT(*) FROM ConvertedExamImage WHERE PatientId = @PatientId", con))
            {
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                con.Open();
                // Convert.ToInt32 handles COUNT(*) whether the provider returns it as an int or as
                // a bigint.
                var numConvertedExamImages = Convert.ToInt32(cmd.ExecuteScalar());
                con.Close();

                return numConvertedExamImages;
            }
        }

        /// <summary>
        /// Returns the ids of images in the organization whose ConversionDate lies between the two
        /// dates, with both ends included. They come newest first, one page at a time, and the
        /// array is empty when nothing matches or the page lies past the end.
        /// </summary>
        public static IEnumerable<long> GetConvertedExamImagesForOrganization(int organizationId, DateTime minimumDate,
            DateTime maximumDate, int pageNumber, int pageSize)
        {
            using (var con = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ConvertedExamImageId FROM ConvertedExamImage WHERE OrganizationID = @OrganizationId AND ConversionDate >= @MinimumDate AND ConversionDate <= @MaximumDate ORDER BY ConversionDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY", con))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                // Pages are 1-based. For example, pageNumber 3 with pageSize 20 gives offset 40,
                // which fetches rows 41 to 60, while pageNumber 1 gives offset 0.
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);
                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    // The array is sized from the rows actually returned, so a short last page
                    // gives a shorter array.
                    var convertedExamImageIds = new long[ds.Tables[0].Rows.Count];

                    for (var i = 0; i < convertedExamImageIds.Length; i++)
                    {
                        convertedExamImageIds[i] = (long) ds.Tables[0].Rows[i]["ConvertedExamImageId"];
                    }

                    return convertedExamImageIds;
                }
            }
        }

        public static bool DoesConvertedExamImageExist(long convertedExamImageId)
        {
            using (var con = GetConnection())
            using (var cmd =
                GetCommand("SELECT COUNT(1) FROM ConvertedExamImage WHERE ConvertedExamImageID = @ConvertedExamImageId",
                    con))
            {
                cmd.Parameters.AddWithValue("@ConvertedExamImageId", convertedExamImageId);
                con.Open();
                var result = Convert.ToInt32(cmd.ExecuteScalar());
                con.Close();
                // ConvertedExamImageID is the key column, so the count is 0 or 1, and any nonzero
                // value means the row exists.
                return result != 0;
            }
        }

        /// <summary>
        /// First reserves the next value of the table's sequence, then inserts the row with that id
        /// set explicitly and returns it, so the caller gets the key without reading the row back.
        /// Both statements share the connection opened at the start.
        /// </summary>
        public static long AddConvertedExamImage(int organizationId, long patientId, long examId, long examImageId,
            ImageCategory imageCategory, DateTime acquisitionDate, string externalId, string externalSystemId,
            DateTime? conversionDate)
        {
            using (var con = GetConnection())
            {
                con.Open();

                DbCommand cmd;

                // This -1 is never returned. Each supported provider branch overwrites it, and any
                // other provider throws.
                var newConvertedExamImageId = -1L;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_ConvertedExamImage", con);
                        newConvertedExamImageId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        // With no conversionDate, the SQL text gets the server's UTC clock
                        // function in place of the placeholder, so the database stamps the row.
                        // The @ConversionDate parameter is added below only in the case where the
                        // text refers to it.
                        var mssqlConversionDate = conversionDate.HasValue ? "@ConversionDate" : "GETUTCDATE()";
                        
                        cmd = GetCommand("INSERT INTO ConvertedExamImage (ConvertedExamImageID, OrganizationID, PatientID, ExamId, ExamImageID, ImageCategoryID, AcquisitionDate, ExternalID, ExternalSystemID, ConversionDate) VALUES (@ConvertedExamImageID, @OrganizationId, @PatientId, @ExamId, @ExamImageId, @ImageCategoryId, @AcquisitionDate, @ExternalId, @ExternalSystemId, " +
                                         mssqlConversionDate + ")", con);
                        cmd.Parameters.AddWithValue("@ConvertedExamImageID", newConvertedExamImageId);
                        break;
                    
                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_ConvertedExamImage')", con);
                        newConvertedExamImageId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();
                        
                        // Same choice for PostgreSQL, where the server function is now().
                        var pgConversionDate = conversionDate.HasValue ? "@ConversionDate" : "now()";
                        cmd = GetCommand("INSERT INTO ConvertedExamImage (ConvertedExamImageID, OrganizationID, PatientID, ExamId, ExamImageID, ImageCategoryID, AcquisitionDate, ExternalID, ExternalSystemID, ConversionDate) VALUES (@ConvertedExamImageID, @OrganizationId, @PatientId, @ExamId, @ExamImageId, @ImageCategoryId, @AcquisitionDate, @ExternalId, @ExternalSystemId, " + pgConversionDate + ")", con);
                        cmd.Parameters.AddWithValue("@ConvertedExamImageID", newConvertedExamImageId);
                        break;
                    
                    default:
                        // Any other provider fails here before any statement runs, so no sequence
                        // value is used up.
                        throw new ArgumentOutOfRangeException();
                }

                // The remaining parameters are added after the switch because both INSERT texts
                // use the same placeholders.
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                cmd.Parameters.AddWithValue("@ExamId", examId);
                cmd.Parameters.AddWithValue("@ExamImageId", examImageId);
                cmd.Parameters.AddWithValue("@ImageCategoryId", (short) imageCategory);
                cmd.Parameters.AddWithValue("@AcquisitionDate", acquisitionDate);
                cmd.Parameters.AddWithValue("@externalId", externalId);
                cmd.Parameters.AddWithValue("@externalSystemId", externalSystemId);

                // This must stay in step with the placeholder-or-function choice made inside the
                // switch. Otherwise the statement either references a missing parameter or carries
                // an unused one.
                if (conversionDate.HasValue)
                {
                    cmd.Parameters.AddWithValue("@ConversionDate", conversionDate);
                }

                cmd.ExecuteNonQuery();
                cmd.Dispose();

                con.Close();

                return newConvertedExamImageId;
            }
        }

        /// <summary>
        /// Removes every converted-image row of the patient and returns how many were deleted,
        /// which is 0 when there were none.
        /// </summary>
        public static int DeleteConvertedExamImageForPatient(long patientId)
        {
            using (var con = GetConnection())
            using (var cmd = GetCommand("DELETE FROM ConvertedExamImage WHERE PatientId = @PatientId", con))
            {
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                con.Open();
                var numRowsDeleted = cmd.ExecuteNonQuery();
                con.Close();

                return numRowsDeleted;
            }
        }
    }
}
