using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using System.Linq;



namespace GalneZo.Core.Pages
{
    /// <summary>
    /// Only users who pass the ImagingOnly policy reach these handlers.
    /// </summary>
    [Authorize(Policy = "ImagingOnly")]
    public class ExtractModel : BasePageModel
    {
        /// <summary>
        /// ExtractModel constructor.
        /// </summary>
        /// <param name="logger">For logging.</param>
        /// <param name="configuration">App config.</param>
        /// <param name="sessionVariables">Session variables.</param>
	    public ExtractModel(ILogger<ExtractModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
            : base(logger, configuration, sessionVariables)
        {
        }


        #region Data Functions

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetCustomTemplates()
        {
            // Forwarded unchanged to the base model.
            return base.OnPostGetCustomTemplates();
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetCustomTemplateOrders()
        {
            return base.OnPostGetCustomTemplateOrders();
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetDatabaseRevision()
        {
            // The revision is read by the base model.
            return base.OnPostGetDatabaseRevision();
        }

        /// <summary>
        /// Get the custom filter level for an image
        /// </summary>
        /// <param name="examImageId">The exam image id</param>
        public IActionResult OnPostGetExamImageCustomFilterLevel([FromBody] long examImageId)
        {
            // Takes a single image id as a bare JSON number.
            return base.OnPostGetExamImageCustomFilterLevel(examImageId);
        }

        /// <summary>
        /// Gets an exam image grade.
        /// </summary>
        /// <param name="examImageId">The exam image id</param>
        public IActionResult OnPostGetExamImageGrade([FromBody] long examImageId)
        {
            // Takes a single image id as a bare JSON number.
            return base.OnPostGetExamImageGrade(examImageId);
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="examImageId">The exam image id</param>
        /// <returns></returns>
        public IActionResult OnPostGetExamImageJustification([FromBody] long examImageId)
        {
            // Calls the Extract-specific base method, not a general justification lookup.
            return base.OnPostGetExtractExamImageJustification(examImageId);
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="examId">The exam id</param>
        /// <returns></returns>
        public IActionResult OnPostGetExamImages([FromBody] long examId)
        {
            return base.OnPostGetExamImages(examId);
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="patientId">The patient Id.</param>
        /// <returns></returns>
        public IActionResult OnPostGetExams([FromBody] long patientId)
        {
            // Exams come from the Extract-specific base method, not a general exam query.
            return base.OnPostGetExtractExams(patientId);
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// 
        /// This is called on load of the Extract panel. Cannot be called directly from code.
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetFavoriteProcedures()
        {
            // Also routed to the Extract-specific variant.
            return base.OnPostGetFavoriteProceduresExtract();
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="patientId">The patient Id.</param>
        /// <returns></returns>
        public IActionResult OnPostGetPatient([FromBody] long patientId)
        {
            // Takes a single patient id as a bare JSON number.
            return base.OnPostGetPatient(patientId);
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetPatients()
        {
            // Returns every patient the base model provides, without any filter from this page.
            return base.OnPostGetPatients();
        }

        /// <summary>
        /// Gets the associated volume workup for an exam image
        /// </summary>
        /// <param name="examImageId">The exam image id</param>
        public IActionResult OnPostGetVolumeWorkups([FromBody] long examImageId)
        {
            // Keyed by exam image id, not exam id.
            return base.OnPostGetVolumeWorkups(examImageId);
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="methodParams">Parameters for method.</param>
        /// <returns></returns>
        public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
        {
            return base.OnPostSetPageData(methodParams);
        }
        #endregion
    }
}
