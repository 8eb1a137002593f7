/*
 * Backs the ortho report page with POST handlers that forward to BasePageModel. They read images
 * by patient and category, exams, flags and settings, and write page data, provider updates, new
 * exams and single images. The class carries no Authorize attribute of its own, unlike the other
 * pages that expose data handlers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.Models;

namespace GalneZo.Core.Pages;

public class OrthoReportModel : BasePageModel
{
    public OrthoReportModel(ILogger<OrthoReportModel> logger, IConfiguration configuration, SessionVariables sessionVariables) 
        : base(logger, configuration, sessionVariables) { }

    public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams) => 
        base.OnPostSetPageData(methodParams);

    /// <summary>
    /// Patient and category travel together in one params object.
    /// </summary>
    public IActionResult OnPostGetImagesByPatientIdByCategory([FromBody] GetImagesByPatientIdByCategoryParams methodParams) => 
        base.OnPostGetImagesByPatientIdByCategory(methodParams);

    /// <summary>
    /// Binds the body directly to a ProviderPageData model rather than to a params type.
    /// </summary>
    public IActionResult OnPostUpdateProvider([FromBody] ProviderPageData provider) => 
        base.OnPostUpdateProvider(provider);

    /// <summary>
    /// Each write handler takes its own params type from GalneZo.AspNet.MethodParams.
    /// </summary>
    public IActionResult OnPostAddExamToDatabase([FromBody] AddExamToDatabaseParams methodParams) => 
        base.OnPostAddExamToDatabase(methodParams);

    public IActionResult OnPostGetFileUploadParameters([FromBody] GetFileUploadParametersParams methodParams) => 
        base.OnPostGetFileUploadParameters(methodParams);

    public IActionResult OnPostAddSingleImageToDatabase([FromBody] AddSingleImageToDatabaseParams methodParams) => 
        base.OnPostAddSingleImageToDatabase(methodParams);

    public IActionResult OnPostGetPatientExams([FromBody] long patientId) => 
        base.OnPostGetPatientExams(patientId);

    public IActionResult OnPostGetAllFeatureFlags() => 
        base.OnPostGetAllFeatureFlags();

    public IActionResult OnPostGetAllSettings() => 
        base.OnPostGetAllSettings();
}
