/*
 * Signs a user into the imaging area by checking them against a remote Quaroro service, then
 * issues a persistent cookie with an Imaging role. OnGetAsync returns early if the current cookie
 * already passes the ImagingOnly policy for the same user. Otherwise it takes the token and user
 * id from the query string or from session, storing them in session because QuaroroGet reads the
 * token from there. Three GET calls follow in order (imaging permission, organization id, AI
 * credentials) and write their results into session. Failures render this page with a message,
 * while success and the early exit both end in RedirectFromAuth.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.Common.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalneZo.Core.Pages
{
    [Authorize(Policy = "ImagingOnly")]
    public class QuaroroAuthModel : PageModel
    {
        #region Fields
        /// <summary>
        /// Base address of the remote service, held statically for all instances; endpoint paths
        /// are appended to it, and when it is null or whitespace OnGetAsync stops with a
        /// not-configured message.
        /// </summary>
        public static string QuaroroUrl { get; set; }

        /// <summary>
        /// One client instance is shared by every request this class handles, rather than one per
        /// call.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly ILogger<QuaroroAuthModel> _logger;
        /// <summary>
        /// Carries the auth token and user id between calls and receives the organization id and AI
        /// settings.
        /// </summary>
        private readonly SessionVariables _sessionVariables;
        private readonly IAuthorizationService _authorizationService;
        #endregion

        public QuaroroAuthModel(ILogger<QuaroroAuthModel> logger, SessionVariables sessionVariables, IAuthorizationService authorizationService)
        {
            _logger = logger;
            _sessionVariables = sessionVariables;
            _authorizationService = authorizationService;
        }

        /// <summary>
        /// On page get
        /// </summary>
        /// <param name="returnUrl">Return url</param>
        public async Task<IActionResult> OnGetAsync(string returnUrl = null, string rciToken = null, string userId = null)
        {
            // The user id from the query is passed in so that a cookie issued for another user
            // does not count as already authorized.
            var isAlreadyAuthorized = await IsAlreadyAuthorizedAsync(userId);
            if (isAlreadyAuthorized)
            {
                return RedirectFromAuth(returnUrl);
            }

            if (string.IsNullOrWhiteSpace(QuaroroUrl))
            {
                _logger.LogError("QuaroroAuth attempted without valid QuaroroUrl.");
                return AuthenticationFailed("Authentication is not configured.");
            }

            // Fails only when neither the query nor the session has a token; a query token, when
            // present, replaces the stored one below.
            if (string.IsNullOrEmpty(rciToken) && string.IsNullOrEmpty(_sessionVariables.AuthToken))
            {
                _logger.LogInformation("Authentication failed. Authentication token could not be found.");
                return AuthenticationFailed("Authentication token could not be found.");
            }

            if (!string.IsNullOrEmpty(rciToken))
            {
                _sessionVariables.AuthToken = rciToken;
            }

            // Same rule for the user id, which later becomes the name claim of the cookie.
            if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(_sessionVariables.AuthUserId))
            {
                _logger.LogInformation("Authentication failed. Authentication user id could not be found.");
                return AuthenticationFailed("Authentication user id could not be found.");
            }

            if (!string.IsNullOrEmpty(userId))
            {
                _sessionVariables.AuthUserId = userId;
            }

            string response;

            #region Validate authentication
            // Find out if user is authorized to use RC
            try
            {
                // Any exception, including the one EnsureSuccessStatusCode raises for a
                // non-success status, ends authentication here.
                response = await QuaroroGet(QuaroroUrl + "/isImagingEnabledForUser");
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Error authorizing online user: {ex}");
                return AuthenticationFailed("Could not determine if imaging is enabled. A server communication exception occurred.");
            }


            if (String.IsNullOrEmpty(response))
            {
                _logger.LogInformation($"Could not parse isImagingEnabledForUser response. User is not authorized to use imaging.");
                return AuthenticationFailed("User is not authorized to use imaging.");
            }

            // bool.TryParse is case-insensitive and ignores surrounding whitespace, so "true" or "
            // True " parse, while "1" or "yes" lead to the parse error message.
            if (!bool.TryParse(response, out bool isImagingEnabled))
            {
                _logger.LogError("Could not parse isImagingEnabledForUser response: " + response);
                return AuthenticationFailed("Could not determine if imaging is enabled. Could not parse server response.");
            }

            if (!isImagingEnabled)
            {
                _logger.LogInformation($"Authentication failed. User is not authorized to use imaging.");
                return AuthenticationFailed("User is not authorized to use imaging.");
            }

            // Get organization id
            try
            {
                response = await QuaroroGet(QuaroroUrl + "/getOrganizationIdForLoggedInUser");
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Error retrieving organization id: {ex}");
                return AuthenticationFailed("Could not retrieve organization id. A server communication exception occurred.");
            }

            if (String.IsNullOrEmpty(response))
            {
                _logger.LogInformation($"Could not parse getOrganizationIdForLoggedInUser response. User is not authorized to use imaging.");
                return AuthenticationFailed("User is not authorized to use imaging.");
            }

            // Stored as the raw response text, without any parsing.
            _sessionVariables.ExternalOrganizationId = response;

            // Get AI credentials for location
            try
            {
                response = await QuaroroGet(QuaroroUrl + "/getAICredentialsForLocation");

                if (!String.IsNullOrEmpty(response))
                {
                    // A literal JSON null yields null, which is thrown and caught below, leaving
                    // the session AI values as they were.
                    AICredentials? aiCredentials = JsonSerializer.Deserialize<AICredentials>(response);

                    if (aiCredentials == null)
                        throw new NullReferenceException();

                    _sessionVariables.AIProvider = aiCredentials.Provider;
                    _sessionVariables.AICredentials = aiCredentials.Credentials;
                }
                else
                {
                    // An empty response clears any AI provider and credentials already held in
                    // session.
                    _sessionVariables.AIProvider = string.Empty;
                    _sessionVariables.AICredentials = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Unlike the two earlier calls, a failure here is only logged and sign-in still
                // proceeds.
                _logger.LogInformation($"Error retrieving AI credentials: {ex}");
            }
            #endregion

            // Only at this point user is authorized to use imaging

            // Create an array of claims to assign the user logged in with "Imaging" role.
            var claims = new List<Claim>
            {
                // store user id as a claim
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", _sessionVariables.AuthUserId),
                // Optionally set a role claim
                new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "Imaging")
            };
            // Create an identity linked to current claims
            var claimsIdentity = new ClaimsIdentity(claims, "Cookies");
            // Create authentication properties
            var authProperties = new AuthenticationProperties { IsPersistent = true };

            // The name claim uses the type that ClaimsIdentity reads by default, so
            // User.Identity.Name later returns this user id for IsAlreadyAuthorizedAsync;
            // IsPersistent keeps the cookie beyond the browser session.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new System.Security.Claims.ClaimsPrincipal(claimsIdentity), authProperties);

            return RedirectFromAuth(returnUrl);
        }

        /// <summary>
        /// Determine if the current user is already authorized.
        /// </summary>
        /// <returns>Boolean. True if user is authorized.</returns>
        private async Task<bool> IsAlreadyAuthorizedAsync(string userId)
        {
            // Verify through cookie.
            var result = await _authorizationService.AuthorizeAsync
                                (User, null, "ImagingOnly");

            // Fails when the current principal does not satisfy the ImagingOnly policy.
            if (!result.Succeeded)
                return false;

            // Once cookie is verified and the user id was also passed through, we need to also verify it's the same user.
            if (!string.IsNullOrEmpty(userId))
            {
                // Example: a cookie for user "a" with userId "b" in the query returns false, so
                // OnGetAsync goes on to authenticate "b".
                if (userId != User?.Identity?.Name)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Redirects user from current URL as appropriate
        /// </summary>
        /// <param name="returnUrl">Return URL</param>
        /// <returns></returns>
        private IActionResult RedirectFromAuth(string returnUrl)
        {
            // A missing or non-local return URL, such as an absolute address on another host, is
            // replaced by the AccessDenied page, so LocalRedirect only receives local paths.
            if (returnUrl == null || !Url.IsLocalUrl(returnUrl))
            {
                returnUrl = Url.Page("/AccessDenied");
            }
            return LocalRedirect(returnUrl);
        }

        /// <summary>
        /// Makes a GET request to Quaroro servers.
        /// </summary>
        /// <param name="endPoint">Quaroro REST end point</param>
        /// <returns>Returns a string containing response from Quaroro</returns>
        private async Task<string> QuaroroGet(string endPoint)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, endPoint))
            {
                // The stored token travels as the X-CSRF-Token header, so the session AuthToken
                // must be set before any call.
                request.Headers.Add("X-CSRF-Token", _sessionVariables.AuthToken);
                request.Headers.Add("User-Agent", "RCICallback");

                using (HttpResponseMessage response = await HttpClient.SendAsync(request))
                {
                    // Throws HttpRequestException on a non-success status, which the callers in
                    // OnGetAsync catch.
                    response.EnsureSuccessStatusCode();

                    string responseString = await response.Content.ReadAsStringAsync();

                    return responseString;
                }
            }
        }


        /// <summary>
        /// Updates ViewData to contain detected error as to why authentication failed.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private IActionResult AuthenticationFailed(string message)
        {
            // Re-renders this page instead of redirecting, placing the reason after a fixed prefix
            // in ViewData for the view to show.
            ViewData["ErrorMessage"] = "Unable to authenticate. Please refresh the page. Message: " + message + ".";
            return Page();
        }
    }
}
