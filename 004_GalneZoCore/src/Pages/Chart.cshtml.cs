/*
 * Exposes the chart page's POST handlers to callers that satisfy the "ImagingOnly" policy,
 * forwarding each to a `BasePageModel` method. Some handlers keep the base name and hide it with
 * `new`. Others publish a different handler name that maps to a peek- or exam-specific base
 * method. The bound argument passes through unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.Models;
using Microsoft.Extensions.Configuration;

namespace GalneZo.Core.Pages
{
    [Authorize(Policy = "ImagingOnly")]
    public class ChartModel : BasePageModel
    {
        public ChartModel(ILogger<ChartModel> logger, IConfiguration configuration, SessionVariables sessionVariables) : base(logger, configuration, sessionVariables)
        {
        }

        #region Post Methods

        public new IActionResult OnPostGetAllFeatureFlags()
        {
            return base.OnPostGetAllFeatureFlags();
        }

        /// <summary>
        /// The client-facing name "GetAllImages" maps to the base peek variant, so the image list
        /// comes from `OnPostGetAllImagesForPeek`.
        /// </summary>
        public IActionResult OnPostGetAllImages([FromBody] GetAllImagesParams methodParams)
        {
            return base.OnPostGetAllImagesForPeek(methodParams);
        }

        public new IActionResult OnPostGetAllSettings()
        {
            return base.OnPostGetAllSettings();
        }

        public IActionResult OnPostGetExamImageAIAnalysisId([FromBody] GetExamImageAIAnalysisParams methodParams)
        {
            return base.OnPostGetExamImageAIAnalysisId(methodParams);
        }
        public new IActionResult OnPostGetAICredentials()
        {
            return base.OnPostGetAICredentials();
        }
        /// <summary>
        /// The body is a bare JSON number holding the exam id. The base method chosen returns the
        /// exam's images that are neither hidden nor deleted.
        /// </summary>
        public IActionResult OnPostGetExamImages([FromBody] long examId)
        {
            return base.OnPostGetNonHiddenNonDeletedImagesForExam(examId);
        }

        /// <summary>
        /// The body is a bare JSON patient id, and the peek-specific base method selects the exams.
        /// </summary>
        public IActionResult OnPostGetNonHiddenExams([FromBody] long patientId)
        {
            return base.OnPostGetNonHiddenExamsForPeek(patientId);
        }

        public new IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
        {
            return base.OnPostSetPageData(methodParams);
        }

        #endregion
    }
}
