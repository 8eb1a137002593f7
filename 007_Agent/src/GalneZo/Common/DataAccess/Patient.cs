/*
 * Wraps one Patient row as read-only properties and provides static methods that run parameterized
 * SQL against the Patient table to check, insert, update, look up, search and delete patients.
 * Constructing a Patient loads its row once through TableRowBase, and the properties read that
 * cached row. Each static method gets its own connection and command from DataStore through the
 * base helpers and disposes them before returning. The inserts that generate an ID branch on
 * DataStore.DataProvider: MSSQL and Postgresql read the next value of seq_Patient first, and
 * VistaDB returns the identity from the insert itself. The lookups fill a DataSet and copy its
 * PatientID column into a long array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// The base constructor queries the row by ID before any Patient code runs, so a missing
    /// PatientID throws at construction, because the base reads Rows[0] of an empty table.
    /// </summary>
    public class Patient : TableRowBase
    {
        /// <summary>
        /// TableName and PrimaryKeyName are read during the base constructor, which works here
        /// because both overrides return constants and need no Patient state.
        /// </summary>
        public Patient(long id)
            : base(id) { }

        /// <summary>
        /// Exposes the ID passed to the constructor, not a value read back from the row.
        /// </summary>
        public long PatientId
        {
            get { return Id; }
        }

        /// <summary>
        /// Uses a direct cast rather than GetColumnData, so a NULL OrganizationID throws
        /// InvalidCastException instead of yielding a default.
        /// </summary>
        public int OrganizationId
        {
            get { return (int)DataRow["OrganizationID"]; }
        }

        /// <summary>
        /// Uses a direct cast like OrganizationId, unlike the optional name parts, which pass
        /// string.Empty as the fallback to GetColumnData.
        /// </summary>
        public string FirstName
        {
            get { return (string)DataRow["FirstName"]; }
        }

        public string MiddleName => GetColumnData<string>("MiddleName", string.Empty);

        public string LastName
        {
            get { return (string)DataRow["LastName"]; }
        }

        public string PreferredName => GetColumnData<string>("PreferredName", string.Empty);

        public string Title => GetColumnData<string>("Title", string.Empty);

        public string NameSuffix => GetColumnData<string>("NameSuffix", string.Empty);

        public string Gender => GetColumnData<string>("Gender", string.Empty);

        /// <summary>
        /// Null stays null. Otherwise the stored clock value is kept and only its Kind is set to
        /// Utc, so 00:00 read as Unspecified becomes 00:00 Utc and is not shifted by any time zone.
        /// </summary>
        public DateTime? DateOfBirth
        {
            get
            {
                var dateOfBirth = GetColumnData<DateTime?>("DateOfBirth", null);
                if (dateOfBirth.HasValue) dateOfBirth = DateTime.SpecifyKind(dateOfBirth.Value, DateTimeKind.Utc);
                return dateOfBirth;
            }
        }

        /// <summary>
        /// Both overrides are joined into the SQL text that the base class uses for loading and for
        /// SetColumnData, so they must match the real table and key column.
        /// </summary>
        protected override string TableName
        {
            get { return "Patient"; }
        }

        protected override string PrimaryKeyName
        {
            get { return "PatientID"; }
        }

        /// <summary>
        /// The -1 check returns false without touching the database, which matches the -1 that the
        /// generating AddPatient overloads start with. Otherwise any nonzero row count means the
        /// patient exists.
        /// </summary>
        public static bool DoesPatientExist(long patientId)
        {
            if (patientId == -1) return false;

            using (var conn = GetConnection())
            {
                using (var cmd = GetCommand("SELECT COUNT(1) FROM Patient WHERE PatientID = @PatientId", conn))
                {
                    cmd.Parameters.AddWithValue("@PatientId", patientId);
                    conn.Open();
                    var result = Convert.ToInt32(cmd.ExecuteScalar());
                    conn.Close();
                    return result != 0;
                }
            }
        }

        /// <summary>
        /// Inserts under an ID that the caller chooses, with no sequence or identity lookup, so the
        /// caller must ensure the ID is not already taken.
        /// </summary>
        public static void AddPatient(long patientId, int organizationId, string firstName, string middleName, string lastName, string preferredName, string title, string nameSuffix, string gender, DateTime? dateOfBirth)
        {
            using (var conn = GetConnection())
            {
                using (var cmd = GetCommand("INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, PreferredName, Title, NameSuffix, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @PreferredName, @Title, @NameSuffix, @Gender, @DateOfBirth)", conn))
                {
                    cmd.Parameters.AddWithValue("@PatientId", patientId);
                    cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                    cmd.Parameters.AddWithValue("@FirstName", firstName);
                    // A null optional string is bound as DBNull so that the column is stored as
                    // NULL. FirstName and LastName get no such substitution.
                    cmd.Parameters.AddWithValue("@MiddleName", middleName ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@LastName", lastName);
                    cmd.Parameters.AddWithValue("@PreferredName", preferredName ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Title", title ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@NameSuffix", nameSuffix ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Gender", gender ?? (object)DBNull.Value);
                    // The conditional needs the object cast so that both branches share a type. A
                    // present date is bound as a plain DateTime, and its Kind is not sent to the
                    // database.
                    cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth != null ? dateOfBirth.Value : (object)DBNull.Value);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Inserts a full patient and returns the new PatientID. The connection is opened before
        /// the switch because the ID fetch and the insert must share it. Any provider outside the
        /// three cases throws ArgumentOutOfRangeException before anything is inserted.
        /// </summary>
        public static long AddPatient(int organizationId, string firstName, string middleName, string lastName, string preferredName, string title, string nameSuffix, string gender, DateTime? dateOfBirth)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                DbCommand cmd;
                // Every branch either overwrites this value or throws. VistaDB keeps -1 until the
                // ExecuteScalar further down replaces it.
                var patientId = -1L;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // The ID is taken from the sequence before the insert, so the insert binds
                        // it explicitly as @PatientId.
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_Patient", conn);
                        patientId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, PreferredName, Title, NameSuffix, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @PreferredName, @Title, @NameSuffix, @Gender, @DateOfBirth)", conn);
                        cmd.Parameters.AddWithValue("@PatientId", patientId);
                        break;

                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_Patient')", conn);
                        patientId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, PreferredName, Title, NameSuffix, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @PreferredName, @Title, @NameSuffix, @Gender, @DateOfBirth)", conn);
                        cmd.Parameters.AddWithValue("@PatientId", patientId);
                        break;

                    case DataProvider.VistaDB:
                        // The insert leaves out PatientID and appends SELECT @@IDENTITY, so one
                        // ExecuteScalar both inserts the row and returns the identity the database
                        // generated.
                        cmd = GetCommand("INSERT INTO Patient (OrganizationID, FirstName, MiddleName, LastName, PreferredName, Title, NameSuffix, Gender, DateOfBirth) VALUES (@OrganizationId, @FirstName, @MiddleName, @LastName, @PreferredName, @Title, @NameSuffix, @Gender, @DateOfBirth); SELECT @@IDENTITY;", conn);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // These parameters are bound after the switch because every branch's INSERT uses
                // the same names for them.
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@FirstName", firstName);
                cmd.Parameters.AddWithValue("@MiddleName", middleName ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@LastName", lastName);
                cmd.Parameters.AddWithValue("@PreferredName", preferredName ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Title", title ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@NameSuffix", nameSuffix ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Gender", gender ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth != null ? dateOfBirth.Value : (object)DBNull.Value);
                // This test must stay in step with the switch. Only VistaDB's batch returns the
                // new ID; the other providers already hold it from their sequence.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    patientId = Convert.ToInt64(cmd.ExecuteScalar());
                }

                // The command is disposed by hand because it is reassigned inside the switch and
                // so is not in a using block.
                cmd.Dispose();
                conn.Close();
                return patientId;
            }
        }

        /// <summary>
        /// Has the same flow as the fuller overload but leaves PreferredName, Title and NameSuffix
        /// out of the INSERT. It has no VistaDB case, so on VistaDB it throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static long AddPatient(int organizationId, string firstName, string middleName, string lastName, string gender, DateTime? dateOfBirth)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                DbCommand cmd;
                var patientId = -1L;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_Patient", conn);
                        patientId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Gender, @DateOfBirth)", conn);
                        cmd.Parameters.AddWithValue("@PatientId", patientId);
                        break;

                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_Patient')", conn);
                        patientId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Gender, @DateOfBirth)", conn);
                        cmd.Parameters.AddWithValue("@PatientId", patientId);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@FirstName", firstName);
                cmd.Parameters.AddWithValue("@MiddleName", middleName ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@LastName", lastName);
                cmd.Parameters.AddWithValue("@Gender", gender ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth != null ? dateOfBirth.Value : (object)DBNull.Value);
                cmd.ExecuteNonQuery();

                cmd.Dispose();
                conn.Close();
                return patientId;
            }
        }

        /// <summary>
        /// Overwrites every column except PatientID, including OrganizationID, so a null optional
        /// argument clears that column to NULL. The affected-row count is ignored, so an unknown ID
        /// changes nothing and is not reported.
        /// </summary>
        public static void UpdatePatient(long patientId, int organizationId, string firstName, string middleName, string lastName, string preferredName, string title, string nameSuffix, string gender, DateTime? dateOfBirth)
        {
            using (var conn = GetConnection()) {
                using (var cmd = GetCommand("UPDATE Patient SET OrganizationID = @OrganizationId, FirstName = @FirstName, MiddleName = @MiddleName, LastName = @LastName, PreferredName = @PreferredName, Title = @Title, NameSuffix = @NameSuffix, Gender = @Gender, DateOfBirth = @DateOfBirth WHERE PatientID = @PatientId", conn))
                {
                    cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                    cmd.Parameters.AddWithValue("@FirstName", firstName);
                    cmd.Parameters.AddWithValue("@MiddleName", middleName ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@LastName", lastName);
                    cmd.Parameters.AddWithValue("@PreferredName", preferredName ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Title", title ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@NameSuffix", nameSuffix ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Gender", gender ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth != null ? dateOfBirth.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@PatientId", patientId);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Updates only the names, gender and birth date, leaving OrganizationID, PreferredName,
        /// Title and NameSuffix as they were.
        /// </summary>
        public static void UpdatePatient(long patientId, string firstName, string middleName, string lastName, string gender, DateTime? dateOfBirth)
        {
            using (var conn = GetConnection())
            {
                using (var cmd = GetCommand("UPDATE Patient SET FirstName = @FirstName, MiddleName = @MiddleName, LastName = @LastName, Gender = @Gender, DateOfBirth = @DateOfBirth WHERE PatientID = @PatientId", conn))
                {
                    cmd.Parameters.AddWithValue("@FirstName", firstName);
                    cmd.Parameters.AddWithValue("@MiddleName", middleName ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@LastName", lastName);
                    cmd.Parameters.AddWithValue("@Gender", gender ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth != null ? dateOfBirth.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@PatientId", patientId);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Has no ORDER BY, so the order is whatever the database returns. An organization with no
        /// patients gives an empty array.
        /// </summary>
        public static IEnumerable<long> GetPatientsByOrganizationId(int organizationId)
        {
            using (var conn = GetConnection())
            {
                using (var cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId", conn))
                {
                    cmd.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                    using (var ds = new DataSet())
                    {
                        // Fill is called on a connection that was never opened; DbDataAdapter
                        // opens a closed connection for the fill and closes it again.
                        cmd.Fill(ds);
                        var patientIds = new long[ds.Tables[0].Rows.Count];
                        for (var i = 0; i < patientIds.Length; i++)
                        {
                            // Unboxing to long needs PatientID to come back as a 64-bit integer;
                            // any other boxed type makes this cast throw.
                            patientIds[i] = (long)ds.Tables[0].Rows[i]["PatientID"];
                        }
                        return patientIds;
                    }
                }
            }
        }

        /// <summary>
        /// Pages the IDs newest-first by descending PatientID. pageNumber is 1-based: page 3 with
        /// pageSize 20 gives Offset (3-1)*20 = 40, so the rows skip the first 40 and return the
        /// next 20.
        /// </summary>
        public static IEnumerable<long> GetPatientsByOrganizationId(int organizationId, int pageNumber, int pageSize)
        {
            using (var conn = GetConnection())
            {
                using (var cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId " +
                                                " ORDER BY PatientID DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY", conn))
                {
                    cmd.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                    cmd.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                    cmd.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                    using (var ds = new DataSet())
                    {
                        cmd.Fill(ds);
                        var patientIds = new long[ds.Tables[0].Rows.Count];
                        for (var i = 0; i < patientIds.Length; i++)
                        {
                            patientIds[i] = (long)ds.Tables[0].Rows[i]["PatientID"];
                        }
                        return patientIds;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the organization's IDs that have no row in ExternalPatient, in ascending order.
        /// Offset follows the 1-based formula, so page 2 with size 50 skips 50 rows.
        /// </summary>
        public static IEnumerable<long> GetUnlinkedPatientsByOrganizationId(int organizationId, int? pageNumber, int? pageSize)
        {
            using (var conn = GetConnection())
            {
                using (var cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND PatientID NOT IN (select PatientID from ExternalPatient)" +
                                                " ORDER BY PatientID ASC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY", conn))
                {
                    cmd.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                    // When either argument is null, the lifted arithmetic yields a null int?, bound
                    // as SQL NULL.
                    cmd.SelectCommand.Parameters.AddWithValue("@Offset", (object)((pageNumber - 1) * pageSize) ?? DBNull.Value);
                    cmd.SelectCommand.Parameters.AddWithValue("@Fetch", (object)pageSize ?? DBNull.Value);

                    using (var ds = new DataSet())
                    {
                        cmd.Fill(ds);
                        var patientIds = new long[ds.Tables[0].Rows.Count];
                        for (var i = 0; i < patientIds.Length; i++)
                        {
                            patientIds[i] = (long)ds.Tables[0].Rows[i]["PatientID"];
                        }
                        return patientIds;
                    }
                }
            }
        }

        /// <summary>
        /// Counts the same unlinked set as GetUnlinkedPatientsByOrganizationId but without paging,
        /// so callers can compute how many pages there are.
        /// </summary>
        public static int GetUnlinkedPatientsTotalByOrganizationId(int organizationId)
        {
            using (var conn = GetConnection())
            {
                using (var cmd = GetCommand("SELECT COUNT(*) FROM Patient WHERE OrganizationID = @OrganizationId AND PatientID NOT IN (select PatientID from ExternalPatient)", conn))
                {
                    cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                    conn.Open();
                    var total = Convert.ToInt32(cmd.ExecuteScalar());
                    conn.Close();
                    return total;
                }
            }
        }

        /// <summary>
        /// Returns the organization's IDs whose first or last name contains query. For example,
        /// "ann" matches "Joanne". A % or _ inside query is not escaped and works as a wildcard,
        /// and an empty query matches every non-NULL name.
        /// </summary>
        public static IEnumerable<long> GetPatientsForOrganizationByQuery(int organizationId, string query)
        {
            using (var conn = GetConnection())
            {
                // The connection is opened here, so Fill leaves it open, and it is closed
                // explicitly once the adapter is disposed.
                conn.Open();

                DbDataAdapter cmd;
                long[] pids;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        // On MSSQL and VistaDB the surrounding % signs are joined in SQL, so the
                        // raw query is bound. The same value goes into both parameters.
                        cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND (FirstName LIKE '%' + @FirstName + '%' OR LastName LIKE '%' + @LastName + '%')", conn);
                        cmd.SelectCommand.Parameters.AddWithValue("@FirstName", query);
                        cmd.SelectCommand.Parameters.AddWithValue("@LastName", query);
                        break;

                    case DataProvider.Postgresql:
                        // On Postgresql the % signs are added in C# and ILIKE makes the match
                        // case-insensitive.
                        cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND (FirstName ILIKE @FirstName OR LastName ILIKE @LastName)", conn);
                        cmd.SelectCommand.Parameters.AddWithValue("@FirstName", "%" + query + "%");
                        cmd.SelectCommand.Parameters.AddWithValue("@LastName", "%" + query + "%");
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
                // Added after the switch so that whichever adapter was built gets the organization
                // filter.
                cmd.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                using (var ds = new DataSet())
                {
                    cmd.Fill(ds);
                    pids = new long[ds.Tables[0].Rows.Count];
                    for (var i = 0; i < pids.Length; i++)
                    {
                        pids[i] = (long)ds.Tables[0].Rows[i]["PatientID"];
                    }
                }

                cmd.Dispose();
                conn.Close();
                return pids;
            }
        }

        /// <summary>
        /// Unlike the query search, both names must match (AND), each as a substring. For example,
        /// first "jo" and last "sm" match John Smith but not John Brown.
        /// </summary>
        public static IEnumerable<long> GetPatientsForOrganizationByFirstLast(int organizationId, string firstName, string lastName)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                DbDataAdapter cmd;
                long[] pids;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND FirstName LIKE '%' + @FirstName + '%' AND LastName LIKE '%' + @LastName + '%'", conn);
                        cmd.SelectCommand.Parameters.AddWithValue("@FirstName", firstName);
                        cmd.SelectCommand.Parameters.AddWithValue("@LastName", lastName);
                        break;

                    case DataProvider.Postgresql:
                        cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND FirstName ILIKE @FirstName AND LastName ILIKE @LastName", conn);
                        cmd.SelectCommand.Parameters.AddWithValue("@FirstName", "%" + firstName + "%");
                        cmd.SelectCommand.Parameters.AddWithValue("@LastName", "%" + lastName + "%");
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
                cmd.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                using (var ds = new DataSet())
                {
                    cmd.Fill(ds);
                    pids = new long[ds.Tables[0].Rows.Count];
                    for (var i = 0; i < pids.Length; i++)
                    {
                        pids[i] = (long)ds.Tables[0].Rows[i]["PatientID"];
                    }
                }

                cmd.Dispose();
                conn.Close();
                return pids;
            }
        }

        /// <summary>
        /// Reads Rows[0] directly, so an unknown patientId throws, and a NULL OrganizationID fails
        /// the int cast.
        /// </summary>
        public static int GetOrganizationIdForPatient(long patientId)
        {
            using (var conn = GetConnection())
            {
                using (var cmd = GetDataAdapter("SELECT OrganizationID FROM Patient WHERE PatientID = @PatientId", conn))
                {
                    cmd.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

                    using (var ds = new DataSet())
                    {
                        cmd.Fill(ds);
                        return (int) ds.Tables[0].Rows[0]["OrganizationID"];
                    }
                }
            }
        }

        /// <summary>
        /// The affected-row count is ignored, so deleting an unknown ID does nothing and reports
        /// nothing.
        /// </summary>
        public static void DeletePatient(long patientId)
        {
            using (var conn = GetConnection())
            {
                using (var cmd = GetCommand("DELETE FROM Patient WHERE PatientID = @PatientId", conn))
                {
                    cmd.Parameters.AddWithValue("@PatientId", patientId);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }
    }
}
