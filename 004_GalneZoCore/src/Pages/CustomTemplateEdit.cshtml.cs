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
    /// Every handler here only forwards to the same-named handler on the base page model. Razor
    /// Pages routes a POST by handler name to a public method on this class, so the wrapper is what
    /// exposes each one under this page.
    /// </summary>
    [Authorize(Policy = "ImagingOnly")]
    public class CustomTemplateEditModel : BasePageModel
    {
        /// <summary>
        /// CustomTemplateEditModel constructor.
        /// </summary>
        /// <param name="logger">For logging.</param>
        /// <param name="configuration">App config.</param>
        /// <param name="sessionVariables">Session variables.</param>
	    public CustomTemplateEditModel(ILogger<CustomTemplateEditModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
            : base(logger, configuration, sessionVariables)
        {
        }


        #region Data Functions

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="methodParams">Parameters for method.</param>
        /// <returns></returns>
        public IActionResult OnPostAddCustomTemplateToDatabase([FromBody] AddCustomTemplateToDatabaseParams methodParams)
        {
            // The template is saved by the base handler; this page adds no checks of its own
            // before that.
            return base.OnPostAddCustomTemplateToDatabase(methodParams);
        }

        /// <summary>
        /// Return all feature flags
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetAllFeatureFlags()
        {
            // Same flag list as the other pages, forwarded unchanged.
            return base.OnPostGetAllFeatureFlags();
        }

        /// <summary>
        /// Return all settings
        /// </summary>
        /// <returns></returns>
        public IActionResult OnPostGetAllSettings()
        {
            // Settings come from the base model; nothing page-specific is added.
            return base.OnPostGetAllSettings();
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="customTemplateId">Id of the existing custom template to return.</param>
        /// <returns></returns>
        public IActionResult OnPostGetCustomTemplate([FromBody] long customTemplateId)
        {
            // The id comes in as a bare JSON number in the body, not wrapped in an object.
            return base.OnPostGetCustomTemplate(customTemplateId);
        }

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="methodParams">Parameters for method.</param>
        /// <returns></returns>
        public IActionResult OnPostSetCustomTemplateIsHidden([FromBody] SetCustomTemplateIsHiddenParams methodParams)
        {
            // Hiding goes through its own handler, separate from the general template update.
            return base.OnPostSetCustomTemplateIsHidden(methodParams);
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

        /// <summary>
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="methodParams">Parameters for method.</param>
        /// <returns></returns>
        public IActionResult OnPostUpdateCustomTemplate([FromBody] UpdateCustomTemplateParams methodParams)
        {
            // The full template update is handled by the base model.
            return base.OnPostUpdateCustomTemplate(methodParams);
        }
        #endregion
    }
}
