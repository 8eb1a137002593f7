/*
 * Maps the Exam table to C#: each instance exposes one exam's columns through typed read-only
 * properties over the base class's DataRow, and the static methods run standalone queries and
 * updates against the same table. Every static method gets a DataStore.LockedConnection from
 * GetConnection and binds all caller values as parameters. Command-based methods open and close
 * that connection themselves, while adapter-based methods leave that to Fill. List queries return
 * plain arrays of ExamID values rather than Exam objects, so callers build instances with the
 * constructor when they need column data. AddExam and two filters branch on
 * DataStore.DataProvider, because ID generation and boolean literals differ between the supported
 * databases.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Instance members read from DataRow, which the base class fills using TableName,
    /// PrimaryKeyName and the id passed to the constructor.
    /// </summary>
    public class Exam : TableRowBase
    {
        /// <summary>
        /// The id is handed to the base class unchanged, and ExamId returns the same stored value.
        /// </summary>
        public Exam(long id) : base(id) { }

        public long ExamId => Id;

        /// <summary>
        /// A direct unboxing cast, so the column must come back as exactly Int32; a DBNull or a
        /// differently sized integer throws InvalidCastException.
        /// </summary>
        public int OrganizationId => (int) DataRow["OrganizationID"];

        /// <summary>
        /// Same direct-cast rule as OrganizationId, but the column must be Int64 here.
        /// </summary>
        public long LocationId => (long) DataRow["LocationID"];

        public long OnlineUserId => (long) DataRow["OnlineUserID"];

        public long ProviderId => (long) DataRow["ProviderID"];

        public long PatientId => (long) DataRow["PatientID"];

        /// <summary>
        /// Convert.ToInt16 accepts any numeric column type before the enum cast, and a stored
        /// number with no matching ExamCategory member still converts without error.
        /// </summary>
        public ExamCategory ExamCategory => (ExamCategory) Convert.ToInt16(DataRow["ExamCategoryID"]);

        /// <summary>
        /// Same conversion as ExamCategory: a Template value with no matching member is kept as a
        /// raw number rather than rejected.
        /// </summary>
        public Template Template => (Template) Convert.ToInt16(DataRow["TemplateID"]);

        /// <summary>
        /// A nullable column, so null is passed as the fallback instead of throwing on DBNull like
        /// the direct casts do.
        /// </summary>
        public long? CustomTemplateId => GetColumnData<long?>("CustomTemplateID", null);

        public string Name => (string) DataRow["Name"];

        /// <summary>
        /// Empty string is the fallback here, so callers never see null for the procedure code.
        /// </summary>
        public string ProcedureCode => GetColumnData<string>("ProcedureCode", string.Empty);

        /// <summary>
        /// SpecifyKind only relabels the value and does no conversion: a stored 14:00 stays 14:00
        /// with Kind set to Utc, so the column must already hold UTC for this to be correct.
        /// </summary>
        public DateTime ExamDate => DateTime.SpecifyKind((DateTime) DataRow["ExamDate"], DateTimeKind.Utc);

        public string Timezone => (string) DataRow["Timezone"];

        public bool IsDeleted => (bool) DataRow["IsDeleted"];

        /// <summary>
        /// Table name the base class uses when it loads this row.
        /// </summary>
        protected override string TableName => "Exam";

        /// <summary>
        /// Key column the base class matches against the constructor's id.
        /// </summary>
        protected override string PrimaryKeyName => "ExamID";

        public static bool DoesExamExist(long examId)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbCommand dbCommand = GetCommand("SELECT COUNT(1) FROM Exam WHERE ExamID = @ExamId", lockedConnection))
            {
                dbCommand.Parameters.AddWithValue("@ExamId", examId);
                // The command needs an open connection before ExecuteScalar, so Open is called
                // explicitly after the parameter is bound.
                lockedConnection.Open();
                int count = Convert.ToInt32(dbCommand.ExecuteScalar());
                lockedConnection.Close();
                return count != 0;
            }
        }

        /// <summary>
        /// Counts every row, including exams whose IsDeleted flag is set.
        /// </summary>
        public static bool DoExamsExist()
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbCommand dbCommand = GetCommand("SELECT COUNT(*) FROM Exam", lockedConnection))
            {
                lockedConnection.Open();
                int count = Convert.ToInt32(dbCommand.ExecuteScalar());
                lockedConnection.Close();
                return count != 0;
            }
        }

        /// <summary>
        /// Returns one row per distinct combination of patient ID, names and birth date among
        /// patients with at least one exam, deleted exams included. The rows come from the DataSet
        /// filled inside this method.
        /// </summary>
        public static IEnumerable<DataRow> GetPatientsWithExams()
        {
            const string query = "SELECT DISTINCT Exam.PatientID, Patient.FirstName, Patient.LastName, Patient.DateOfBirth FROM Exam INNER JOIN Patient ON Exam.PatientID = Patient.PatientID";
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbDataAdapter dbDataAdapter = GetDataAdapter(query, lockedConnection))
            using (DataSet dataSet = new DataSet())
            {
                // No Open call: DbDataAdapter.Fill opens a closed connection itself and closes it
                // again afterwards.
                dbDataAdapter.Fill(dataSet);
                return dataSet.Tables[0].Rows.Cast<DataRow>();
            }
        }

        /// <summary>
        /// No ordering and no IsDeleted filter, so deleted exams are included and the order is
        /// whatever the database returns.
        /// </summary>
        public static IEnumerable<long> GetExamsByPatientId(long patientId)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbDataAdapter dbDataAdapter = GetDataAdapter("SELECT ExamID FROM Exam WHERE PatientID = @PatientId", lockedConnection))
            {
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                using (DataSet dataSet = new DataSet())
                {
                    dbDataAdapter.Fill(dataSet);
                    // The array is sized from the row count, so a patient with no exams yields an
                    // empty array rather than null.
                    long[] result = new long[dataSet.Tables[0].Rows.Count];
                    for (int i = 0; i < result.Length; i++)
                        result[i] = (long) dataSet.Tables[0].Rows[i]["ExamID"];
                    return result;
                }
            }
        }

        /// <summary>
        /// Returns one page of a patient's exam IDs, newest first, limited to exams dated within
        /// both bounds inclusive. For example, pageNumber 3 with pageSize 20 gives offset 40 and
        /// fetch 20, which returns the 41st to 60th matching rows.
        /// </summary>
        public static IEnumerable<long> GetExamDataByPatientId(long patientId, DateTime minimumDate, DateTime maximumDate, int? pageNumber, int? pageSize)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbDataAdapter dbDataAdapter = GetDataAdapter("SELECT ExamID FROM Exam WHERE PatientID = @PatientId AND ExamDate >= @MinimumDate AND ExamDate <= @MaximumDate ORDER BY ExamDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY", lockedConnection))
            {
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                // Page numbers count from 1, so page 1 has offset 0. If either value is null, the
                // lifted arithmetic yields null, bound as SQL NULL.
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@Offset", (object)((pageNumber - 1) * pageSize) ?? DBNull.Value);
                // The fetch count is the page size, bound as DBNull when the caller passes no
                // size.
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@Fetch", (object)pageSize ?? DBNull.Value);
                using (DataSet dataSet = new DataSet())
                {
                    dbDataAdapter.Fill(dataSet);
                    long[] result = new long[dataSet.Tables[0].Rows.Count];
                    for (int i = 0; i < result.Length; i++)
                        result[i] = (long) dataSet.Tables[0].Rows[i]["ExamID"];
                    return result;
                }
            }
        }

        /// <summary>
        /// Uses the same patient and inclusive date filter as GetExamDataByPatientId, so callers
        /// can derive the page count: 45 matching exams at pageSize 20 means 3 pages, the last
        /// holding 5.
        /// </summary>
        public static int GetExamTotalByPatientId(long patientId, DateTime minimumDate, DateTime maximumDate)
        {
            int examTotal;
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbCommand dbCommand = GetCommand("SELECT COUNT(*) FROM Exam WHERE PatientID = @PatientId AND ExamDate >= @MinimumDate AND ExamDate <= @MaximumDate", lockedConnection))
            {
                dbCommand.Parameters.AddWithValue("@PatientId", patientId);
                dbCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                dbCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                lockedConnection.Open();
                examTotal = Convert.ToInt32(dbCommand.ExecuteScalar());
                lockedConnection.Close();
            }

            return examTotal;
        }

        public static IEnumerable<long> GetNonHiddenExamsByPatientId(long patientId)
        {
            // The IsDeleted comparison literal depends on the provider: MSSQL compares with 0 and
            // the others with the string 'false'. Results are ordered newest first.
            string query = DataStore.DataProvider == DataProvider.MSSQL ? "SELECT ExamID FROM Exam WHERE PatientID = @PatientId AND IsDeleted = 0 ORDER BY ExamDate DESC" : "SELECT ExamID FROM Exam WHERE PatientID = @PatientId AND IsDeleted = 'false' ORDER BY ExamDate DESC";
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbDataAdapter dbDataAdapter = GetDataAdapter(query, lockedConnection))
            {
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                using (DataSet dataSet = new DataSet())
                {
                    dbDataAdapter.Fill(dataSet);
                    long[] result = new long[dataSet.Tables[0].Rows.Count];
                    for (int i = 0; i < result.Length; i++)
                        result[i] = (long) dataSet.Tables[0].Rows[i]["ExamID"];
                    return result;
                }
            }
        }

        /// <summary>
        /// Joins ExamImage, so exams without images never appear, and DISTINCT collapses an exam
        /// with several images into one row.
        /// </summary>
        public static IEnumerable<long> GetAttachableExamsByPatientId(long patientId)
        {
            // ExamDate is selected alongside ExamID because ORDER BY under DISTINCT needs the
            // sorted column in the select list. AND binds tighter than OR, so the filter admits
            // categories 2 to 5 with any image, or categories 6 and 7 only when Image_FormatID is
            // 1 or 2.
            const string query = "SELECT DISTINCT Exam.ExamID, ExamDate FROM Exam INNER JOIN ExamImage ON Exam.ExamID = ExamImage.ExamID WHERE Exam.PatientID = @PatientId AND Exam.IsDeleted = 'false' AND (ExamCategoryID IN (2,3,4,5) OR ExamCategoryID IN (6,7) AND Image_FormatID IN (1,2)) ORDER BY ExamDate DESC";
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbDataAdapter dbDataAdapter = GetDataAdapter(query, lockedConnection))
            {
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                using (DataSet dataSet = new DataSet())
                {
                    dbDataAdapter.Fill(dataSet);
                    long[] result = new long[dataSet.Tables[0].Rows.Count];
                    for (int i = 0; i < result.Length; i++)
                        result[i] = (long) dataSet.Tables[0].Rows[i]["ExamID"];
                    return result;
                }
            }
        }

        /// <summary>
        /// Binds the DateTime exactly as passed, with no Kind conversion, and an unknown ExamID
        /// updates nothing without raising an error.
        /// </summary>
        public static void SetExamDate(long examId, DateTime examDate)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbCommand dbCommand = GetCommand("UPDATE Exam SET ExamDate = @ExamDate WHERE ExamID = @ExamId", lockedConnection))
            {
                dbCommand.Parameters.AddWithValue("@ExamId", examId);
                dbCommand.Parameters.AddWithValue("@ExamDate", examDate);
                lockedConnection.Open();
                dbCommand.ExecuteNonQuery();
                lockedConnection.Close();
            }
        }

        /// <summary>
        /// Overwrites only the Name column, and no row-count check is made, so a missing exam
        /// passes silently.
        /// </summary>
        public static void SetExamName(long examId, string name)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbCommand dbCommand = GetCommand("UPDATE Exam SET Name = @Name WHERE ExamID = @ExamId", lockedConnection))
            {
                dbCommand.Parameters.AddWithValue("@ExamId", examId);
                dbCommand.Parameters.AddWithValue("@Name", name);
                lockedConnection.Open();
                dbCommand.ExecuteNonQuery();
                lockedConnection.Close();
            }
        }

        /// <summary>
        /// Only flips the IsDeleted flag and keeps the row, unlike DeleteExam which removes it.
        /// </summary>
        public static void SetIsDeletedForExam(long examId, bool isDeleted)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbCommand dbCommand = GetCommand("UPDATE Exam SET IsDeleted = @IsDeleted WHERE ExamID = @ExamId", lockedConnection))
            {
                dbCommand.Parameters.AddWithValue("@ExamId", examId);
                dbCommand.Parameters.AddWithValue("@IsDeleted", isDeleted);
                lockedConnection.Open();
                dbCommand.ExecuteNonQuery();
                lockedConnection.Close();
            }
        }

        /// <summary>
        /// Moves an exam to another patient by rewriting only its PatientID column.
        /// </summary>
        public static void SetPatientIdForExam(long examId, long patientId)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbCommand dbCommand = GetCommand("UPDATE Exam SET PatientID = @PatientId WHERE ExamID = @ExamId", lockedConnection))
            {
                dbCommand.Parameters.AddWithValue("@ExamId", examId);
                dbCommand.Parameters.AddWithValue("@PatientId", patientId);
                lockedConnection.Open();
                dbCommand.ExecuteNonQuery();
                lockedConnection.Close();
            }
        }

        /// <summary>
        /// Overload of GetExamsByPatientId that also filters by category and excludes deleted
        /// exams, using the same provider-specific IsDeleted literal as
        /// GetNonHiddenExamsByPatientId.
        /// </summary>
        public static IEnumerable<long> GetExamsByPatientId(long patientId, ExamCategory examCategory)
        {
            string query = DataStore.DataProvider == DataProvider.MSSQL ? "SELECT ExamID FROM Exam WHERE PatientID = @PatientId AND ExamCategoryID = @ExamCategoryId AND IsDeleted = 0 ORDER BY ExamDate DESC" : "SELECT ExamID FROM Exam WHERE PatientID = @PatientId AND ExamCategoryID = @ExamCategoryId AND IsDeleted = 'false' ORDER BY ExamDate DESC";
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbDataAdapter dbDataAdapter = GetDataAdapter(query, lockedConnection))
            {
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                // Bound as short, the same width the ExamCategory property reads back through
                // Convert.ToInt16.
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@ExamCategoryId", (short) examCategory);
                using (DataSet dataSet = new DataSet())
                {
                    dbDataAdapter.Fill(dataSet);
                    long[] result = new long[dataSet.Tables[0].Rows.Count];
                    for (int i = 0; i < result.Length; i++)
                        result[i] = (long) dataSet.Tables[0].Rows[i]["ExamID"];
                    return result;
                }
            }
        }

        public static long AddExam(int organizationId, long locationId, long onlineUserId, long providerId, long patientId, ExamCategory examCategory, string procedureCode, long? customTemplateId, Template template, string name, DateTime? examDate, string timezone)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            {
                lockedConnection.Open();
                DbCommand dbCommand;
                // Placeholder that the sequence read or the VistaDB ExecuteScalar overwrites,
                // while an unknown provider throws before any insert.
                long examId = -1;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        dbCommand = GetCommand("SELECT NEXT VALUE FOR seq_Exam", lockedConnection);
                        examId = Convert.ToInt64(dbCommand.ExecuteScalar());
                        // The sequence command is disposed before the variable is reused for the
                        // insert, so it does not leak.
                        dbCommand.Dispose();
                        // With no examDate the server's UTC time function is placed in the SQL
                        // text, which is why @ExamDate is only bound when a value exists.
                        string mssqlDateTimeString = examDate.HasValue ? "@ExamDate" : "GETUTCDATE()";
                        dbCommand = GetCommand("INSERT INTO Exam (ExamID, OrganizationID, LocationID, OnlineUserID, ProviderID, PatientID, ExamCategoryID, TemplateID, CustomTemplateID, Name, ProcedureCode, ExamDate, Timezone) VALUES (@ExamId, @OrganizationId, @LocationId, @OnlineUserId, @ProviderId, @PatientId, @ExamCategoryId, @TemplateId, @CustomTemplateId, @Name, @ProcedureCode, " + mssqlDateTimeString + ", @Timezone)", lockedConnection);
                        dbCommand.Parameters.AddWithValue("@ExamId", examId);
                        break;
                    case DataProvider.Postgresql:
                        dbCommand = GetCommand("SELECT nextval('seq_Exam')", lockedConnection);
                        examId = Convert.ToInt64(dbCommand.ExecuteScalar());
                        dbCommand.Dispose();
                        // PostgreSQL's now() takes the place of GETUTCDATE() when the caller gives
                        // no exam date.
                        string postgresqlDateTimeString = examDate.HasValue ? "@ExamDate" : "now()";
                        dbCommand = GetCommand("INSERT INTO Exam (ExamID, OrganizationID, LocationID, OnlineUserID, ProviderID, PatientID, ExamCategoryID, TemplateID, CustomTemplateID, Name, ProcedureCode, ExamDate, Timezone) VALUES (@ExamId, @OrganizationId, @LocationId, @OnlineUserId, @ProviderId, @PatientId, @ExamCategoryId, @TemplateId, @CustomTemplateId, @Name, @ProcedureCode, " + postgresqlDateTimeString + ", @Timezone)", lockedConnection);
                        dbCommand.Parameters.AddWithValue("@ExamId", examId);
                        break;
                    case DataProvider.VistaDB:
                        string vistaDbDateTimeString = examDate.HasValue ? "@ExamDate" : "GETUTCDATE()";
                        // No ExamID column is listed, and the trailing SELECT @@IDENTITY returns
                        // the generated key as the batch's scalar result.
                        dbCommand = GetCommand("INSERT INTO Exam (OrganizationID, LocationID, OnlineUserID, ProviderID, PatientID, ExamCategoryID, TemplateID, CustomTemplateID, Name, ProcedureCode, ExamDate, Timezone) VALUES (@OrganizationId, @LocationId, @OnlineUserId, @ProviderId, @PatientId, @ExamCategoryId, @TemplateId, @CustomTemplateId, @Name, @ProcedureCode, " + vistaDbDateTimeString + ", @Timezone); SELECT @@IDENTITY;", lockedConnection);
                        break;
                    default:
                        // Any provider other than the three handled throws here, before any
                        // parameters are bound or rows written.
                        throw new ArgumentOutOfRangeException();
                }

                // The shared parameters are bound after the switch because all three INSERT texts
                // use the same names.
                dbCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                dbCommand.Parameters.AddWithValue("@LocationId", locationId);
                dbCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                dbCommand.Parameters.AddWithValue("@ProviderId", providerId);
                dbCommand.Parameters.AddWithValue("@PatientId", patientId);
                dbCommand.Parameters.AddWithValue("@ExamCategoryId", (short) examCategory);
                dbCommand.Parameters.AddWithValue("@TemplateId", (short) template);
                // A null custom template is stored as SQL NULL, since AddWithValue needs DBNull
                // rather than a C# null for that.
                dbCommand.Parameters.AddWithValue("@CustomTemplateId", (object) customTemplateId ?? DBNull.Value);
                dbCommand.Parameters.AddWithValue("@Name", name);
                dbCommand.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object)DBNull.Value);
                // Bound only when the SQL text contains @ExamDate, which matches the branch choice
                // made inside the switch.
                if (examDate.HasValue)
                    dbCommand.Parameters.AddWithValue("@ExamDate", examDate.Value);
                dbCommand.Parameters.AddWithValue("@Timezone", timezone);
                // VistaDB has to run through ExecuteScalar to collect the identity from the batch,
                // while the other providers already know the ID and need no result.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                    dbCommand.ExecuteNonQuery();
                else
                    examId = Convert.ToInt64(dbCommand.ExecuteScalar());
                dbCommand.Dispose();
                lockedConnection.Close();
                return examId;
            }
        }

        /// <summary>
        /// Rewrites every editable column of one exam and returns the affected row count, which is
        /// 0 when no exam has that ID. The SET fragments and their parameter pairs are appended in
        /// step so that each clause has a matching value.
        /// </summary>
        public static int UpdateExam(long examId, int organizationId, long locationId, long onlineUserId, long providerId, long patientId, ExamCategory examCategory, string procedureCode, long? customTemplateId, Template template, string name, DateTime examDate, string timezone)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            {
                lockedConnection.Open();

                List<string> columnNames = new List<string>();
                List<(string, object)> columns = new List<(string, object)>();

                columnNames.Add("OrganizationID = @OrganizationId");
                columns.Add(("@OrganizationId", organizationId));
                columnNames.Add("LocationID = @LocationId");
                columns.Add(("@LocationId", locationId));
                columnNames.Add("OnlineUserID = @OnlineUserId");
                columns.Add(("@OnlineUserId", onlineUserId));
                columnNames.Add("ProviderID = @ProviderId");
                columns.Add(("@ProviderId", providerId));
                columnNames.Add("PatientID = @PatientId");
                columns.Add(("@PatientId", patientId));
                columnNames.Add("ExamCategoryID = @ExamCategoryId");
                columns.Add(("@ExamCategoryId", (short) examCategory));
                columnNames.Add("TemplateID = @TemplateId");
                columns.Add(("@TemplateId", (short) template));
                // CustomTemplateID is only included when a value is given, so passing null keeps
                // the stored value, whereas a null ProcedureCode clears that column.
                if (customTemplateId.HasValue)
                {
                    columnNames.Add("CustomTemplateID = @CustomTemplateId");
                    columns.Add(("@CustomTemplateId", customTemplateId.Value));
                }
                columnNames.Add("Name = @Name");
                columns.Add(("@Name", name));
                columnNames.Add("ProcedureCode = @ProcedureCode");
                columns.Add(("@ProcedureCode", procedureCode ?? (object)DBNull.Value));
                columnNames.Add("Timezone = @Timezone");
                columns.Add(("@Timezone", timezone));
                columnNames.Add("ExamDate = @ExamDate");
                columns.Add(("@ExamDate", examDate));

                // Only fixed clause strings are concatenated, giving for example "UPDATE Exam SET
                // OrganizationID = @OrganizationId, LocationID = @LocationId, ... WHERE ExamID =
                // @ExamId", while all values travel as parameters.
                DbCommand dbCommand = GetCommand("UPDATE Exam SET " + String.Join(", ", columnNames) + " WHERE ExamID = @ExamId", lockedConnection);
                foreach ((string parameterName, object value) in columns)
                    dbCommand.Parameters.AddWithValue(parameterName, value);
                // @ExamId is not in the columns list because it belongs to the WHERE clause, not
                // the SET list.
                dbCommand.Parameters.AddWithValue("@ExamId", examId);
                int result = dbCommand.ExecuteNonQuery();
                dbCommand.Dispose();
                lockedConnection.Close();

                return result;
            }
        }

        /// <summary>
        /// Reads a single column without building an Exam instance.
        /// </summary>
        public static int GetOrganizationIdForExam(long examId)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbDataAdapter dbDataAdapter = GetDataAdapter("SELECT OrganizationID FROM Exam WHERE ExamID = @ExamId", lockedConnection))
            {
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);
                using (DataSet dataSet = new DataSet())
                {
                    dbDataAdapter.Fill(dataSet);
                    // Rows[0] throws IndexOutOfRangeException when no exam has the ID, and the
                    // cast requires an Int32 column.
                    return (int) dataSet.Tables[0].Rows[0]["OrganizationID"];
                }
            }
        }

        public static long GetPatientIdForExam(long examId)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbDataAdapter dbDataAdapter = GetDataAdapter("SELECT PatientID FROM Exam WHERE ExamID = @ExamId", lockedConnection))
            {
                dbDataAdapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);
                using (DataSet dataSet = new DataSet())
                {
                    dbDataAdapter.Fill(dataSet);
                    // Same behavior as GetOrganizationIdForExam: a missing exam throws at Rows[0],
                    // and the column must be Int64.
                    return (long) dataSet.Tables[0].Rows[0]["PatientID"];
                }
            }
        }

        /// <summary>
        /// Physically removes the row whatever its IsDeleted flag is, and an unknown ID deletes
        /// nothing without error.
        /// </summary>
        public static void DeleteExam(long examId)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbCommand dbCommand = GetCommand("DELETE FROM Exam WHERE ExamID = @ExamId", lockedConnection))
            {
                dbCommand.Parameters.AddWithValue("@ExamId", examId);
                lockedConnection.Open();
                dbCommand.ExecuteNonQuery();
                lockedConnection.Close();
            }
        }

        /// <summary>
        /// Removes all of the patient's exams, soft-deleted ones included, and returns how many
        /// rows were deleted, which is 0 when the patient has none.
        /// </summary>
        public static int DeleteExamsForPatient(long patientId)
        {
            using (DataStore.LockedConnection lockedConnection = GetConnection())
            using (DbCommand dbCommand = GetCommand("DELETE FROM Exam WHERE PatientId = @patientId", lockedConnection))
            {
                dbCommand.Parameters.AddWithValue("@patientId", patientId);
                lockedConnection.Open();
                int result = dbCommand.ExecuteNonQuery();
                lockedConnection.Close();

                return result;
            }
        }

        // do not remove as it is required for reading legacy Galnezo App exam data
        public bool GetLegacyIsHiddenValue()
        {
            // A direct cast, so the column must be a non-null boolean; a row loaded without an
            // IsHidden column throws when this is read.
            return (bool) DataRow["IsHidden"];
        }
    }
}
