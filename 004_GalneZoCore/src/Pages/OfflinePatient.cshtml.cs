/*
 * Backs the offline patient page under the OfflineOnly policy. Its handlers forward to
 * BasePageModel to add a patient, read feature flags and settings, and store page data.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.DataAccess;

namespace GalneZo.Core.Pages;

[Authorize(Policy = "OfflineOnly")]
public class OfflinePatientModel : BasePageModel
{
    public OfflinePatientModel(ILogger<OfflinePatientModel> logger, IConfiguration configuration, SessionVariables sessionVariables) 
        : base(logger, configuration, sessionVariables) { }

    /// <summary>
    /// The whole request body binds to AddPatientToDatabaseMethodParams, and the base method
    /// decides what gets written.
    /// </summary>
    public IActionResult OnPostAddPatientToDatabase([FromBody] AddPatientToDatabaseMethodParams methodParams) => 
        base.OnPostAddPatientToDatabase(methodParams);

    public IActionResult OnPostGetAllFeatureFlags() => 
        base.OnPostGetAllFeatureFlags();

    public IActionResult OnPostGetAllSettings() => 
        base.OnPostGetAllSettings();

    public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams) => 
        base.OnPostSetPageData(methodParams);
}
