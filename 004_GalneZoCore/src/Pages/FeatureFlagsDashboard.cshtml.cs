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
    /// The flag dashboard is guarded by VerificationOnly, like the Default page.
    /// </summary>
    [Authorize(Policy = "VerificationOnly")]
    public class FeatureFlagsDashboardModel : BasePageModel
    {
        /// <summary>
        /// FeatureFlagsDashboardModel constructor.
        /// </summary>
        /// <param name="logger">For logging.</param>
        /// <param name="configuration">App config.</param>
        /// <param name="sessionVariables">Session variables.</param>
	    public FeatureFlagsDashboardModel(ILogger<FeatureFlagsDashboardModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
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
            // Forwarded unchanged to the base model.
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
        /// Called from client javascript. Can not be called directly from code.
        /// </summary>
        /// <param name="methodParams">Parameters for method.</param>
        /// <returns></returns>
        public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
        {
            // Page state is stored through the shared base handler.
            return base.OnPostSetPageData(methodParams);
        }

        /// <summary>
        /// Updates the state of the value of a feature flag toggle in the db
        /// </summary>
        /// <param name="methodParams">An object containing the id of the flag to update</param>
        public void OnPostUpdateFeatureFlagToggleState([FromBody] UpdateFeatureFlagToggleStateParams methodParams)
        {
            // The return value is void, so the client gets an empty response and no confirmation
            // of the stored state.
            base.OnPostUpdateFeatureFlagToggleState(methodParams);
        }
        #endregion

    }
}
