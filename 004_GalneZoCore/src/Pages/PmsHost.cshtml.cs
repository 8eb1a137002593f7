/*
 * Backs the PmsHost page under the VerificationOnly policy. OnGet reads origin settings and an
 * external-ID flag from configuration into properties. The Json properties serialize these values
 * so the view can emit them as script literals. Three POST handlers pass straight through to
 * ParentPageModel.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;

namespace GalneZo.Core.Pages;

[Authorize(Policy = "VerificationOnly")]
public class PmsHostModel : ParentPageModel
{
    /// <summary>
    /// Stays "*" until OnGet runs; POST handler requests never set it.
    /// </summary>
    public string PmsHostOrigin { get; private set; } = "*";

    public string ImagingEmbedOrigin { get; private set; } = string.Empty;

    public PmsHostModel(ILogger<PmsHostModel> logger, IConfiguration configuration, SessionVariables sessionVariables) 
        : base(logger, configuration, sessionVariables) { }

    public string PmsHostOriginJson => JsonSerializer.Serialize(PmsHostOrigin);

    public string ImagingEmbedOriginJson => JsonSerializer.Serialize(ImagingEmbedOrigin);

    public bool EnableExternalIds {get; private set;}

    public string EnableExternalIdsJson => JsonSerializer.Serialize(EnableExternalIds);

    public void OnGet()
    {
        // Falls back to GryphonWrapperTargetOrigin, and then to "*" when neither key is set.
        PmsHostOrigin = Configuration["PmsHostOrigin"] ??
                        Configuration["GryphonWrapperTargetOrigin"] ??
                        "*";

        ImagingEmbedOrigin = Configuration["ImagingEmbedOrigin"] ?? string.Empty;
        // GetValue<bool> yields false when the key is absent.
        EnableExternalIds = Configuration.GetValue<bool>("EnableExternalIDs");
    }


    /// <summary>
    /// The new modifier hides the same-named base members so these handlers bind here.
    /// </summary>
    public new IActionResult OnPostSetPageData() => base.OnPostSetPageData();

    public new IActionResult OnPostGetPageData([FromBody] GetPageDataParams methodParams) => base.OnPostGetPageData(methodParams);

    public new IActionResult OnPostGetPatientsByQuery([FromBody] string query) => base.OnPostGetPatientsByQuery(query);
}
