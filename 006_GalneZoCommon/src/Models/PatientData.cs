/*
 * Loads a Patient by id and copies its name, gender and organization fields. ExternalPatientId is
 * the ExternalPatient id when useExternalIds is set, and otherwise the patient id as
 * invariant-culture text. The empty constructor leaves everything at defaults.
 */
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class PatientData
    {
        public PatientData()
        {
        }
        public PatientData(long patientId, bool useExternalIds)
        {
            var patient = new Patient(patientId);
            // PatientPageData checks this value for null or empty and falls back when it is.
            ExternalPatientId = useExternalIds ? ExternalPatient.GetExternalId(patient.PatientId) : patient.PatientId.ToString(CultureInfo.InvariantCulture);
            PatientId = patient.PatientId;
            OrganizationId = patient.OrganizationId;
            FirstName = patient.FirstName;
            MiddleName = patient.MiddleName;
            LastName = patient.LastName;
            PreferredName = patient.PreferredName;
            Title = patient.Title;
            NameSuffix = patient.NameSuffix;
            Gender = patient.Gender;
            // DateOfBirth becomes the value produced by ToEpochMilliseconds and is held as long?,
            // so a null result stays null.
            DateOfBirth = patient.DateOfBirth.ToEpochMilliseconds();
        }

        public string ExternalPatientId { get; set; }
        public long PatientId { get; set; }
        public int OrganizationId { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string PreferredName { get; set; }
        public string Title { get; set; }
        public string NameSuffix { get; set; }
        public string Gender { get; set; }
        public long? DateOfBirth { get; set; }

    }
}
