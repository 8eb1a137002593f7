/*
 * Request for a new scan with company, doctor and patient details, and its response carrying a
 * single string in Data.
 */
namespace Acquisition_Agent.Wrappers.ITero;

public class ScanRequest
{
    public int CompanyId { get; set; }
    public int DoctorId { get; set; }
    public string? LicenseNumber { get; set; }
    public string? PatientFirstName { get; set; }
    public string? PatientLastName { get; set; }
    public string? PatientChartNumber { get; set; }
    public string? Gender { get; set; }
    /// <summary>
    /// DateOfBirth is sent as a string, not as a date type.
    /// </summary>
    public string? DateOfBirth { get; set; }
    public string? Notes { get; set; }
}

public class ScanRequestResponse
{
    public string? Data { get; set; }
    public string? Status { get; set; }
}
