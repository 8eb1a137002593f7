/*
 * Exposes POST handlers for the gallery page, allowed only under the ImagingOnly policy. Each
 * handler passes its JSON body unchanged to the matching BasePageModel method and returns that
 * method's result. The page keeps no state of its own beyond what the base constructor receives.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.DataAccess;

namespace GalneZo.Core.Pages;

[Authorize(Policy = "ImagingOnly")]
public class GalleryModel : BasePageModel
{
    public GalleryModel(ILogger<GalleryModel> logger, IConfiguration configuration, SessionVariables sessionVariables) 
        : base(logger, configuration, sessionVariables) { }
    
    public IActionResult OnPostGetAllFeatureFlags() => base.OnPostGetAllFeatureFlags();

    public IActionResult OnPostGetAllSettings() => base.OnPostGetAllSettings();

    /// <summary>
    /// The client-facing name differs from the base method it calls: only the exam's non-hidden,
    /// non-deleted images are returned.
    /// </summary>
    public IActionResult OnPostGetImagesByExamId([FromBody] long examId) => base.OnPostGetNonHiddenNonDeletedImagesForExam(examId);

    public IActionResult OnPostGetInternalProviderId([FromBody] string providerId) => base.OnPostGetInternalProviderId(providerId);

    public IActionResult OnPostGetPatientExams([FromBody] long patientId) => base.OnPostGetPatientExams(patientId);

    public IActionResult OnPostGetPatientImages([FromBody] long patientId) => base.OnPostGetPatientImages(patientId);

    public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams) => base.OnPostSetPageData(methodParams);
}
