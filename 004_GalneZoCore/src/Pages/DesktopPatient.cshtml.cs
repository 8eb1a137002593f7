using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using System.Linq;



namespace GalneZo.Core.Pages
{
    /// <summary>
    /// Only users who pass the DesktopOnly policy reach these handlers.
    /// </summary>
    [Authorize(Policy = "DesktopOnly")]
    public class DesktopPatientModel : BasePageModel
    {
        /// <summary>
        /// DesktopPatientModel constructor.
        /// </summary>
        /// <param name="logger">For logging.</param>
        /// <param name="configuration">App config.</param>
        /// <param name="sessionVariables">Session variables.</param>
	    public DesktopPatientModel(ILogger<DesktopPatientModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
            : base(logger, configuration, sessionVariables)
        {
        }


        #region Data Functions

        /// <summary>
        /// Return all feature flags
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetAllFeatureFlags()
        {
            return base.OnPostGetAllFeatureFlags();
        }

        /// <summary>
        /// Return all settings
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetAllSettings()
        {
            return base.OnPostGetAllSettings();
        }

        /// <summary>
        /// This method gets called from a script located in "Pages/DesktopPatient.cshtml.js"
        /// </summary>
        /// <param name="patientId">Patient id.</param>
        /// <returns></returns>
        public IActionResult OnPostGetInternalPatientId([FromBody] string patientId)
        {
            // Looks up the internal numeric id from the string patient id that the client holds.
            return base.OnPostGetInternalPatientId(patientId);
        }

        /// <summary>
        /// This method gets called from a script located in "Pages/DesktopPatient.cshtml.js"
        /// </summary>
        /// <param name="patientIds">Patient ids.</param>
        /// <returns></returns>
        public IActionResult OnPostGetPatientsExamIds([FromBody] string[] patientIds)
        {
            // String ids here; the ByInternalId variant takes numeric ids for the same lookup.
            return base.OnPostGetPatientsExamIds(patientIds);
        }

        /// <summary>
        /// This method gets called from a script located in "Pages/DesktopPatient.cshtml.js"
        /// </summary>
        /// <param name="internalPatientIds">Internal patient ids.</param>
        /// <returns></returns>
        public IActionResult OnPostGetPatientsExamIdsByInternalId([FromBody] long[] internalPatientIds)
        {
            // The numeric-id form of GetPatientsExamIds.
            return base.OnPostGetPatientsExamIdsByInternalId(internalPatientIds);
        }


        /// <summary>
        /// This method gets called from a script located in "Pages/DesktopPatient.cshtml.js"
        /// </summary>
        /// <param name="patientIds">Patient ids.</param>
        /// <returns></returns>
        public IActionResult OnPostGetPatientsNonHiddenExamCount([FromBody] string[] patientIds)
        {
            // Counts only exams that are not hidden, keyed by string patient ids.
            return base.OnPostGetPatientsNonHiddenExamCount(patientIds);
        }

        /// <summary>
        /// This method gets called from a script located in "Pages/DesktopPatient.cshtml.js"
        /// </summary>
        /// <param name="internalPatientIds">Internal patient ids.</param>
        /// <returns></returns>
        public IActionResult OnPostGetPatientsNonHiddenExamCountByInternalId([FromBody] long[] internalPatientIds)
        {
            // The numeric-id form of the non-hidden exam count.
            return base.OnPostGetPatientsNonHiddenExamCountByInternalId(internalPatientIds);
        }


        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="methodParams">Parameters for method.</param>
        /// <returns></returns>
        public IActionResult OnPostSetExamsPatient([FromBody] SetExamsPatientParams methodParams)
        {
            // Reassigns exams to a patient through the base model.
            return base.OnPostSetExamsPatient(methodParams);
        }


        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="methodParams">Parameters for method.</param>
        /// <returns></returns>
        public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
        {
            // Page state is stored through the shared base handler.
            return base.OnPostSetPageData(methodParams);
        }
        #endregion
    }
}
