/*
 * Holds one patient's identifiers, name, birth date as text and an optional numeric gender; there
 * is no logic.
 */
namespace Acquisition_Agent.Wrappers.ThreeShape
{
    public class PatientDetails
    {
        public string patientId { get; set; }
        public string integrationId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string dateOfBirth { get; set; }
        public int? gender { get; set; }
    }
}
