/*
 * Deserialization shapes for a practice configuration: a header with company details plus arrays
 * of doctors, unit types and labs, each identified by an integer Id.
 */
namespace Acquisition_Agent.Wrappers.ITero;

public class PracticeConfigurationResponse
{
    public PracticeConfiguration Data { get; set; }
    public string? Status { get; set; }
}

public class PracticeConfiguration
{
    public PracticeHeader Header { get; set; }
    /// <summary>
    /// Doctor Id and Name are what the settings dialog lists and saves as the selected doctor.
    /// </summary>
    public PracticeDoctor[] Doctors { get; set; }
    /// <summary>
    /// CaseTypes is a single string, while doctors and labs list case types as integer arrays.
    /// </summary>
    public string? CaseTypes { get; set; }
    public PracticeUnit[] UnitTypes { get; set; }
    public PracticeLab[] Labs { get; set; }
}

public class PracticeHeader
{
    public int CompanyId { get; set; }
    public string? CompanyName { get; set; }
    public string? CountryCode { get; set; }
    public string? ReportDate { get; set; }
}

public class PracticeDoctor
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public int[] SupportedCaseTypes { get; set; }
}

public class PracticeUnit
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public class PracticeLab
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public int[] DefinedCaseTypes { get; set; }
}
