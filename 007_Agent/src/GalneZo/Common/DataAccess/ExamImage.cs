/*
 * Maps the ExamImage table. An instance exposes one row's columns as typed properties read from
 * the base class's DataRow. Static methods run parameterized SQL for lookups, filtered id lists,
 * counts, inserts, updates and deletes. Each static method gets its own connection for the single
 * call and releases it before returning, so calls share no state. Many queries branch on
 * DataStore.DataProvider: MSSQL compares the flag columns with 1 and 0, the other providers with
 * 'true' and 'false', and each insert obtains the new id in a provider-specific way. The SQL
 * treats ToothNumbers as a comma-separated list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Each instance stands for one ExamImage row. The properties are expression-bodied, so every
    /// access reads DataRow again instead of caching a value.
    /// </summary>
    public class ExamImage : TableRowBase
    {
        /// <summary>
        /// Only forwards the id to TableRowBase; this class does no loading of its own in the
        /// constructor.
        /// </summary>
        public ExamImage(long id) : base(id)
        {
        }

        /// <summary>
        /// An alias of the base class's Id, kept under the column-style name.
        /// </summary>
        public long ExamImageId => Id;
        /// <summary>
        /// These direct casts unbox the column value, so the stored type must match exactly: int
        /// here, long for the id columns that follow. A DBNull value in any of these columns makes
        /// the cast throw InvalidCastException.
        /// </summary>
        public int OrganizationId => (int)DataRow["OrganizationID"];
        public long LocationId => (long) DataRow["LocationID"];
        public long OnlineUserId => (long)DataRow["OnlineUserID"];
        public long PatientId => (long)DataRow["PatientID"];
        public long ExamId => (long)DataRow["ExamID"];
        /// <summary>
        /// Enum-backed ids go through Convert.ToInt16 rather than a direct unbox, so any numeric
        /// column type is accepted. The resulting short is then cast to the enum, and the value is
        /// not checked against the enum's defined members.
        /// </summary>
        public ImageCategory ImageCategory => (ImageCategory) Convert.ToInt16(DataRow["ImageCategoryID"]);
        public AcquisitionDevice AcquisitionDevice => (AcquisitionDevice) Convert.ToInt16(DataRow["AcquisitionDeviceID"]);
        public Rotation Rotation => (Rotation) Convert.ToInt16(DataRow["RotationID"]);
        public Format ImageFormat => (Format) Convert.ToInt16(DataRow["Image_FormatID"]);
        public Format ThumbnailFormat => (Format) Convert.ToInt16(DataRow["Thumbnail_FormatID"]);
        public Filter Filter => (Filter) Convert.ToInt16(DataRow["FilterID"]);
        /// <summary>
        /// SpecifyKind relabels the stored value as UTC; it does not convert it. A stored 10:00
        /// comes back as 10:00 UTC, whatever clock produced it. The separate Timezone column is not
        /// applied here.
        /// </summary>
        public DateTime AcquisitionDate => DateTime.SpecifyKind((DateTime)DataRow["AcquisitionDate"], DateTimeKind.Utc);
        public string Timezone => (string)DataRow["Timezone"];
        /// <summary>
        /// Parsed again from the stored text on every read. The tooth queries below match the same
        /// text with exact and comma-delimited LIKE patterns, so both sides depend on one encoding.
        /// </summary>
        public int[] ToothNumbers => ((string)DataRow["ToothNumbers"]).FromStringToIntArray();
        public string AcquisitionDeviceAttributes => (string)DataRow["AcquisitionDeviceAttributes"];
        public string ImagePath => (string)DataRow["ImagePath"];
        public int ImageWidth => (int)DataRow["ImageWidth"];
        public int ImageHeight => (int)DataRow["ImageHeight"];
        public string ImageHash => (string)DataRow["ImageHash"];
        public string ThumbnailPath => (string)DataRow["ThumbnailPath"];
        public int ThumbnailWidth => (int)DataRow["ThumbnailWidth"];
        public int ThumbnailHeight => (int)DataRow["ThumbnailHeight"];
        /// <summary>
        /// Columns that may be empty are read through GetColumnData with a fallback value instead
        /// of a direct cast. TemplateIndex, CalibrationValue and CalibratedPixelSize fall back to
        /// null, and the text columns further down fall back to string.Empty.
        /// </summary>
        public int? TemplateIndex => GetColumnData("TemplateIndex", (int?) null);        
        public bool IsGrayscale => (bool)DataRow["IsGrayscale"];
        public bool IsFlipped => (bool)DataRow["IsFlipped"];
        public bool IsMirrored => (bool)DataRow["IsMirrored"];
        /// <summary>
        /// AdditionalRotation, BlackLevel and WhiteLevel unbox as short, so those columns must be
        /// stored as 16-bit integers for these reads to succeed.
        /// </summary>
        public short AdditionalRotation => (short)DataRow["AdditionalRotation"];
        public bool IsInverted => (bool)DataRow["IsInverted"];
        /// <summary>
        /// Gamma unboxes as double and Contrast as int. SetGammaContrastForExamImage writes both
        /// columns together.
        /// </summary>
        public double Gamma => (double)DataRow["Gamma"];
        public int Contrast => (int)DataRow["Contrast"];
        public short BlackLevel => (short)DataRow["BlackLevel"];
        public short WhiteLevel => (short)DataRow["WhiteLevel"];
        /// <summary>
        /// Annotations, CalibrationLine and Measurements are free text. This class stores and
        /// returns them as given and never parses their content.
        /// </summary>
        public string Annotations => GetColumnData("Annotations", string.Empty);
        public string CalibrationLine => GetColumnData("CalibrationLine", string.Empty);
        public double? CalibrationValue => GetColumnData("CalibrationValue", (double?)null);
        public double? CalibratedPixelSize => GetColumnData("CalibratedPixelSize", (double?)null);
        public string Measurements => GetColumnData("Measurements", string.Empty);
        /// <summary>
        /// IsHidden and IsDeleted are flags on a row that stays in the table, and many queries
        /// below exclude rows by them. Only DeleteExamImage and DeleteExamImagesForPatient remove
        /// rows.
        /// </summary>
        public bool IsHidden => (bool)DataRow["IsHidden"];
        public bool IsDeleted => (bool)DataRow["IsDeleted"];

        /// <summary>
        /// Table and key names supplied to the base class through these overrides. The static SQL
        /// below spells the same names out literally, so a rename must be made in both places.
        /// </summary>
        protected override string TableName => "ExamImage";
        protected override string PrimaryKeyName => "ExamImageID";

        /// <summary>
        /// Reads one column by id with ExecuteScalar. When no row matches, ExecuteScalar returns
        /// null and the method returns string.Empty. A NULL ImagePath also yields string.Empty,
        /// because Convert.ToString turns DBNull into an empty string. An empty result therefore
        /// does not tell a missing row from an empty path.
        /// </summary>
        public static string GetExamImagePathByExamImageId(long examImageId)
        {
            var examImagePath = string.Empty;

            using (var connection = DataStore.GetConnection())
            {
                using (var command = DataStore.GetCommand("SELECT ImagePath FROM ExamImage WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    // The connection is opened just before the scalar read and closed straight
                    // after it, before the result is examined. The using blocks still release the
                    // connection and command if ExecuteScalar throws.
                    connection.Open();

                    var result = command.ExecuteScalar();

                    connection.Close();

                    if (result != null)
                    {
                        examImagePath = Convert.ToString(result);
                    }
                }
            }

            return examImagePath;
        }

        /// <summary>
        /// The id must exist. With no matching row ExecuteScalar returns null and unboxing it to
        /// long throws. A NULL PatientID fails the same cast, and so does a column type other than
        /// 64-bit.
        /// </summary>
        public static long GetExamImagePatientIdByExamImageId(long examImageId)
        {
            using (var connection = DataStore.GetConnection())
            {
                using (var command = DataStore.GetCommand("SELECT PatientId FROM ExamImage WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    connection.Open();

                    var result = command.ExecuteScalar();

                    connection.Close();

                    return (long) result;
                }
            }
        }

        /// <summary>
        /// Every image of an exam, hidden and deleted ones included, oldest first. An exam with no
        /// images gives an empty array, never null, because the array is always created at the row
        /// count.
        /// </summary>
        public static IEnumerable<long> GetExamImagesByExamId(long examId)
        {
            using (var connection = GetConnection())
            {
                // DbDataAdapter.Fill opens a closed connection itself and closes it again
                // afterwards. That is why the adapter-based methods never call Open or Close.
                using (var adapter = GetDataAdapter("SELECT ExamImageID FROM ExamImage WHERE ExamID = @ExamId ORDER BY AcquisitionDate ASC", connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        // The ids are copied into a long[] while the DataSet is still alive, so
                        // callers receive a finished array and not a lazy view over the table.
                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            // The unbox requires ExamImageID to come back as a 64-bit integer. The
                            // same copy loop repeats in every id-list method below.
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Hidden but not deleted images of an exam, oldest first. MSSQL stores the flags as bits
        /// compared with 1 and 0. Every other provider receives the 'true'/'false' form of the same
        /// query, so the two strings must be changed in step.
        /// </summary>
        public static IEnumerable<long> GetHiddenExamImagesByExamId(long examId)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ? 
                "SELECT ExamImageID FROM ExamImage WHERE ExamID = @ExamId AND IsHidden = 1 AND IsDeleted = 0 ORDER BY AcquisitionDate ASC" : 
                "SELECT ExamImageID FROM ExamImage WHERE ExamID = @ExamId AND IsHidden = 'true' AND IsDeleted = 'false' ORDER BY AcquisitionDate ASC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Deleted images of an exam, hidden or not, oldest first. The result never overlaps
        /// GetHiddenExamImagesByExamId, because that query requires IsDeleted to be clear.
        /// </summary>
        public static IEnumerable<long> GetDeletedExamImagesByExamId(long examId)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ExamImageID FROM ExamImage WHERE ExamID = @ExamId AND IsDeleted = 1 ORDER BY AcquisitionDate ASC" :
                "SELECT ExamImageID FROM ExamImage WHERE ExamID = @ExamId AND IsDeleted = 'true' ORDER BY AcquisitionDate ASC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Visible images: both flags clear. Together with the hidden list (hidden, not deleted)
        /// and the deleted list (deleted, either way hidden), this splits an exam's images into
        /// three disjoint groups. For example, a row with IsHidden 1 and IsDeleted 1 lands only in
        /// the deleted list.
        /// </summary>
        public static IEnumerable<long> GetNonHiddenNonDeletedExamImagesByExamId(long examId)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ExamImageID FROM ExamImage WHERE ExamID = @ExamId AND IsHidden = 0 AND IsDeleted = 0 ORDER BY AcquisitionDate ASC" :
                "SELECT ExamImageID FROM ExamImage WHERE ExamID = @ExamId AND IsHidden = 'false' AND IsDeleted = 'false' ORDER BY AcquisitionDate ASC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Images not deleted, hidden or not. The result is the union of the hidden list and the
        /// visible list of the same exam.
        /// </summary>
        public static IEnumerable<long> GetNonDeletedExamImagesByExamId(long examId)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ExamImageID FROM ExamImage WHERE ExamID = @ExamId AND IsDeleted = 0 ORDER BY AcquisitionDate ASC" :
                "SELECT ExamImageID FROM ExamImage WHERE ExamID = @ExamId AND IsDeleted = 'false' ORDER BY AcquisitionDate ASC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// A patient's images that are relevant to the given teeth. An image qualifies if it is
        /// tagged with one of those teeth, or if it is in category id 3, 4, 5, 6 or 8 and carries
        /// no teeth at all. Deleted images and images of deleted exams are dropped, and the newest
        /// come first.
        /// </summary>
        public static IEnumerable<long> GetPeekExamImagesForPatient(int[] toothNumbers, long patientId)
        {
            var toothConditionString = "";
            // Builds an OR chain matching each tooth as a whole entry of the comma-separated list.
            // For example, tooth 3 gives: ToothNumbers = '3' OR ToothNumbers LIKE '3,%' OR
            // ToothNumbers LIKE '%,3,%' OR ToothNumbers LIKE '%,3'.
            foreach (var toothNumber in toothNumbers)
            {
                // The separator is added only once the string is non-empty, so the first tooth
                // gets no leading OR. For teeth 3 and 14 the result is the four patterns for 3,
                // then OR, then the four patterns for 14.
                if (!string.IsNullOrEmpty(toothConditionString))
                {
                    toothConditionString += " OR ";
                }
                toothConditionString += "ToothNumbers = '" + toothNumber + "' OR ToothNumbers LIKE '" + toothNumber + ",%' OR ToothNumbers LIKE '%," + toothNumber + ",%' OR ToothNumbers LIKE '%," + toothNumber + "'";
            }
            // An empty tooth array would leave "OR )" in the SQL. The always-false 1 = 0 keeps the
            // statement valid, so the query then returns only the no-teeth images of the listed
            // categories.
            if (string.IsNullOrEmpty(toothConditionString))
            {
                toothConditionString = "1 = 0";
            }
            // The tooth chain sits inside the same parentheses as the category branch. The patient
            // and deleted-flag conditions outside those parentheses therefore apply to every tooth
            // match too.
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 0 AND ((ImageCategoryID IN (3,4,5,6,8) AND ToothNumbers = '') OR " + toothConditionString + ") AND Exam.IsDeleted = 0 ORDER BY AcquisitionDate DESC" :
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 'false' AND ((ImageCategoryID IN (3,4,5,6,8) AND ToothNumbers = '') OR " + toothConditionString + ") AND Exam.IsDeleted = 'false' ORDER BY AcquisitionDate DESC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    // Only the patient id is a parameter here; the tooth values are already
                    // written into the SQL text above.
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }            
        }

        /// <summary>
        /// A patient's images, minus those that are deleted themselves or belong to a deleted exam,
        /// newest first. The inner join also drops any image whose ExamID has no Exam row.
        /// </summary>
        public static IEnumerable<long> GetNonDeletedExamImagesByPatientId(long patientId)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientId AND Exam.IsDeleted = 0 AND ExamImage.IsDeleted = 0 ORDER BY AcquisitionDate DESC" :
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientId AND Exam.IsDeleted = 'false' AND ExamImage.IsDeleted = 'false' ORDER BY AcquisitionDate DESC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Every image row of the patient, hidden and deleted included, newest first. There is no
        /// join to Exam, so the state of the exam does not matter here.
        /// </summary>
        public static IEnumerable<long> GetImagesByPatientId(long patientId)
        {
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter("SELECT ExamImageID FROM ExamImage WHERE ExamImage.PatientID = @PatientId ORDER BY AcquisitionDate DESC", connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Non-deleted images of non-deleted exams in one exam category for the patient, newest
        /// first. The columns are qualified with their table because both tables have IsDeleted and
        /// ExamID.
        /// </summary>
        public static IEnumerable<long> GetImageIdsByPatientIdAndExamCategory(long patientId, ExamCategory examCategory)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ExamImage.ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientId AND Exam.ExamCategoryID = @ExamCategoryId AND Exam.IsDeleted = 0 AND ExamImage.IsDeleted = 0 ORDER BY ExamImage.AcquisitionDate DESC" :
                "SELECT ExamImage.ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientId AND Exam.ExamCategoryID = @ExamCategoryId AND Exam.IsDeleted = 'false' AND ExamImage.IsDeleted = 'false' ORDER BY ExamImage.AcquisitionDate DESC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                    // The category enum is bound as a short, the same width used when the
                    // enum-backed ids are written on insert.
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamCategoryId", (short)examCategory);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Counts all of the patient's image rows, hidden and deleted included, which matches
        /// GetImagesByPatientId rather than the filtered lists. Convert.ToInt32 accepts whichever
        /// integer type the provider returns for COUNT(*).
        /// </summary>
        public static int GetImagesCountByPatientId(long patientId)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("SELECT COUNT(*) FROM ExamImage WHERE PatientID = @PatientId", connection))
                {
                    command.Parameters.AddWithValue("@PatientId", patientId);

                    connection.Open();
                    var result = Convert.ToInt32(command.ExecuteScalar());
                    connection.Close();

                    return result;
                }
            }
        }

        /// <summary>
        /// Applies the same filters and order as GetNonDeletedExamImagesByPatientId through its own
        /// copy of the SQL, so a change to one query does not carry over to the other.
        /// </summary>
        public static IEnumerable<long> GetDashboardAllImagesForPatient(long patientId)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 0 AND Exam.IsDeleted = 0 ORDER BY AcquisitionDate DESC" :
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 'false' AND Exam.IsDeleted = 'false' ORDER BY AcquisitionDate DESC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Non-deleted images of the patient acquired on the current day as the database server
        /// sees it, newest first. This switch names each provider explicitly and throws
        /// ArgumentOutOfRangeException for any other value, instead of falling through to a
        /// 'true'/'false' default.
        /// </summary>
        public static IEnumerable<long> GetDashboardTodayImagesForPatient(long patientId)
        {
            string query;

            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                    // MSSQL and VistaDB compare the year, month and day of AcquisitionDate with
                    // GETDATE() separately, and all three must match. A row from 23:59 yesterday
                    // therefore fails on the day part even when the month is the same.
                    query = "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 0 AND YEAR(AcquisitionDate) = YEAR(GETDATE()) AND MONTH(AcquisitionDate) = MONTH(GETDATE()) AND DAY(AcquisitionDate) = DAY(GETDATE()) AND Exam.IsDeleted = 0 ORDER BY AcquisitionDate DESC";
                    break;
                case DataProvider.VistaDB:
                    query = "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 'false' AND YEAR(AcquisitionDate) = YEAR(GETDATE()) AND MONTH(AcquisitionDate) = MONTH(GETDATE()) AND DAY(AcquisitionDate) = DAY(GETDATE()) AND Exam.IsDeleted = 'false' ORDER BY AcquisitionDate DESC";
                    break;
                case DataProvider.Postgresql:
                    // PostgreSQL uses a half-open range from midnight of current_date up to, but
                    // not including, the next midnight. That selects the same calendar day as the
                    // three-part comparison.
                    query = "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 'false' AND AcquisitionDate >= current_date AND AcquisitionDate < current_date + interval '1 day' AND Exam.IsDeleted = 'false' ORDER BY AcquisitionDate DESC";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);                    

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Only the no-teeth images in category ids 3, 4, 5, 6 and 8. This is the category branch
        /// of GetPeekExamImagesForPatient on its own, with no tooth match.
        /// </summary>
        public static IEnumerable<long> GetDashboardMouthRelatedImagesForPatient(long patientId)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 0 AND (ImageCategoryID IN (3,4,5,6,8) AND ToothNumbers = '') AND Exam.IsDeleted = 0 ORDER BY AcquisitionDate DESC" :
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 'false' AND (ImageCategoryID IN (3,4,5,6,8) AND ToothNumbers = '') AND Exam.IsDeleted = 'false' ORDER BY AcquisitionDate DESC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// The patient's images tagged with any of the given teeth, excluding deleted images and
        /// images of deleted exams, newest first.
        /// </summary>
        public static IEnumerable<long> GetDashboardTeethRelatedImagesForPatient(long patientId, int[] toothNumbers)
        {
            // Returns early on an empty array. Otherwise the loop would leave the condition empty
            // and the SQL would contain "AND ()", which is not valid. Unlike the peek query, this
            // method has no 1 = 0 fallback.
            if (toothNumbers.Length == 0)
            {
                return new long[0];
            }
            var toothConditionString = "";
            // Builds the same four-pattern chain per tooth as the peek query. For tooth 12 the
            // patterns match '12', '12,…', '…,12,…' and '…,12'. So 12 does not match inside '112'
            // or '120', because each pattern needs a comma or an end of text next to the number.
            foreach (var toothNumber in toothNumbers)
            {
                if (!string.IsNullOrEmpty(toothConditionString))
                {
                    toothConditionString += " OR ";
                }
                toothConditionString += "ToothNumbers = '" + toothNumber + "' OR ToothNumbers LIKE '" + toothNumber + ",%' OR ToothNumbers LIKE '%," + toothNumber + ",%' OR ToothNumbers LIKE '%," + toothNumber + "'";
            }
            // The chain is wrapped in its own parentheses, so its ORs cannot escape the patient
            // and deleted-flag conditions around it.
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 0 AND (" + toothConditionString + ") AND Exam.IsDeleted = 0 ORDER BY AcquisitionDate DESC" :
                "SELECT ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID WHERE ExamImage.PatientID = @PatientID AND ExamImage.IsDeleted = 'false' AND (" + toothConditionString + ") AND Exam.IsDeleted = 'false' ORDER BY AcquisitionDate DESC";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }            
        }

        /// <summary>
        /// Unpaged id list for one organisation with optional filters. A null argument leaves out
        /// both its SQL condition and its parameter. The acquisition date must fall inside both
        /// bounds, inclusive. No ORDER BY is added, so the database decides the order of the
        /// returned ids.
        /// </summary>
        public static IEnumerable<long> GetImageIdsByLocationId(int organizationId, long? locationId, long? onlineUserId, long? providerId, bool? isDeleted, string justification, DateTime minimumDate, DateTime maximumDate)
        {
            var allTypesQuery = "SELECT ExamImage.ExamImageID FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID ";
            // No provider join is needed: Exam.ProviderID is filtered directly further down.
            if (justification != null)
            {
                // The justification join is an inner join. When a justification filter is given,
                // only images with a justification row are considered, and an image with several
                // matching rows appears once per matching row.
                allTypesQuery += "INNER JOIN ExamImageJustification on ExamImage.ExamImageID = ExamImageJustification.ExamImageID ";
            }
            // Exam category ids 3, 5 and 6 are excluded on every call, whatever the optional
            // filters are. The external-id page query further down has no such exclusion.
            allTypesQuery += "WHERE ExamImage.OrganizationID = @OrganizationId AND Exam.ExamCategoryId NOT IN (3, 5, 6)";
            if (locationId != null)
            {
                allTypesQuery += " AND ExamImage.LocationID = @LocationId";
            }
            if (onlineUserId != null)
            {
                allTypesQuery += " AND ExamImage.OnlineUserID = @OnlineUserId";
            }
            if (providerId != null)
            {
                allTypesQuery += " AND Exam.ProviderID = @ProviderId";
            }
            // With isDeleted true, an image matches when either the image or its exam is deleted.
            // With false, both must be clear. With null, no deletion filter applies. Both branches
            // bind the same @IsDeleted value to both columns.
            if (isDeleted != null && isDeleted == true)
            {
                allTypesQuery += " AND (ExamImage.IsDeleted = @IsDeleted OR Exam.IsDeleted = @IsDeleted) ";
            }
            if (isDeleted != null && isDeleted == false)
            {
                allTypesQuery += " AND ExamImage.IsDeleted = @IsDeleted AND Exam.IsDeleted = @IsDeleted ";
            }   
            if (justification != null)
            {
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        // The parameter is wrapped in % wildcards inside the SQL to get a contains
                        // match. MSSQL and VistaDB concatenate with + and PostgreSQL with ||. Any
                        // other provider throws before a query is run.
                        allTypesQuery += " AND Justification LIKE '%' + @Justification + '%'";
                        break;
                    case DataProvider.Postgresql:
                        allTypesQuery += " AND Justification LIKE '%' || @Justification || '%'";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            // Both date bounds are inclusive. A maximum of midnight therefore excludes any later
            // time on that day.
            allTypesQuery += " AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(allTypesQuery, connection))
                {
                    // Each parameter is added under the same condition that added its placeholder
                    // above. When a filter condition changes, both places must change together, or
                    // the command will carry a parameter the SQL lacks, or lack one it uses.
                    adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                    if (locationId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@LocationId", (long)locationId);
                    }     
                    if (onlineUserId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", (long)onlineUserId);
                    }
                    if (providerId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", (long)providerId);
                    }
                    if (isDeleted != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@IsDeleted", isDeleted);
                    } 
                    if (justification != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@Justification", justification);
                    }
                    adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Paged rows for one organisation, with the filters of GetImageIdsByLocationId plus an
        /// optional grade. It returns selected columns rather than ids, oldest first. The two
        /// IsDeleted columns are aliased IsDeletedExamImage and IsDeletedExam so callers can tell
        /// the image flag from the exam flag.
        /// </summary>
        public static IEnumerable<DataRow> GetImagesByLocationId(int organizationId, long? locationId, long? onlineUserId, long? providerId, bool? isDeleted, Grade? grade, string justification, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize)
        {
            var allTypesQuery = "SELECT ExamImage.ExamImageID, ExamImage.OrganizationID, ExamImage.LocationID, ExamImage.OnlineUserID, Exam.ProviderID, ExamImage.PatientID, ExamImage.ExamID, ExamImage.AcquisitionDate, ExamImage.IsDeleted AS IsDeletedExamImage, Exam.IsDeleted AS IsDeletedExam FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID ";
            if (grade != null)
            {
                // A grade filter inner joins ExamImageGrade, so ungraded images drop out. An image
                // with several grade rows carrying the requested grade can appear once per such
                // row.
                allTypesQuery += "INNER JOIN ExamImageGrade ON ExamImage.ExamImageID = ExamImageGrade.ExamImageID ";
            }
            if (justification != null)
            {
                allTypesQuery += "INNER JOIN ExamImageJustification on ExamImage.ExamImageID = ExamImageJustification.ExamImageID ";
            }
            allTypesQuery += "WHERE ExamImage.OrganizationID = @OrganizationId AND Exam.ExamCategoryId NOT IN (3, 5, 6)";
            if (locationId != null)
            {
                allTypesQuery += " AND ExamImage.LocationID = @LocationId";
            }
            if (onlineUserId != null)
            {
                allTypesQuery += " AND ExamImage.OnlineUserID = @OnlineUserId";
            }
            if (providerId != null)
            {
                allTypesQuery += " AND Exam.ProviderID = @ProviderId";
            }
            if (isDeleted != null && isDeleted == true)
            {
                allTypesQuery += " AND (ExamImage.IsDeleted = @IsDeleted OR Exam.IsDeleted = @IsDeleted) ";
            }
            if (isDeleted != null && isDeleted == false)
            {
                allTypesQuery += " AND ExamImage.IsDeleted = @IsDeleted AND Exam.IsDeleted = @IsDeleted ";
            }
            if (grade != null)
            {
                allTypesQuery += " AND GradeID = @GradeId";
            }
            if (justification != null)
            {
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        allTypesQuery += " AND Justification LIKE '%' + @Justification + '%'";
                        break;
                    case DataProvider.Postgresql:
                        allTypesQuery += " AND Justification LIKE '%' || @Justification || '%'";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            // OFFSET … FETCH NEXT requires an ORDER BY, which is why the date ordering is appended
            // in the same string as the paging clause.
            allTypesQuery += " AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate ORDER BY AcquisitionDate ASC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(allTypesQuery, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                    if (locationId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@LocationId", (long)locationId);
                    }
                    if (onlineUserId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", (long)onlineUserId);
                    }
                    if (providerId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", (long)providerId);
                    }
                    if (isDeleted != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@IsDeleted", isDeleted);
                    }
                    if (grade != null)
                    {
                        // The enum is converted to its short value and then narrowed to byte,
                        // which keeps only the low 8 bits. For example, a grade value of 3 is sent
                        // as 3.
                        adapter.SelectCommand.Parameters.AddWithValue("@GradeId", (byte)(short)grade);
                    }
                    if (justification != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@Justification", justification);
                    }
                    adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                    // pageNumber is 1-based. Page 1 with size 25 gives offset 0; page 3 gives
                    // offset 50 and returns rows 51 to 75 of the date order.
                    adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                    adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        // Cast<DataRow>() is lazy, so callers enumerate the rows after this method
                        // has left its using blocks. Each row stays reachable through the returned
                        // sequence.
                        return dataSet.Tables[0].Rows.Cast<DataRow>();
                    }
                }
            }
        }

        /// <summary>
        /// The same filters and paging as GetImagesByLocationId without a grade argument. It
        /// returns only images that have no ExamImageGrade row at all.
        /// </summary>
        public static IEnumerable<DataRow> GetImagesByLocationIdWithoutGrade(int organizationId, long? locationId, long? onlineUserId, long? providerId, bool? isDeleted, string justification, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize)
        {
            var allTypesQuery = "SELECT ExamImage.ExamImageID, ExamImage.OrganizationID, ExamImage.LocationID, ExamImage.OnlineUserID, Exam.ProviderID, ExamImage.PatientID, ExamImage.ExamID, ExamImage.AcquisitionDate, ExamImage.IsDeleted AS IsDeletedExamImage, Exam.IsDeleted AS IsDeletedExam FROM ExamImage INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID ";
            if (justification != null)
            {
                allTypesQuery += "INNER JOIN ExamImageJustification on ExamImage.ExamImageID = ExamImageJustification.ExamImageID ";
            }
            allTypesQuery += "WHERE ExamImage.OrganizationID = @OrganizationId AND Exam.ExamCategoryId NOT IN (3, 5, 6)";
            if (locationId != null)
            {
                allTypesQuery += " AND ExamImage.LocationID = @LocationId";
            }
            if (onlineUserId != null)
            {
                allTypesQuery += " AND ExamImage.OnlineUserID = @OnlineUserId";
            }
            if (providerId != null)
            {
                allTypesQuery += " AND Exam.ProviderID = @ProviderId";
            }
            if (isDeleted != null && isDeleted == true)
            {
                allTypesQuery += " AND (ExamImage.IsDeleted = @IsDeleted OR Exam.IsDeleted = @IsDeleted) ";
            }
            if (isDeleted != null && isDeleted == false)
            {
                allTypesQuery += " AND ExamImage.IsDeleted = @IsDeleted AND Exam.IsDeleted = @IsDeleted ";
            }
            if (justification != null)
            {
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        allTypesQuery += " AND Justification LIKE '%' + @Justification + '%'";
                        break;
                    case DataProvider.Postgresql:
                        allTypesQuery += " AND Justification LIKE '%' || @Justification || '%'";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            // NOT EXISTS excludes an image as soon as any grade row exists for it. Unlike a join,
            // it never multiplies rows, so each image appears at most once per page.
            allTypesQuery += " AND NOT EXISTS (SELECT NULL FROM ExamImageGrade WHERE ExamImageGrade.ExamImageID = ExamImage.ExamImageID) AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate ORDER BY AcquisitionDate ASC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(allTypesQuery, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                    if (locationId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@LocationId", (long)locationId);
                    }
                    if (onlineUserId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", (long)onlineUserId);
                    }
                    if (providerId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", (long)providerId);
                    }
                    if (isDeleted != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@IsDeleted", isDeleted);
                    }
                    if (justification != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@Justification", justification);
                    }
                    adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                    adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                    adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        return dataSet.Tables[0].Rows.Cast<DataRow>();
                    }
                }
            }
        }

        /// <summary>
        /// The ungraded page with internal ids replaced by the ExternalID of the location, online
        /// user, provider and patient. Each External table is inner joined, so an image is returned
        /// only when all four have an external row. This query also drops the exam category
        /// exclusion used by the other two page queries.
        /// </summary>
        public static IEnumerable<DataRow> GetImagesByLocationIdWithoutGradeWithExternalIds(int organizationId, long? locationId, long? onlineUserId, long? providerId, bool? isDeleted, string justification, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize)
        {
            var allTypesQuery = "SELECT ExternalLocation.ExternalID AS ExternalLocationID, ExternalOnlineUser.ExternalID AS ExternalOnlineUserID, ExternalProvider.ExternalID AS ExternalProviderID, ExternalPatient.ExternalID AS ExternalPatientID, ExamImage.ExamImageID, ExamImage.ExamID, ExamImage.AcquisitionDate, ExamImage.IsDeleted AS IsDeletedExamImage, Exam.IsDeleted AS IsDeletedExam FROM ExamImage INNER JOIN ExternalLocation ON ExamImage.LocationID = ExternalLocation.LocationID INNER JOIN ExternalOnlineUser ON ExamImage.OnlineUserID = ExternalOnlineUser.OnlineUserID INNER JOIN Exam ON ExamImage.ExamID = Exam.ExamID INNER JOIN ExternalProvider ON Exam.ProviderID = ExternalProvider.ProviderID INNER JOIN ExternalPatient ON ExamImage.PatientID = ExternalPatient.PatientID ";
            if (justification != null)
            {
                allTypesQuery += "INNER JOIN ExamImageJustification on ExamImage.ExamImageID = ExamImageJustification.ExamImageID ";
            }
            allTypesQuery += "WHERE ExamImage.OrganizationID = @OrganizationId";
            if (locationId != null)
            {
                allTypesQuery += " AND ExamImage.LocationID = @LocationId";
            }
            if (onlineUserId != null)
            {
                allTypesQuery += " AND ExamImage.OnlineUserID = @OnlineUserId";
            }
            if (providerId != null)
            {
                allTypesQuery += " AND Exam.ProviderID = @ProviderId";
            }
            if (isDeleted != null && isDeleted == true)
            {
                allTypesQuery += " AND (ExamImage.IsDeleted = @IsDeleted OR Exam.IsDeleted = @IsDeleted) ";
            }
            if (isDeleted != null && isDeleted == false)
            {
                allTypesQuery += " AND ExamImage.IsDeleted = @IsDeleted AND Exam.IsDeleted = @IsDeleted ";
            }
            if (justification != null)
            {
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        allTypesQuery += " AND Justification LIKE '%' + @Justification + '%'";
                        break;
                    case DataProvider.Postgresql:
                        allTypesQuery += " AND Justification LIKE '%' || @Justification || '%'";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            // The ungraded, date-range and paging clauses repeat the text of
            // GetImagesByLocationIdWithoutGrade, so the two methods must be kept in step.
            allTypesQuery += " AND NOT EXISTS (SELECT NULL FROM ExamImageGrade WHERE ExamImageGrade.ExamImageID = ExamImage.ExamImageID) AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate ORDER BY AcquisitionDate ASC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(allTypesQuery, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                    if (locationId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@LocationId", (long)locationId);
                    }
                    if (onlineUserId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", (long)onlineUserId);
                    }
                    if (providerId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", (long)providerId);
                    }
                    if (isDeleted != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@IsDeleted", isDeleted);
                    }
                    if (justification != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@Justification", justification);
                    }
                    adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                    // The same 1-based paging as above: page 2 with size 50 gives offset 50.
                    adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                    adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        return dataSet.Tables[0].Rows.Cast<DataRow>();
                    }
                }
            }
        }

        public static long AddSingleExamImage(int organizationId, long locationId, long onlineUserId, long patientId, long examId, ImageCategory imageCategory, AcquisitionDevice acquisitionDevice,
            Rotation rotation, Format imageFormat, Format thumbnailFormat, Filter filter, DateTime? acquisitionDate, string timezone, int[] toothNumbers, string acquisitionDeviceAttributes,
            string imagePath, int imageWidth, int imageHeight, string imageHash, string thumbnailPath, int thumbnailWidth, int thumbnailHeight, bool isGrayscale)
        {
            using (var connection = GetConnection())
            {
                connection.Open();

                DbCommand command;
                // -1 is only a starting value. Each provider branch assigns the id either from the
                // sequence or, for VistaDB, from ExecuteScalar further down. Any other provider
                // throws before the value is used.
                long newExamImageId = -1;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        using (var sequenceCommand = GetCommand("SELECT NEXT VALUE FOR seq_ExamImage", connection))
                        {
                            newExamImageId = Convert.ToInt64(sequenceCommand.ExecuteScalar());
                        }

                        // A null acquisitionDate writes GETUTCDATE() into the SQL in place of the
                        // parameter, so the stored time then comes from the database clock.
                        var mssqlAcquisitionDate = acquisitionDate != null
                            ? "@AcquisitionDate"
                            : "GETUTCDATE()";

                        command = GetCommand(
                            "INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, IsGrayscale) VALUES (@ExamImageId, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + mssqlAcquisitionDate + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, @ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @IsGrayscale)",
                            connection);
                        // Only MSSQL and PostgreSQL bind @ExamImageId, because the VistaDB text
                        // has no such placeholder.
                        command.Parameters.AddWithValue("@ExamImageId", newExamImageId);

                        break;
                    case DataProvider.Postgresql:
                        // PostgreSQL reads the same sequence with nextval. Every call consumes a
                        // value, so an insert that fails afterwards leaves a gap in the ids.
                        using (var sequenceCommand = GetCommand("SELECT nextval('seq_ExamImage')", connection))
                        {
                            newExamImageId = Convert.ToInt64(sequenceCommand.ExecuteScalar());
                        }

                        // now() is PostgreSQL's current-time function, used in place of the
                        // parameter when no date is given.
                        var postgresqlAcquisitionDate = acquisitionDate != null
                            ? "@AcquisitionDate"
                            : "now()";

                        command = GetCommand(
                            "INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, IsGrayscale) VALUES (@ExamImageId, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + postgresqlAcquisitionDate + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, @ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @IsGrayscale)",
                            connection);
                        command.Parameters.AddWithValue("@ExamImageId", newExamImageId);

                        break;
                    case DataProvider.VistaDB:
                        var vistaDbAcquisitionDate = acquisitionDate != null
                            ? "@AcquisitionDate"
                            : "GETUTCDATE()";

                        // The INSERT and SELECT @@IDENTITY run as one command, so the identity
                        // value is read on the same connection directly after this insert.
                        command = GetCommand(
                            "INSERT INTO ExamImage (OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, IsGrayscale) VALUES (@OrganizationId, @LocationId, @OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + vistaDbAcquisitionDate + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, @ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @IsGrayscale); SELECT @@IDENTITY;",
                            connection);

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                command.Parameters.AddWithValue("@PatientId", patientId);
                command.Parameters.AddWithValue("@ExamId", examId);
                // Enum values are bound as short ids; the properties read them back through
                // Convert.ToInt16.
                command.Parameters.AddWithValue("@ImageCategoryId", (short)imageCategory);
                command.Parameters.AddWithValue("@AcquisitionDeviceId", (short)acquisitionDevice);
                command.Parameters.AddWithValue("@RotationId", (short)rotation);
                command.Parameters.AddWithValue("@ImageFormatId", (short)imageFormat);
                command.Parameters.AddWithValue("@ThumbnailFormatId", (short)thumbnailFormat);
                command.Parameters.AddWithValue("@FilterId", (short)filter);
                // This must match the mssqlAcquisitionDate, postgresqlAcquisitionDate and
                // vistaDbAcquisitionDate choice above: the parameter exists only when the SQL text
                // refers to it.
                if (acquisitionDate != null)
                {
                    command.Parameters.AddWithValue("@AcquisitionDate", acquisitionDate.Value);
                }
                command.Parameters.AddWithValue("@Timezone", timezone);
                // The array is stored as text through FromIntArrayToString. The tooth queries
                // match that text with comma-delimited LIKE patterns.
                command.Parameters.AddWithValue("@ToothNumbers", toothNumbers.FromIntArrayToString());
                command.Parameters.AddWithValue("@AcquisitionDeviceAttributes", acquisitionDeviceAttributes);
                command.Parameters.AddWithValue("@ImagePath", imagePath);
                command.Parameters.AddWithValue("@ImageWidth", imageWidth);
                command.Parameters.AddWithValue("@ImageHeight", imageHeight);
                command.Parameters.AddWithValue("@ImageHash", imageHash);
                command.Parameters.AddWithValue("@ThumbnailPath", thumbnailPath);
                command.Parameters.AddWithValue("@ThumbnailWidth", thumbnailWidth);
                command.Parameters.AddWithValue("@ThumbnailHeight", thumbnailHeight);
                command.Parameters.AddWithValue("@IsGrayscale", isGrayscale);

                // MSSQL and PostgreSQL already know the id from the sequence, so they only execute
                // the insert. VistaDB runs the batch as a scalar to receive the identity.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    // Convert.ToInt64 accepts whichever numeric type the identity value comes back
                    // as.
                    newExamImageId = Convert.ToInt64(command.ExecuteScalar());
                }

                // The command is not in a using block, so it is disposed explicitly here. The
                // connection is closed here and also released by its using block.
                command.Dispose();
                connection.Close();

                return newExamImageId;
            }
        }

        /// <summary>
        /// Follows the same flow as AddSingleExamImage, and additionally writes IsMirrored,
        /// IsFlipped and a required TemplateIndex. Any change to the id or date handling in one
        /// insert method has to be repeated in the other two.
        /// </summary>
        public static long AddTemplateExamImage(int organizationId, long locationId, long onlineUserId, long patientId, long examId, ImageCategory imageCategory, AcquisitionDevice acquisitionDevice, 
            Rotation rotation, bool isMirrored, bool isFlipped, Format imageFormat, Format thumbnailFormat, Filter filter, DateTime? acquisitionDate, string timezone, int[] toothNumbers, string acquisitionDeviceAttributes,
            string imagePath, int imageWidth, int imageHeight, string imageHash, string thumbnailPath, int thumbnailWidth, int thumbnailHeight, int templateIndex, bool isGrayscale)
        {
            using (var connection = GetConnection())
            {
                connection.Open();

                DbCommand command;
                long newExamImageId = -1;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // The sequence value is drawn before the INSERT so that the same number
                        // can be both written and returned.
                        using (var sequenceCommand = GetCommand("SELECT NEXT VALUE FOR seq_ExamImage", connection))
                        {
                            newExamImageId = Convert.ToInt64(sequenceCommand.ExecuteScalar());
                        }

                        var mssqlAcquisitionDate = acquisitionDate != null
                            ? "@AcquisitionDate"
                            : "GETUTCDATE()";

                        command = GetCommand(
                            "INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, IsMirrored, IsFlipped, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, TemplateIndex, IsGrayscale) VALUES (@ExamImageId, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @IsMirrored, @IsFlipped, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + mssqlAcquisitionDate + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, @ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @TemplateIndex, @IsGrayscale)",
                            connection);
                        command.Parameters.AddWithValue("@ExamImageId", newExamImageId);

                        break;
                    case DataProvider.Postgresql:
                        using (var sequenceCommand = GetCommand("SELECT nextval('seq_ExamImage')", connection))
                        {
                            newExamImageId = Convert.ToInt64(sequenceCommand.ExecuteScalar());
                        }

                        var postgresqlAcquisitionDate = acquisitionDate != null
                            ? "@AcquisitionDate"
                            : "now()";

                        command = GetCommand(
                            "INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, IsMirrored, IsFlipped, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, TemplateIndex, IsGrayscale) VALUES (@ExamImageId, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @IsMirrored, @IsFlipped, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + postgresqlAcquisitionDate + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, @ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @TemplateIndex, @IsGrayscale)",
                            connection);
                        command.Parameters.AddWithValue("@ExamImageId", newExamImageId);

                        break;
                    case DataProvider.VistaDB:
                        var vistaDbAcquisitionDate = acquisitionDate != null
                            ? "@AcquisitionDate"
                            : "GETUTCDATE()";

                        command = GetCommand(
                            "INSERT INTO ExamImage (OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, IsMirrored, IsFlipped, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, TemplateIndex, IsGrayscale) VALUES (@OrganizationId, @LocationId, @OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @IsMirrored, @IsFlipped, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + vistaDbAcquisitionDate + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, @ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @TemplateIndex, @IsGrayscale); SELECT @@IDENTITY;",
                            connection);

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                command.Parameters.AddWithValue("@PatientId", patientId);
                command.Parameters.AddWithValue("@ExamId", examId);
                command.Parameters.AddWithValue("@ImageCategoryId", (short)imageCategory);
                command.Parameters.AddWithValue("@AcquisitionDeviceId", (short)acquisitionDevice);
                command.Parameters.AddWithValue("@RotationId", (short)rotation);
                command.Parameters.AddWithValue("@IsMirrored", isMirrored);
                command.Parameters.AddWithValue("@IsFlipped", isFlipped);
                command.Parameters.AddWithValue("@ImageFormatId", (short)imageFormat);
                command.Parameters.AddWithValue("@ThumbnailFormatId", (short)thumbnailFormat);
                command.Parameters.AddWithValue("@FilterId", (short)filter);
                if (acquisitionDate != null)
                {
                    command.Parameters.AddWithValue("@AcquisitionDate", acquisitionDate.Value);
                }
                command.Parameters.AddWithValue("@Timezone", timezone);
                command.Parameters.AddWithValue("@ToothNumbers", toothNumbers.FromIntArrayToString());
                command.Parameters.AddWithValue("@AcquisitionDeviceAttributes", acquisitionDeviceAttributes);
                command.Parameters.AddWithValue("@ImagePath", imagePath);
                command.Parameters.AddWithValue("@ImageWidth", imageWidth);
                command.Parameters.AddWithValue("@ImageHeight", imageHeight);
                command.Parameters.AddWithValue("@ImageHash", imageHash);
                command.Parameters.AddWithValue("@ThumbnailPath", thumbnailPath);
                command.Parameters.AddWithValue("@ThumbnailWidth", thumbnailWidth);
                command.Parameters.AddWithValue("@ThumbnailHeight", thumbnailHeight);
                // templateIndex is a plain int here, so this insert always stores a value.
                // AddExamImage is the insert that can store NULL in this column.
                command.Parameters.AddWithValue("@TemplateIndex", templateIndex);
                command.Parameters.AddWithValue("@IsGrayscale", isGrayscale);

                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    newExamImageId = Convert.ToInt64(command.ExecuteScalar());
                }

                command.Dispose();
                connection.Close();

                return newExamImageId;
            }            
        }

        /// <summary>
        /// The full insert writes every editable column, including the display adjustments,
        /// calibration, text fields and both flags, so an image can be created in its complete
        /// state with one statement. The id and the acquisition date are handled per provider
        /// exactly as in AddSingleExamImage.
        /// </summary>
        public static long AddExamImage(int organizationId, long locationId, long onlineUserId, long patientId, long examId, ImageCategory imageCategory,
            AcquisitionDevice acquisitionDevice, Rotation rotation, Format imageFormat, Format thumbnailFormat, Filter filter, DateTime? acquisitionDate,
            string timezone, int[] toothNumbers, string acquisitionDeviceAttributes, string imagePath, int imageWidth, int imageHeight, string imageHash,
            string thumbnailPath, int thumbnailWidth, int thumbnailHeight, int? templateIndex, bool isGrayscale, bool isFlipped, bool isMirrored, short additionalRotation, bool isInverted,
            double gamma, int contrast, int blackLevel, int whiteLevel, string annotations, string calibrationLine, double? calibrationValue, double? calibratedPixelSize, string measurements, bool isHidden, bool isDeleted)
        {
            using (var connection = GetConnection())
            {
                connection.Open();

                DbCommand command;
                long newExamImageId = -1;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        using (var sequenceCommand = GetCommand("SELECT NEXT VALUE FOR seq_ExamImage", connection))
                        {
                            newExamImageId = Convert.ToInt64(sequenceCommand.ExecuteScalar());
                        }
                            
                        var mssqlAcquisitionDate = acquisitionDate != null
                            ? "@AcquisitionDate"
                            : "GETUTCDATE()";

                        command = GetCommand(
                            "INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, TemplateIndex, IsGrayscale, IsFlipped, IsMirrored, AdditionalRotation, IsInverted, Gamma, Contrast, BlackLevel, WhiteLevel, Annotations, CalibrationLine, CalibrationValue, CalibratedPixelSize, Measurements, IsHidden, IsDeleted) VALUES (@ExamImageId, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + mssqlAcquisitionDate + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, @ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @TemplateIndex, @IsGrayscale, @IsFlipped, @IsMirrored, @AdditionalRotation, @IsInverted, @Gamma, @Contrast, @BlackLevel, @WhiteLevel, @Annotations, @CalibrationLine, @CalibrationValue, @CalibratedPixelSize, @Measurements, @IsHidden, @IsDeleted)",
                            connection);
                        command.Parameters.AddWithValue("@ExamImageId", newExamImageId);

                        break;
                    case DataProvider.Postgresql:
                        using (var sequenceCommand = GetCommand("SELECT nextval('seq_ExamImage')", connection))
                        {
                            newExamImageId = Convert.ToInt64(sequenceCommand.ExecuteScalar());
                        }

                        var postgresqlAcquisitionDate = acquisitionDate != null
                            ? "@AcquisitionDate"
                            : "now()";

                        command = GetCommand(
                            "INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, TemplateIndex, IsGrayscale, IsFlipped, IsMirrored, AdditionalRotation, IsInverted, Gamma, Contrast, BlackLevel, WhiteLevel, Annotations, CalibrationLine, CalibrationValue, CalibratedPixelSize, Measurements, IsHidden, IsDeleted) VALUES (@ExamImageId, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + postgresqlAcquisitionDate + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, @ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @TemplateIndex, @IsGrayscale, @IsFlipped, @IsMirrored, @AdditionalRotation, @IsInverted, @Gamma, @Contrast, @BlackLevel, @WhiteLevel, @Annotations, @CalibrationLine, @CalibrationValue, @CalibratedPixelSize, @Measurements, @IsHidden, @IsDeleted)",
                            connection);
                        command.Parameters.AddWithValue("@ExamImageId", newExamImageId);

                        break;
                    case DataProvider.VistaDB:
                        var vistaDbAcquisitionDate = acquisitionDate != null
                            ? "@AcquisitionDate"
                            : "GETUTCDATE()";

                        command = GetCommand(
                            "INSERT INTO ExamImage (OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, TemplateIndex, IsGrayscale, IsFlipped, IsMirrored, AdditionalRotation, IsInverted, Gamma, Contrast, BlackLevel, WhiteLevel, Annotations, CalibrationLine, CalibrationValue, CalibratedPixelSize, Measurements, IsHidden, IsDeleted) VALUES (@OrganizationId, @LocationId, @OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + vistaDbAcquisitionDate + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, @ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @TemplateIndex, @IsGrayscale, @IsFlipped, @IsMirrored, @AdditionalRotation, @IsInverted, @Gamma, @Contrast, @BlackLevel, @WhiteLevel, @Annotations, @CalibrationLine, @CalibrationValue, @CalibratedPixelSize, @Measurements, @IsHidden, @IsDeleted); SELECT @@IDENTITY;",
                            connection);

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                command.Parameters.AddWithValue("@PatientId", patientId);
                command.Parameters.AddWithValue("@ExamId", examId);
                command.Parameters.AddWithValue("@ImageCategoryId", (short)imageCategory);
                command.Parameters.AddWithValue("@AcquisitionDeviceId", (short)acquisitionDevice);
                command.Parameters.AddWithValue("@RotationId", (short)rotation);
                command.Parameters.AddWithValue("@ImageFormatId", (short)imageFormat);
                command.Parameters.AddWithValue("@ThumbnailFormatId", (short)thumbnailFormat);
                command.Parameters.AddWithValue("@FilterId", (short)filter);
                if (acquisitionDate != null)
                {
                    command.Parameters.AddWithValue("@AcquisitionDate", acquisitionDate.Value);
                }
                command.Parameters.AddWithValue("@Timezone", timezone);
                command.Parameters.AddWithValue("@ToothNumbers", toothNumbers.FromIntArrayToString());
                command.Parameters.AddWithValue("@AcquisitionDeviceAttributes", acquisitionDeviceAttributes);
                command.Parameters.AddWithValue("@ImagePath", imagePath);
                command.Parameters.AddWithValue("@ImageWidth", imageWidth);
                command.Parameters.AddWithValue("@ImageHeight", imageHeight);
                command.Parameters.AddWithValue("@ImageHash", imageHash);
                command.Parameters.AddWithValue("@ThumbnailPath", thumbnailPath);
                command.Parameters.AddWithValue("@ThumbnailWidth", thumbnailWidth);
                command.Parameters.AddWithValue("@ThumbnailHeight", thumbnailHeight);
                // Boxing a null int? gives a null object, which ?? replaces with DBNull.Value so
                // the column is written as SQL NULL. A non-null value is boxed as its int.
                command.Parameters.AddWithValue("@TemplateIndex", templateIndex as object ?? DBNull.Value);
                command.Parameters.AddWithValue("@IsGrayscale", isGrayscale);
                command.Parameters.AddWithValue("@IsFlipped", isFlipped);
                command.Parameters.AddWithValue("@IsMirrored", isMirrored);
                command.Parameters.AddWithValue("@AdditionalRotation", additionalRotation);
                command.Parameters.AddWithValue("@IsInverted", isInverted);
                command.Parameters.AddWithValue("@Gamma", gamma);
                command.Parameters.AddWithValue("@Contrast", contrast);
                command.Parameters.AddWithValue("@BlackLevel", blackLevel);
                command.Parameters.AddWithValue("@WhiteLevel", whiteLevel);
                // Null text becomes DBNull.Value, so the column holds SQL NULL instead of the
                // parameter being treated as having no value.
                command.Parameters.AddWithValue("@Annotations", annotations as object ?? DBNull.Value);
                command.Parameters.AddWithValue("@CalibrationLine", calibrationLine as object ?? DBNull.Value);
                // calibrationValue and calibratedPixelSize are double?, so the same boxing rule
                // applies and null becomes SQL NULL.
                command.Parameters.AddWithValue("@CalibrationValue", calibrationValue as object ?? DBNull.Value);
                command.Parameters.AddWithValue("@CalibratedPixelSize", calibratedPixelSize as object ?? DBNull.Value);
                command.Parameters.AddWithValue("@Measurements", measurements as object ?? DBNull.Value);
                command.Parameters.AddWithValue("@IsHidden", isHidden);
                command.Parameters.AddWithValue("@IsDeleted", isDeleted);

                // The same split as the other inserts: plain execution where the id came from the
                // sequence, a scalar read for the VistaDB identity.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    newExamImageId = Convert.ToInt64(command.ExecuteScalar());
                }

                command.Dispose();
                connection.Close();

                return newExamImageId;
            }            
        }

        /// <summary>
        /// Reads through a DataSet and takes Rows[0], so the id must exist. With no matching row,
        /// Rows[0] throws IndexOutOfRangeException, and a NULL OrganizationID fails the int unbox.
        /// </summary>
        public static int GetOrganizationIdForExamImage(long examImageId)
        {
            using (var connection = GetConnection())
            {   
                using (var adapter = 
                    GetDataAdapter("SELECT OrganizationID FROM ExamImage WHERE ExamImageID = @ExamImageId", connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamImageId", examImageId);
                    
                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        return (int)dataSet.Tables[0].Rows[0]["OrganizationID"];
                    }
                }
            }
        }

        /// <summary>
        /// Collects the teeth of every non-hidden image in the exam; deleted rows are not filtered
        /// out. It then sorts the values and removes duplicates. Rows '3,5' and '5,8' give 3, 5, 5,
        /// 8 after sorting and 3, 5, 8 after Distinct.
        /// </summary>
        public static int[] GetToothNumbersForExamImages(long examId)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT ToothNumbers FROM ExamImage WHERE ExamID = @ExamId AND IsHidden = 0" :
                "SELECT ToothNumbers FROM ExamImage WHERE ExamID = @ExamId AND IsHidden = 'false'";
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);
                        var toothList = new List<int>();
                        foreach (DataRow row in dataSet.Tables[0].Rows)
                        {
                            // Each row is parsed with the same FromStringToIntArray used by the
                            // ToothNumbers property, so both return the same teeth for a row.
                            toothList.AddRange(((string)row["ToothNumbers"]).FromStringToIntArray());
                        }

                        // Sorting comes before Distinct, and Distinct keeps its input's order of
                        // first occurrences, so the result stays ascending.
                        toothList.Sort();
                        return toothList.Distinct().ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Counts the exam's non-deleted images, hidden ones included. Convert.ToInt32 accepts
        /// whichever integer type COUNT(*) returns.
        /// </summary>
        public static int GetNonDeletedExamImageCountForExam(long examId)
        {
            var query = DataStore.DataProvider == DataProvider.MSSQL ?
                "SELECT COUNT(*) FROM ExamImage WHERE ExamID = @ExamId AND IsDeleted = 0" :
                "SELECT COUNT(*) FROM ExamImage WHERE ExamID = @ExamId AND IsDeleted = 'false'";

            using (var connection = GetConnection())
            {
                using (var command = GetCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@ExamId", examId);

                    connection.Open();

                    var result = Convert.ToInt32(command.ExecuteScalar());

                    connection.Close();

                    return result;
                }
            }
        }

        /// <summary>
        /// Counts the exam's images whose hidden and deleted flags are both clear.
        /// </summary>
        public static int GetNonHiddenNonDeletedExamImageCountForExam(long examId)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("SELECT COUNT(*) FROM ExamImage WHERE ExamID = @ExamId AND IsHidden = 'false' AND IsDeleted = 'false'", connection))
                {
                    command.Parameters.AddWithValue("@ExamId", examId);

                    connection.Open();

                    var result = Convert.ToInt32(command.ExecuteScalar());

                    connection.Close();

                    return result;
                }
            }
        }

        /// <summary>
        /// Counts the exam's images whose ToothNumbers is the empty string, with no hidden or
        /// deleted filter. A NULL ToothNumbers does not compare equal to '' and is not counted.
        /// </summary>
        public static int GetExamImageWithoutTeethCountForExam(long examId)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("SELECT COUNT(*) FROM ExamImage WHERE ExamID = @ExamId AND ToothNumbers = ''", connection))
                {
                    command.Parameters.AddWithValue("@ExamId", examId);

                    connection.Open();

                    var result = Convert.ToInt32(command.ExecuteScalar());

                    connection.Close();

                    return result;
                }
            }
        }

        /// <summary>
        /// A patient's images in an inclusive date range, optionally narrowed to one exam, newest
        /// first. Paging applies only when both pageNumber and pageSize are given; if either is
        /// null, every matching id is returned.
        /// </summary>
        public static IEnumerable<long> GetExamImageByPatientId(long patientId, long? examId, DateTime minimumDate, DateTime maximumDate, int? pageNumber, int? pageSize)
        {
            var allTypesQuery = "SELECT ExamImageID FROM ExamImage WHERE PatientID = @PatientId ";

            if (examId != null)
            {
                allTypesQuery += "AND ExamID = @ExamId ";
            }

            allTypesQuery += "AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate ";

            var usePagination = pageNumber != null && pageSize != null;

            if (usePagination)
            {
                // Both branches keep ORDER BY AcquisitionDate DESC, so paged and unpaged calls
                // return the same order. OFFSET/FETCH needs that ORDER BY in order to be valid.
                allTypesQuery += "ORDER BY AcquisitionDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";
            }
            else
            {
                allTypesQuery += "ORDER BY AcquisitionDate DESC";
            }
            
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(allTypesQuery, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

                    if (examId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@ExamId", (long) examId);
                    }

                    adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);

                    if (usePagination)
                    {
                        // pageNumber is 1-based. Page 2 of size 10 gives offset 10 and fetches
                        // rows 11 to 20 of the newest-first list. The casts are safe because
                        // usePagination guaranteed both values are present.
                        adapter.SelectCommand.Parameters.AddWithValue("@Offset", ((int)pageNumber - 1) * (int)pageSize);
                        adapter.SelectCommand.Parameters.AddWithValue("@Fetch", (int)pageSize);
                    }
                    
                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Counts what GetExamImageByPatientId would return without paging; the WHERE clause is
        /// built from the same text. For example, 45 matching rows with a page size of 10 need 5
        /// pages. The two methods must change together, or that page arithmetic goes wrong.
        /// </summary>
        public static int GetExamImageTotalByPatientId(long patientId, long? examId, DateTime minimumDate, DateTime maximumDate)
        {
            int result;

            var query = "SELECT COUNT(*) FROM ExamImage WHERE PatientID = @PatientId ";

            if (examId != null)
            {
                query += "AND ExamID = @ExamId ";
            }

            query += "AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate";

            using (var connection = GetConnection())
            {
                using (var command = GetCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@PatientId", patientId);

                    if (examId != null)
                    {
                        command.Parameters.AddWithValue("@ExamId", (long) examId);
                    }

                    command.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    command.Parameters.AddWithValue("@MaximumDate", maximumDate);

                    connection.Open();

                    result = Convert.ToInt32(command.ExecuteScalar());

                    connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// A patient's images in category ids 1, 7 and 3 within an inclusive date range that have
        /// no ExamImageAIAnalysis row for the AI provider bound below. An optional location filter
        /// narrows the list. Hidden and deleted images are not excluded, and no order is imposed.
        /// </summary>
        public static IEnumerable<long> GetExamImagesForPearlHistoricalAnalysis(long patientId, long? locationId, DateTime minimumDate, DateTime maximumDate)
        {
            var query = "SELECT e.ExamImageID FROM ExamImage e WHERE e.PatientID = @PatientId " +
                "AND e.ImageCategoryID IN (1,7,3) " +
                "AND e.AcquisitionDate >= @MinimumDate AND e.AcquisitionDate <= @MaximumDate " +
                "AND NOT EXISTS (SELECT 1 FROM ExamImageAIAnalysis eia WHERE eia.ExamImageID = e.ExamImageID AND eia.AIProviderID = @PearlProviderId)";
            // The location condition is appended after the NOT EXISTS subquery, so it applies to
            // the outer ExamImage row e.
            if (locationId != null)
            {
                query += " AND e.LocationID = @LocationId";
            }

            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                    adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                    // The provider enum is bound as a short to compare with AIProviderID in the
                    // subquery.
                    adapter.SelectCommand.Parameters.AddWithValue("@PearlProviderId", (short)AIProvider.PearlClinical);
                    if (locationId != null)
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@LocationId", (long)locationId);
                    }

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        var examImageIds = new long[dataSet.Tables[0].Rows.Count];

                        for (var i = 0; i < examImageIds.Length; i++)
                        {
                            examImageIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamImageID"];
                        }

                        return examImageIds;
                    }
                }
            }
        }

        /// <summary>
        /// Moves one image to another patient by rewriting PatientID only; ExamID is left as it
        /// was. Like the other Set methods, it ignores the affected-row count, so an unknown id
        /// changes nothing and raises no error.
        /// </summary>
        public static void SetPatientIdForExamImage(long examImageId, long patientId)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET PatientID = @PatientId WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@PatientId", patientId);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }                
        }

        /// <summary>
        /// Writes both values in a single UPDATE, so gamma and contrast always change together.
        /// </summary>
        public static void SetGammaContrastForExamImage(long examImageId, double gamma, int contrast)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET Gamma = @Gamma, Contrast = @Contrast WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@Gamma", gamma);
                    command.Parameters.AddWithValue("@Contrast", contrast);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// The levels are bound as short, the same type the BlackLevel and WhiteLevel properties
        /// unbox.
        /// </summary>
        public static void SetBlackWhiteLevels(long examImageId, short blackLevel, short whiteLevel)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET BlackLevel = @BlackLevel, WhiteLevel = @WhiteLevel WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@BlackLevel", blackLevel);
                    command.Parameters.AddWithValue("@WhiteLevel", whiteLevel);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }            
        }

        /// <summary>
        /// Binds the value as passed. Reads relabel the stored value as UTC, so passing a UTC time
        /// is what lets it come back unchanged.
        /// </summary>
        public static void SetAcquisitionDate(long examImageId, DateTime acquisitionDate)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET AcquisitionDate = @AcquisitionDate WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@AcquisitionDate", acquisitionDate);

                    connection.Open();
                    
                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Applies several view settings in one UPDATE: rotation, filter, flip, mirror, extra
        /// rotation, inversion and the three text fields. Null text is written as SQL NULL, so
        /// passing null clears a field instead of leaving it as it was.
        /// </summary>
        public static void SetOneClickForExamImage(long examImageId, Rotation rotation, Filter filter, bool isFlipped, bool isMirrored, short additionalRotation,
             bool isInverted, string annotations, string measurements, string calibrationLine)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET RotationID = @RotationId, FilterID = @FilterId, IsFlipped = @IsFlipped, IsMirrored = @IsMirrored, " +
                    "AdditionalRotation = @AdditionalRotation, IsInverted = @IsInverted, Annotations = @Annotations, Measurements = @Measurements, " +
                    "CalibrationLine = @CalibrationLine WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@RotationId", (short)rotation);
                    command.Parameters.AddWithValue("@FilterId", (short)filter);
                    command.Parameters.AddWithValue("@IsFlipped", isFlipped);
                    command.Parameters.AddWithValue("@IsMirrored", isMirrored);
                    command.Parameters.AddWithValue("@AdditionalRotation", additionalRotation);
                    command.Parameters.AddWithValue("@IsInverted", isInverted);
                    command.Parameters.AddWithValue("@Annotations", annotations as object ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Measurements", measurements as object ?? DBNull.Value);
                    command.Parameters.AddWithValue("@CalibrationLine", calibrationLine as object ?? DBNull.Value);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Changes only the four transform columns and leaves rotation, filter and the text fields
        /// untouched, unlike SetOneClickForExamImage.
        /// </summary>
        public static void SetFlipMirrorAdditionalRotationInvertForExamImage(long examImageId, bool isFlipped, bool isMirrored, short additionalRotation, bool isInverted)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET IsFlipped = @IsFlipped, IsMirrored = @IsMirrored, AdditionalRotation = @AdditionalRotation, " +
                    "IsInverted = @IsInverted WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@IsFlipped", isFlipped);
                    command.Parameters.AddWithValue("@IsMirrored", isMirrored);
                    command.Parameters.AddWithValue("@AdditionalRotation", additionalRotation);
                    command.Parameters.AddWithValue("@IsInverted", isInverted);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }        

        /// <summary>
        /// A null argument writes SQL NULL, which clears any existing annotations.
        /// </summary>
        public static void SetAnnotationsForExamImage(long examImageId, string annotations)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET Annotations = @Annotations WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@Annotations", annotations as object ?? DBNull.Value);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Writes the three calibration columns together. The two numbers are non-nullable here, so
        /// this method can set calibration values but cannot reset them to NULL; AddExamImage can
        /// store them as NULL.
        /// </summary>
        public static void SetCalibrationForExamImage(long examImageId, string calibrationLine, double calibrationValue, double calibratedPixelSize)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET CalibrationLine = @CalibrationLine, CalibrationValue = @CalibrationValue, CalibratedPixelSize = @CalibratedPixelSize WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@CalibrationLine", calibrationLine as object ?? DBNull.Value);
                    command.Parameters.AddWithValue("@CalibrationValue", calibrationValue);
                    command.Parameters.AddWithValue("@CalibratedPixelSize", calibratedPixelSize);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// A null argument writes SQL NULL and clears the stored measurements.
        /// </summary>
        public static void SetMeasurementsForExamImage(long examImageId, string measurements)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET Measurements = @Measurements WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@Measurements", measurements as object ?? DBNull.Value);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Changes only the flag. The row stays in place, and the hidden and visible id lists
        /// reflect the change on their next query.
        /// </summary>
        public static void SetIsHiddenForExamImage(long examImageId, bool isHidden)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET IsHidden = @IsHidden WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@IsHidden", isHidden);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Sets the flag that the non-deleted queries filter on and leaves the row in place;
        /// passing false restores the image to those lists. DeleteExamImage removes the row
        /// instead.
        /// </summary>
        public static void SetIsDeletedForExamImage(long examImageId, bool isDeleted)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET IsDeleted = @IsDeleted WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@IsDeleted", isDeleted);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Changes TemplateIndex alone. SetTemplateIndexTransformation changes it together with
        /// orientation and the text fields.
        /// </summary>
        public static void SetTemplateIndexForExamImage(long examImageId, int templateIndex)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET TemplateIndex = @TemplateIndex WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@TemplateIndex", templateIndex);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }           
        }

        /// <summary>
        /// Rewrites TemplateIndex, rotation, mirror, flip and the three text fields in one
        /// statement, so they change together. Null text becomes SQL NULL.
        /// </summary>
        public static void SetTemplateIndexTransformation(long examImageId, int templateIndex, Rotation rotation, bool isMirrored, bool isFlipped, string annotations, string measurements, string calibrationLine)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET TemplateIndex = @TemplateIndex, RotationID = @RotationId, IsMirrored = @IsMirrored, IsFlipped = @IsFlipped, Annotations = @Annotations, Measurements = @Measurements, CalibrationLine = @CalibrationLine WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@TemplateIndex", templateIndex);
                    command.Parameters.AddWithValue("@RotationId", (short)rotation);
                    command.Parameters.AddWithValue("@IsMirrored", isMirrored);
                    command.Parameters.AddWithValue("@IsFlipped", isFlipped);
                    command.Parameters.AddWithValue("@Annotations", annotations as object ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Measurements", measurements as object ?? DBNull.Value);
                    command.Parameters.AddWithValue("@CalibrationLine", calibrationLine as object ?? DBNull.Value);
                    
                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Replaces the whole tooth list. The value goes through FromIntArrayToString like the
        /// inserts, so the tooth queries see it in the same comma-separated form.
        /// </summary>
        public static void SetTeethForExamImage(long examImageId, int[] toothNumbers)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImage SET ToothNumbers = @ToothNumbers WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@ToothNumbers", toothNumbers.FromIntArrayToString());
                    
                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Removes the row itself, unlike SetIsDeletedForExamImage. Rows in other tables that refer
        /// to the image, such as grades or justifications, are not touched here.
        /// </summary>
        public static void DeleteExamImage(long examImageId)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("DELETE FROM ExamImage WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    connection.Open();

                    command.ExecuteNonQuery();

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Deletes all teh exam images for a patient and returns the number of exam images deleted
        /// </summary>
        /// <param name="patientId"></param>
        /// <returns></returns>
        public static int DeleteExamImagesForPatient(long patientId)
        {
            // Unlike most methods here, the connection is opened before the command is created.
            // The count is declared outside the using blocks so it can be returned after they
            // close.
            int affectedRows;
            using (var connection = GetConnection())
            {
                connection.Open();
                // Removes every image row of the patient, whatever its hidden and deleted flags
                // are. Other tables are not touched here.
                using (var command = GetCommand("DELETE FROM ExamImage WHERE PatientId = @patientId", connection))
                {
                    command.Parameters.AddWithValue("@patientId", patientId);

                    affectedRows = command.ExecuteNonQuery();
                }
                connection.Close();
            }

            return affectedRows;
        }
        
        /// <summary>
        /// COUNT(1) counts the matching rows, so any non-zero count means the id exists.
        /// </summary>
        public static bool DoesExamImageExist(long examImageId)
        {
            using (var connection = GetConnection())
            {
                using (var command = GetCommand("SELECT COUNT(1) FROM ExamImage WHERE ExamImageID = @ExamImageId", connection))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    connection.Open();

                    var result = Convert.ToInt32(command.ExecuteScalar());

                    connection.Close();

                    return result != 0;
                }
            }
        }
    }
}
