/*
 * Backs the overview page with POST handlers that forward to BasePageModel for flags, settings,
 * page data and exam navigation. The first-exam handler takes GetFirstExamParams, while the next
 * and previous handlers share GetExamParams. Images for an exam are fetched by its id alone.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;

namespace GalneZo.Core.Pages;

public class OverviewModel : BasePageModel
{
    public OverviewModel(ILogger<OverviewModel> logger, IConfiguration configuration, SessionVariables sessionVariables) 
        : base(logger, configuration, sessionVariables) { }
    
    public IActionResult OnPostGetAllFeatureFlags() => base.OnPostGetAllFeatureFlags();

    public IActionResult OnPostGetAllSettings() => base.OnPostGetAllSettings();

    public IActionResult OnPostGetFirstExam([FromBody] GetFirstExamParams methodParams) => base.OnPostGetFirstExam(methodParams);

    public IActionResult OnPostGetNextExam([FromBody] GetExamParams methodParams) => base.OnPostGetNextExam(methodParams);

    public IActionResult OnPostGetNonHiddenNonDeletedImagesForExam([FromBody] long examId) => 
        base.OnPostGetNonHiddenNonDeletedImagesForExam(examId);

    public IActionResult OnPostGetPreviousExam([FromBody] GetExamParams methodParams) => 
        base.OnPostGetPreviousExam(methodParams);
    
    public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams) => base.OnPostSetPageData(methodParams);
}
