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
    /// Only users who pass the ImagingOnly policy reach these handlers.
    /// </summary>
    [Authorize(Policy = "ImagingOnly")]
    public class DashboardImagePreviewModel : BasePageModel
    {
        /// <summary>
        /// DashboardImagePreviewModel constructor.
        /// </summary>
        /// <param name="logger">For logging.</param>
        /// <param name="configuration">App config.</param>
        /// <param name="sessionVariables">Session variables.</param>
	    public DashboardImagePreviewModel(ILogger<DashboardImagePreviewModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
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
        /// This method gets called from a script located in "Pages/DashboardImagePreview.cshtml.js"
        /// </summary>
        /// <param name="imageIds">Image ids.</param>
        /// <returns></returns>
        public IActionResult OnPostGetImages([FromBody] long[] imageIds)
        {
            // The handler name exposed to the page differs from the base method it calls. The
            // client posts to GetImages, so renaming this method breaks the script.
            return base.OnPostGetImagesByImagesId(imageIds);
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
