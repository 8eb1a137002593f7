using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.DataAccess;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace GalneZo.Core.Pages
{
    /// <summary>
    /// Guarded by VerificationOnly, unlike the imaging pages; it derives from ParentPageModel
    /// rather than BasePageModel.
    /// </summary>
    [Authorize(Policy = "VerificationOnly")]
    public class DefaultModel : ParentPageModel
    {
        /// <summary>
        /// DefaultModel constructor.
        /// </summary>
        /// <param name="logger">For logging.</param>
        /// <param name="configuration">App config.</param>
        /// <param name="sessionVariables">Session variables.</param>
	    public DefaultModel(ILogger<DefaultModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
            : base(logger, configuration, sessionVariables)
        {
        }


        #region Data Functions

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
        /// This method gets called from a script located in "Pages/Default.cshtml.js"
        /// </summary>
        /// <param name="patientId">Patient id.</param>
        /// <returns></returns>
        public IActionResult OnPostGetPatientData([FromBody] string patientId)
        {
            // The patient id arrives as a string in the body, unlike the numeric internal ids used
            // elsewhere.
            return base.OnPostGetPatientData(patientId);
        }

        /// <summary>
        /// This method gets called from a script located in "Pages/Default.cshtml.js"
        /// </summary>
        /// <param name="query">Search query.</param>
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

        #region Test Functions

        /// <summary>
        /// Round-trips organisation 12345: it removes any leftover copy, adds it, checks that it
        /// exists, then deletes it again. It returns true only when the add was visible.
        /// </summary>
        public IActionResult OnPostAddOrganizationTest()
        {
            Logger.LogDebug("AddOrganizationTest called.");

            // delete if already exist
            if (Organization.DoesOrganizationExist(12345))
            {
                // Clearing first lets the add run on a database where an earlier run left the row
                // behind.
                Organization.DeleteOrganization(12345);
            }

            // add
            Organization.AddOrganization(12345, "Alias", "; DROP TABLE Organization");

            // check
            if (Organization.DoesOrganizationExist(12345))
            {
                // delete organization after test
                Organization.DeleteOrganization(12345);

                // The row is removed before returning, so repeated runs start from the same state.
                return new JsonResult(true);
            }
            else
            {
                return new JsonResult(false);
            }
        }

        /// <summary>
        /// This method compiles AI credentials based on what is selected on combobox.
        /// It has to be "public void" and not "public IActionResult" so that we can call it as soon as page is loaded.
        /// </summary>
        /// <param name="provider">Selected AI provider.</param>
        public void OnPostSetAICredentials([FromBody] string provider)
        {
            // The value posted by the client is mapped to the stored provider name. Both Videa
            // options store "Videa" and differ only in which configuration section supplies the
            // credentials.
            Logger.LogDebug("SetAICredentials called.");
            switch (provider)
            {
                // "None" clears the credentials to an empty string rather than leaving the
                // previous ones in the session.
                case "None":
                    SessionVariables.AIProvider = "None";
                    SessionVariables.AICredentials = "";
                    break;
                case "VideaStg":
                    SessionVariables.AIProvider = "Videa";
                    SessionVariables.AICredentials = ResolveAICredentials("videaStgCredentials");
                    break;
                case "VideaProd":
                    SessionVariables.AIProvider = "Videa";
                    SessionVariables.AICredentials = ResolveAICredentials("videaProdCredentials");
                    break;
                case "Pearl":
                    SessionVariables.AIProvider = "Pearl";
                    SessionVariables.AICredentials = ResolveAICredentials("pearlCredentials");
                    break;
                case "Dentia":
                    SessionVariables.AIProvider = "Dentia";
                    SessionVariables.AICredentials = ResolveAICredentials("dentiaCredentials");
                    break;
                default:
                    // Any unlisted name, including null, throws and leaves the session unchanged.
                    throw new ArgumentException($"Unsupported AI provider: {provider}", nameof(provider));
            }
        }

        /// <summary>
        /// Retrieves AI credentials from configuration for the specified configuration key.
        /// Supports both object-style configurations (with child keys) and legacy string values.
        /// </summary>
        /// <param name="configKey">The configuration section key (e.g., "videaStgCredentials", "pearlCredentials", "dentiaCredentials", etc.).</param>
        /// <returns>A JSON-serialized credential string, or plain value when credentials are provided as a string.</returns>
        private string ResolveAICredentials(string configKey)
        {
            // A missing section does not throw; it comes back empty, with no children and a null
            // value.
            var section = Configuration.GetSection(configKey);
            var children = section.GetChildren().ToList();

            // A section with child keys becomes a flat JSON object. For example, the children
            // ApiKey=abc and Url=x give {"ApiKey":"abc","Url":"x"}. Only direct children are read,
            // so nested values serialise as null.
            if (children.Count > 0)
            {
                var dictionary = children.ToDictionary(k => k.Key, v => v.Value);
                return System.Text.Json.JsonSerializer.Serialize(dictionary);
            }
            else
            {
                // A plain string value is returned as it is; a missing key gives an empty string
                // rather than null.
                return section.Value ?? string.Empty;
            }
        }

        #endregion
    }
}
