using System;
using System.IO;
using System.Linq;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using Xunit;

namespace Offline.Tests
{
    // The web server's Offline mode and the agent's /Sync on the embedded (VistaDB) database file.
    public class OfflineDatabaseTests
    {
        // What Index.OnPostInitialize does for a missing offline database: create the file, run the shipped scripts beside it.
        private static string[] CreateOfflineDatabase(out string connectionString)
        {
            string folder = Path.Combine(Path.GetTempPath(), "offline-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string script in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "App_Data"), "*.sql"))
                File.Copy(script, Path.Combine(folder, Path.GetFileName(script)));

            connectionString = "Data Source=" + Path.Combine(folder, "GalneZo.vdb6") + ";Pooling=true;Open Mode=SingleProcessReadWrite";
            DataStore.SetConnectionString(connectionString, DataProvider.VistaDB);
            string path = DataStore.GetVistaDbDatabasePath();
            DataStore.CreateVistaDbDatabase(path);
            return new[] { "CreateTables.sql", "CreateTables.VistaDB.sql", "CreateIdentities.VistaDB.sql", "InsertData.sql", "InsertOfflineData.VistaDB.sql" }
                .SelectMany(name => DataStore.RunSqlScript(Path.Combine(folder, name))).ToArray();
        }

        [Fact]
        public void CreatesTheOfflineDatabaseFromTheScripts()
        {
            Assert.Empty(CreateOfflineDatabase(out _));
            Assert.Equal(DataStore.DatabaseRevision.ToString(), DataStore.GetShardConfigurationValue("DatabaseRevision"));
            Assert.Equal(0, Organization.GetFirstOrganization());
        }

        [Fact]
        public void PatientExamImageAndAuditRoundTripAndSyncReadsThem()
        {
            Assert.Empty(CreateOfflineDatabase(out string connectionString));
            var born = new DateTime(1980, 5, 17, 0, 0, 0, DateTimeKind.Utc);
            long patientId = Patient.AddPatient(0, "Ada", null, "Lovelace", null, null, null, "F", born);
            long examId = Exam.AddExam(0, 0, 0, 0, patientId, ExamCategory.IntraoralXray, "D0210", null, Template.FmxEighteen, "FMX", null, "UTC");
            long first = ExamImage.AddSingleExamImage(0, 0, 0, patientId, examId, ImageCategory.DigitalSensor, AcquisitionDevice.Simulation, Rotation.None, Format.Png, Format.Jpeg,
                Filter.None, null, "UTC", new[] { 3, 14 }, "{}", "1/a.png", 640, 480, "hash", "1/a_t.jpg", 64, 48, true);
            long second = ExamImage.AddSingleExamImage(0, 0, 0, patientId, examId, ImageCategory.DigitalSensor, AcquisitionDevice.Simulation, Rotation.None, Format.Png, Format.Jpeg,
                Filter.None, DateTime.UtcNow, "UTC", new int[0], "{}", "1/b.png", 640, 480, "hash", "1/b_t.jpg", 64, 48, false);
            ExamImage.SetIsHiddenForExamImage(second, true);
            long auditId = Audit.AddAudit(0, 0, 0, patientId, AuditAction.ExamAdded, "UTC", "Exam added.");

            var patient = new Patient(patientId);
            Assert.Equal(("Ada", "Lovelace", (DateTime?)born), (patient.FirstName, patient.LastName, patient.DateOfBirth));
            Assert.Equal(new[] { patientId }, Patient.GetPatientsForOrganizationByQuery(0, "love"));
            var exam = new Exam(examId);
            Assert.Equal((patientId, Template.FmxEighteen, false), (exam.PatientId, exam.Template, exam.IsDeleted));
            var image = new ExamImage(first);
            Assert.Equal((examId, 640, true, 1.0, (short)255), (image.ExamId, image.ImageWidth, image.IsGrayscale, image.Gamma, image.WhiteLevel));
            Assert.Equal(new[] { 3, 14 }, image.ToothNumbers);
            Assert.True(DateTime.UtcNow - image.AcquisitionDate < TimeSpan.FromMinutes(1));
            Assert.Equal(new[] { first }, ExamImage.GetNonHiddenNonDeletedExamImagesByExamId(examId));
            Assert.Equal(new[] { auditId }, Audit.GetAuditsByPatientId(patientId, born, DateTime.UtcNow.AddMinutes(1), 1, 10, null, null, null));
            Assert.Equal(AuditAction.ExamAdded, new Audit(auditId).AuditAction);

            // The agent's sync: pools released, the same file opened again through a new connection string.
            DataStore.ClearConnectionPools();
            DataStore.SetConnectionString(connectionString, DataProvider.VistaDB);
            Assert.True(Exam.DoExamsExist());
            var row = Exam.GetPatientsWithExams().Single();
            Assert.Equal((patientId, "Ada", (DateTime?)born), ((long)row["PatientID"], (string)row["FirstName"], row.GetColumnData<DateTime?>("DateOfBirth", null)));
            Assert.Equal(2, ExamImage.GetImagesCountByPatientId(patientId));
        }
    }
}
