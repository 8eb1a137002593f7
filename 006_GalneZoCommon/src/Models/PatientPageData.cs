/*
 * Builds a PatientData and reduces it to page-facing strings. With external ids on, a patient that
 * has no external id still gets a usable PatientId and keeps its internal id alongside.
 * PrimaryProviderId is never set here.
 */
using System.Data.SqlTypes;
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class PatientPageData
    {
        public PatientPageData()
        {
        }
        public PatientPageData(long patientId, bool useExternalIds)
        {
            var patient = new PatientData(patientId, useExternalIds);
            // The external branch looks up the organization's external id separately. The internal
            // branch turns both numeric ids into invariant-culture text.
            if (useExternalIds)
            {
                PatientId = patient.ExternalPatientId;
                OrganizationId = ExternalOrganization.GetExternalId(patient.OrganizationId);
                // An empty or null external id is replaced, so patient 42 gets PatientId
                // "UNLINKED42" and InternalPatientId 42. InternalPatientId is set only on this
                // path and otherwise stays null.
                if (string.IsNullOrEmpty(PatientId))
                {
                    PatientId = "UNLINKED" + patientId.ToString(CultureInfo.InvariantCulture);
                    InternalPatientId = patientId;
                }
            }
            else
            {
                PatientId = patient.PatientId.ToString(CultureInfo.InvariantCulture);
                OrganizationId = patient.OrganizationId.ToString(CultureInfo.InvariantCulture);
            }
            FirstName = patient.FirstName;
            MiddleName = patient.MiddleName;
            LastName = patient.LastName;
            PreferredName = patient.PreferredName;
            Title = patient.Title;
            NameSuffix = patient.NameSuffix;
            Gender = patient.Gender;
            // DateOfBirth is already the long? from PatientData, so it is copied without
            // conversion.
            DateOfBirth = patient.DateOfBirth;
        }

        public string PatientId { get; set; }
        public long? InternalPatientId { get; set; }
        public string OrganizationId { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string PreferredName { get; set; }
        public string Title { get; set; }
        public string NameSuffix { get; set; }
        public string Gender { get; set; }
        public long? DateOfBirth { get; set; }
        public string PrimaryProviderId { get; set; }
    }
}
