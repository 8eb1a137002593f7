/*
 * Exposes the claim-attachment page's POST handlers to callers that satisfy the "ImagingOnly"
 * policy, forwarding each to a `BasePageModel` method. The exam and image handlers route to
 * claim-attachment or non-deleted variants in the base class.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GalneZo.AspNet;
using GalneZo.Common.Models;
using GalneZo.AspNet.MethodParams;
using Microsoft.Extensions.Configuration;

namespace GalneZo.Core.Pages
{
    [Authorize(Policy = "ImagingOnly")]
    public class ClaimAttachmentModel : BasePageModel
    {
        public ClaimAttachmentModel(ILogger<ClaimAttachmentModel> logger, IConfiguration configuration, SessionVariables sessionVariables) : base(logger, configuration, sessionVariables)
        {
        }

        #region Post Methods

        public new IActionResult OnPostGetAllFeatureFlags()
        {
            return base.OnPostGetAllFeatureFlags();
        }

        /// <summary>
        /// Same handler name as on the chart page, but here the body is a bare exam id and the base
        /// call filters only deleted images, not hidden ones.
        /// </summary>
        public IActionResult OnPostGetAllImages([FromBody] long examId)
        {
            return base.OnPostGetNonDeletedImagesForExam(examId);
        }

        public new IActionResult OnPostGetAllSettings()
        {
            return base.OnPostGetAllSettings();
        }

        /// <summary>
        /// Takes a bare JSON patient id and uses the claim-attachment variant of the exam query.
        /// </summary>
        public IActionResult OnPostGetNonHiddenExams([FromBody] long patientId)
        {
            return base.OnPostGetNonHiddenExamsForClaimAttachment(patientId);
        }

        public new IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
        {
            return base.OnPostSetPageData(methodParams);
        }

        #endregion
    }
}
