/*
 * Shapes for practice order responses: either a single order or a paged list, where HasMore,
 * PageSize and Offset surround an array of orders. Each PracticeOrder carries procedure, doctor,
 * operator, patient, lab, company and scanner fields, plus URLs for the viewer, thumbnails and
 * files.
 */
using System;

namespace Acquisition_Agent.Wrappers.ITero;

public class PracticeOrderResponse
{
    public PracticeOrder? Data { get; set; }
    public string? Status { get; set; }
}

public class PracticeOrdersListResponse
{
    public PracticeOrdersPage? Data { get; set; }
    public object? Errors { get; set; }
    /// <summary>
    /// Status is numeric here, unlike the string Status of PracticeOrderResponse and the other
    /// response wrappers.
    /// </summary>
    public int Status { get; set; }
}

public class PracticeOrdersPage
{
    public bool HasMore { get; set; }
    public int PageSize { get; set; }
    public int Offset { get; set; }
    public PracticeOrder[]? Results { get; set; }
}

public class PracticeOrder
{
    public string? ProcedureId { get; set; }
    public string? ProcedureName { get; set; }
    public string? ProcedureTypeId { get; set; }
    public string? ProcedureTypeName { get; set; }
    public string? ProcedureSendToTypes { get; set; }
    public string? RxId { get; set; }
    public int OrderId { get; set; }
    public string? OrderCode { get; set; }
    /// <summary>
    /// Dates such as ScanningDate and DueDate are kept as raw strings, so no date parsing happens
    /// during deserialization.
    /// </summary>
    public string? ScanningDate { get; set; }
    public int DoctorId { get; set; }
    public string? DoctorName { get; set; }
    public string? DoctorLicenseNumber { get; set; }
    public int ScanningOperatorId { get; set; }
    public string? ScanningOperatorName { get; set; }
    public int ScanningTime { get; set; }
    public string? PatientFirstName { get; set; }
    public string? PatientLastName { get; set; }
    public string? PatientChartNumber { get; set; }
    public string? DueDate { get; set; }
    public int PatientId { get; set; }
    public string? CaseType { get; set; }
    public int CompanyId { get; set; }
    public string? CompanyName { get; set; }
    public int LabId { get; set; }
    public string? LabName { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Prep entries are untyped objects.
    /// </summary>
    public Object[] Preps { get; set; }
    public string? ViewerUrl { get; set; }
    public string? ThumbnailsDownloadUrl { get; set; }
    public string? IdeFileUrl { get; set; }
    public string? ScreenCaptureFileUrl { get; set; }
    public string? Status { get; set; }
    public string? ScannerModelDescription { get; set; }
    public int ScannerModelId { get; set; }
}
