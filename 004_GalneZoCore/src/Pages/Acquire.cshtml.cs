/*
 * Backs the acquire page with Razor Pages POST handlers, each of which binds its input from the
 * request body and forwards it unchanged to the BasePageModel method of the same name, returning
 * that method's result. A client picks a handler by name through the handler route value; for
 * example, a POST with handler=SetImageIsHidden reaches OnPostSetImageIsHidden. The exam, image,
 * grade, AI-analysis, settings and provider logic is all in the base class. This class keeps no
 * state of its own and only passes its constructor's dependencies to the base constructor. Two
 * handlers are asynchronous and await the base call.
 */
using Microsoft.AspNetCore.Mvc;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.Models;

namespace GalneZo.Core.Pages
{
    public class AcquireModel : BasePageModel
    {
        /// <summary>
        /// Dependency injection supplies all three arguments, and they go unchanged to the base
        /// constructor; the typed logger tags log entries with this page's category.
        /// </summary>
        public AcquireModel(ILogger<AcquireModel> logger, IConfiguration configuration, SessionVariables sessionVariables) : base(logger, configuration, sessionVariables)
        {
        }

        /// <summary>
        /// The body is deserialized into the params type before the base method runs; because Razor
        /// Pages does not reject failed binding on its own, a body that cannot bind arrives here as
        /// null, with the error recorded in ModelState.
        /// </summary>
        public IActionResult OnPostAddExamImageAIAnalysis([FromBody] AddExamImageAIAnalysisParams methodParams)
		{
            return base.OnPostAddExamImageAIAnalysis(methodParams);
		}
        public IActionResult OnPostAddExamImageCustomFilterLevel([FromBody] AddExamImageCustomFilterLevelParams methodParams)
        {
            return base.OnPostAddExamImageCustomFilterLevel(methodParams);
        }
        public IActionResult OnPostAddExamImageGrade([FromBody] AddExamImageGradeParams methodParams)
        {
            return base.OnPostAddExamImageGrade(methodParams);
        }
        public IActionResult OnPostAddExamImageJustification([FromBody] AddExamImageJustificationParams methodParams)
        {
            return base.OnPostAddExamImageJustification(methodParams);
        }
        public IActionResult OnPostAddExamToDatabase([FromBody] AddExamToDatabaseParams methodParams)
		{
			return base.OnPostAddExamToDatabase(methodParams);
		}
        public IActionResult OnPostAddSingleImageToDatabase([FromBody] AddSingleImageToDatabaseParams methodParams)
        {
            return base.OnPostAddSingleImageToDatabase(methodParams);
        }
        public IActionResult OnPostAddTemplateImageToDatabase([FromBody] AddTemplateImageToDatabaseParams methodParams)
        {
            return base.OnPostAddTemplateImageToDatabase(methodParams);
        }
        public IActionResult OnPostAddVolumeWorkupToDatabase([FromBody] AddVolumeWorkupToDatabaseParams methodParams)
        {
            return base.OnPostAddVolumeWorkupToDatabase(methodParams);
        }
        /// <summary>
        /// Takes no parameters, so any body the client posts is ignored.
        /// </summary>
        public IActionResult OnPostGetAllFeatureFlags()
		{
			return base.OnPostGetAllFeatureFlags();
		}
        /// <summary>
        /// The body must be a bare JSON number such as 42, not an object like {"examId":42}; a body
        /// that does not bind leaves examId at 0.
        /// </summary>
        public IActionResult OnPostGetAllHiddenImages([FromBody] long examId)
        {
            return base.OnPostGetAllHiddenImages(examId);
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
		/// Like the other long-typed handlers, this expects the image id as a bare JSON number in
		/// the body.
		/// </summary>
		public IActionResult OnPostGetExamImageGrade([FromBody] long examImageId)
		{
            return base.OnPostGetExamImageGrade(examImageId);
        }
		public IActionResult OnPostGetExamImageJustification([FromBody] long examImageId)
		{
            return base.OnPostGetExamImageJustification(examImageId);
        }
        public IActionResult OnPostGetExamImageSrc([FromBody] long examImageId)
        {
            return base.OnPostGetExamImageSrc(examImageId);
        }
        public IActionResult OnPostGetFileUploadParameters([FromBody] GetFileUploadParametersParams methodParams)
		{
			return base.OnPostGetFileUploadParameters(methodParams);
		}
        /// <summary>
        /// Razor Pages drops the Async suffix, so clients call this handler=GetImageVerifyResult;
        /// the body must be a quoted JSON string such as "abc123".
        /// </summary>
        public async Task<IActionResult> OnPostGetImageVerifyResultAsync([FromBody] string analysisId)
        {
            return await base.OnPostGetImageVerifyResultAsync(analysisId);
        }
        public IActionResult OnPostSetExamImageAnalysisId([FromBody] SetExamImageAnalysisIdParams methodParams)
		{
			return base.OnPostSetExamImageAnalysisId(methodParams);
		}
        public IActionResult OnPostSetExamImageCustomFilterLevel([FromBody] SetExamImageCustomFilterLevelParams methodParams)
        {
            return base.OnPostSetExamImageCustomFilterLevel(methodParams);
        }
        public IActionResult OnPostSetExamImageGrade([FromBody] SetExamImageGradeParams methodParams)
        {
            return base.OnPostSetExamImageGrade(methodParams);
        }
        public IActionResult OnPostSetExamImageJustification([FromBody] SetExamImageJustificationParams methodParams)
        {
            return base.OnPostSetExamImageJustification(methodParams);
        }
        public IActionResult OnPostSetExamIsDeleted([FromBody] SetExamIsDeletedParams methodParams)
        {
            return base.OnPostSetExamIsDeleted(methodParams);
        }
        public IActionResult OnPostSetImageAdditionalData([FromBody] SetImageAdditionalDataParams methodParams)
        {
            return base.OnPostSetImageAdditionalData(methodParams);
        }
        public IActionResult OnPostSetImageIsDeleted([FromBody] SetImageIsDeletedParams methodParams)
        {
            return base.OnPostSetImageIsDeleted(methodParams);
        }
        public IActionResult OnPostSetImageIsHidden([FromBody] SetImageIsHiddenParams methodParams)
        {
            return base.OnPostSetImageIsHidden(methodParams);
        }
        public IActionResult OnPostSetImageTemplateIndex([FromBody] SetImageTemplateIndexParams methodParams)
        {
            return base.OnPostSetImageTemplateIndex(methodParams);
        }
        public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
		{
			return base.OnPostSetPageData(methodParams);
		}
		/// <summary>
		/// requestJson binds as a JSON string literal, so a JSON payload has to be encoded twice by
		/// the client; the object {"a":1} is sent as "{\"a\":1}". Clients address this handler as
		/// SubmitImageVerify.
		/// </summary>
		public async Task<IActionResult> OnPostSubmitImageVerifyAsync([FromBody] string requestJson)
		{
			return await base.OnPostSubmitImageVerifyAsync(requestJson);
        }
        /// <summary>
        /// Binds the body straight to ProviderPageData rather than to a params wrapper, so the
        /// posted JSON must match that model's own shape.
        /// </summary>
        public IActionResult OnPostUpdateProvider([FromBody] ProviderPageData provider)
        {
            return base.OnPostUpdateProvider(provider);
        }
    }
}
