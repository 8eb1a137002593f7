/*
 * Backs the offline page, allowed only under the OfflineOnly policy. Its POST handlers pass their
 * bodies straight to ParentPageModel for page data, patient lookups and the provider list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;

namespace GalneZo.Core.Pages;

[Authorize(Policy = "OfflineOnly")]
public class OfflineModel : ParentPageModel
{
    
    public OfflineModel(ILogger<OfflineModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
        : base(logger, configuration, sessionVariables) { }
    
    public IActionResult OnPostGetPageData([FromBody] GetPageDataParams methodParams) => 
        base.OnPostGetPageData(methodParams);

    public IActionResult OnPostGetPatientData([FromBody] string patientId) => 
        base.OnPostGetPatientData(patientId);

    /// <summary>
    /// First and last name arrive together in one params object.
    /// </summary>
    public IActionResult OnPostGetPatientsByFirstLast([FromBody] GetPatientsByFirstLastParams methodParams) => 
        base.OnPostGetPatientsByFirstLast(methodParams);

    public IActionResult OnPostGetPatientsByQuery([FromBody] string query) => 
        base.OnPostGetPatientsByQuery(query);

    public IActionResult OnPostGetProviders() => 
        base.OnPostGetProviders();

    /// <summary>
    /// Unlike the sibling pages, this set handler takes no body and calls the parameterless base
    /// overload.
    /// </summary>
    public IActionResult OnPostSetPageData() => 
        base.OnPostSetPageData();
}
