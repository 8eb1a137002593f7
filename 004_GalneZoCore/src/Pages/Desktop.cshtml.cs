using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.DataAccess;
using System.ComponentModel.DataAnnotations;

namespace GalneZo.Core.Pages
{
    /// <summary>
    /// Desktop pages are guarded by DesktopOnly, not ImagingOnly.
    /// </summary>
    [Authorize(Policy = "DesktopOnly")]
    public class DesktopModel : ParentPageModel
    {
        /// <summary>
        /// DesktopModel constructor.
        /// </summary>
        /// <param name="logger">For logging.</param>
        /// <param name="configuration">App config.</param>
        /// <param name="sessionVariables">Session variables.</param>
	    public DesktopModel(ILogger<DesktopModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
            : base(logger, configuration, sessionVariables)
        {
        }


        #region Data Functions

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="patientId">Patient id</param>
        /// <returns></returns>
        public IActionResult OnPostGetInternalPatientData([FromBody] long patientId)
        {
            // Takes the numeric internal id, unlike GetPatientData, which takes the string id.
            return base.OnPostGetInternalPatientData(patientId);
        }

        /// <summary>
        /// Does the following:
        /// Get page data and return as JSON packet.
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="methodParams">Parameters for method.</param>
        /// <returns></returns>
        public IActionResult OnPostGetPageData([FromBody] GetPageDataParams methodParams)
        {
            // Page data is returned as JSON by the base model.
            return base.OnPostGetPageData(methodParams);
        }

        /// <summary>
        /// This method gets called from a script located in "Pages/Desktop.cshtml.js"
        /// </summary>
        /// <param name="patientId">Patient id</param>
        /// <returns></returns>
        public IActionResult OnPostGetPatientData([FromBody] string patientId)
        {
            return base.OnPostGetPatientData(patientId);
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="methodParams">Parameters for method.</param>
        /// <returns></returns>
        public IActionResult OnPostGetPatientsByFirstLast([FromBody] GetPatientsByFirstLastParams methodParams)
        {
            // The first and last name search is done entirely by the base model.
            return base.OnPostGetPatientsByFirstLast(methodParams);
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="query">Search query</param>
        /// <returns></returns>
        public IActionResult OnPostGetPatientsByQuery([FromBody] string query)
        {
            // The raw query string is passed through unchanged.
            return base.OnPostGetPatientsByQuery(query);
        }

        /// <summary>
        /// This is called on load of the Verification panel. Cannot be called directly from code.
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetProviders()
        {
            return base.OnPostGetProviders();
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostSetPageData()
        {
            // This overload takes no body, unlike the BasePageModel pages.
            return base.OnPostSetPageData();
        }

        #endregion
    }
}
