/*
 * Applies the acquire page's forwarding pattern to the intraoral X-ray acquisition page, with each
 * handler passing its bound body to the same-named BasePageModel method. The page exposes only a
 * subset of the acquire page's handlers. It has none for single-image or volume-workup adds,
 * grades, justifications, custom filter levels, deletions, additional image data, hidden-image
 * listing or template index. Every handler it does declare has the same signature as its
 * counterpart on the acquire page.
 */
using Microsoft.AspNetCore.Mvc;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.Models;

namespace GalneZo.Core.Pages
{
    public class AcquireIntraoralXrayModel : BasePageModel
    {
        /// <summary>
        /// All three dependencies come from dependency injection and are handed unchanged to the
        /// base constructor.
        /// </summary>
        public AcquireIntraoralXrayModel(ILogger<AcquireIntraoralXrayModel> logger, IConfiguration configuration, SessionVariables sessionVariables) : base(logger, configuration, sessionVariables)
        {
        }

        public IActionResult OnPostAddExamImageAIAnalysis([FromBody] AddExamImageAIAnalysisParams methodParams)
        {
            return base.OnPostAddExamImageAIAnalysis(methodParams);
        }
        public IActionResult OnPostAddExamToDatabase([FromBody] AddExamToDatabaseParams methodParams)
        {
            return base.OnPostAddExamToDatabase(methodParams);
        }
        public IActionResult OnPostAddTemplateImageToDatabase([FromBody] AddTemplateImageToDatabaseParams methodParams)
        {
            return base.OnPostAddTemplateImageToDatabase(methodParams);
        }
        /// <summary>
        /// Takes no parameters, so any posted body is ignored.
        /// </summary>
        public IActionResult OnPostGetAllFeatureFlags()
        {
            return base.OnPostGetAllFeatureFlags();
        }
        public IActionResult OnPostGetAllSettings()
        {
            return base.OnPostGetAllSettings();
        }
        public IActionResult OnPostGetAICredentials()
        {
            return base.OnPostGetAICredentials();
        }
        public IActionResult OnPostGetExamImageAIAnalysisId([FromBody] GetExamImageAIAnalysisParams methodParams)
        {
            return base.OnPostGetExamImageAIAnalysisId(methodParams);
        }
        /// <summary>
        /// Expects the image id as a bare JSON number such as 42; an unbindable body leaves it at
        /// 0.
        /// </summary>
        public IActionResult OnPostGetExamImageSrc([FromBody] long examImageId)
        {
            return base.OnPostGetExamImageSrc(examImageId);
        }
        public IActionResult OnPostGetFileUploadParameters([FromBody] GetFileUploadParametersParams methodParams)
        {
            return base.OnPostGetFileUploadParameters(methodParams);
        }
        /// <summary>
        /// Called as handler=GetImageVerifyResult, because Razor Pages drops the Async suffix; the
        /// analysis id must arrive as a quoted JSON string.
        /// </summary>
        public async Task<IActionResult> OnPostGetImageVerifyResultAsync([FromBody] string analysisId)
        {
            return await base.OnPostGetImageVerifyResultAsync(analysisId);
        }
        public IActionResult OnPostSetExamImageAnalysisId([FromBody] SetExamImageAnalysisIdParams methodParams)
        {
            return base.OnPostSetExamImageAnalysisId(methodParams);
        }
        public IActionResult OnPostSetImageIsHidden([FromBody] SetImageIsHiddenParams methodParams)
        {
            return base.OnPostSetImageIsHidden(methodParams);
        }
        public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
        {
            return base.OnPostSetPageData(methodParams);
        }
        /// <summary>
        /// requestJson binds as a JSON string literal, so any JSON payload has to be string-encoded
        /// by the client, and it is passed on here without parsing.
        /// </summary>
        public async Task<IActionResult> OnPostSubmitImageVerifyAsync([FromBody] string requestJson)
        {
            return await base.OnPostSubmitImageVerifyAsync(requestJson);
        }
        /// <summary>
        /// The body binds directly to ProviderPageData, so its JSON must match that model's shape.
        /// </summary>
        public IActionResult OnPostUpdateProvider([FromBody] ProviderPageData provider)
        {
            return base.OnPostUpdateProvider(provider);
        }
    }
}
