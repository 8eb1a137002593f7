/*
 * Signs a user into this app's cookie scheme after confirming the user with an external service
 * reached at the static `AscendUrl`. `OnGetAsync` first returns early if the current principal
 * already satisfies the "ImagingOnly" policy for the same user. Otherwise it reads the caller's
 * `JSESSIONID` and `UserID` cookies plus a token, which it replays through `AscendGet`. It asks,
 * in order, whether imaging is allowed, then for an organization id, then for AI credentials. Only
 * the first two can fail the sign-in. Results accumulate in the shared `SessionVariables` as each
 * step passes, and any failure renders this page with an error message instead of redirecting.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using GalneZo.AspNet;
using GalneZo.Common.Models;
using System.Security.Claims;
using System.Text.Json;

namespace GalneZo.Core.Pages
{
    [Authorize(Policy = "ImagingOnly")]
    public class AscendAuthModel : PageModel
    {
        private readonly ILogger<AscendAuthModel> _logger;
        private readonly SessionVariables _sessionVariables;
        private readonly IAuthorizationService _authorizationService;
        /// <summary>
        /// Static, so one value serves every instance and request. While it is null or whitespace,
        /// every caller not already authorized gets the "not configured" failure.
        /// </summary>
        public static string? AscendUrl { get; set; }

        public AscendAuthModel(ILogger<AscendAuthModel> logger, SessionVariables sessionVariables, IAuthorizationService authorizationService)
        {
            _logger = logger;
            _sessionVariables = sessionVariables;
            _authorizationService = authorizationService;
        }

        /// <summary>
        /// `rciToken`, when given, replaces the stored token. When it is absent, a token saved on
        /// `SessionVariables` by an earlier request is reused.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(string? returnUrl = null, string? rciToken = null)
        {
            // The `UserID` cookie is passed in so an existing sign-in for a different user is not
            // reused (see `IsAlreadyAuthorizedAsync`).
            if (await IsAlreadyAuthorizedAsync(Request.Cookies["UserID"]))
            {
                return RedirectFromAuth(returnUrl);
            }

            if (string.IsNullOrWhiteSpace(AscendUrl))
            {
                _logger.LogError("AscendAuth attempted without valid AscendUrl.");
                return AuthenticationFailed("Authentication is not configured.");
            }

            var jSessionId = Request.Cookies["JSESSIONID"];
            var userId = Request.Cookies["UserID"];
            if (string.IsNullOrEmpty(jSessionId) || string.IsNullOrEmpty(userId))
            {
                _logger.LogInformation("Authentication failed. Authentication cookies could not be found.");
                return AuthenticationFailed("Authentication cookies could not be found.");
            }

            // The user id is recorded before the token and remote checks, so it stays set even
            // when a later step fails.
            _sessionVariables.AuthUserId = userId;

            if (string.IsNullOrEmpty(rciToken) && string.IsNullOrEmpty(_sessionVariables.AuthToken))
            {
                _logger.LogInformation("Authentication failed. Authentication token could not be found.");
                return AuthenticationFailed("Authentication token could not be found.");
            }

            if (!string.IsNullOrEmpty(rciToken))
            {
                _sessionVariables.AuthToken = rciToken;
            }

            string endPoint;
            string response;
            try
            {
                // The endpoint depends on the destination. A `returnUrl` containing
                // "ClaimAttachment", e.g. `/ClaimAttachment?patient=7`, asks the claim-attachment
                // permission. Any other value, including null, asks the general imaging
                // permission. Both answers are parsed as a boolean below.
                endPoint = (returnUrl?.Contains("ClaimAttachment") ?? false)
                    ? AscendUrl + "/canUserAddImageClaimAttachments"
                    : AscendUrl + "/isImagingEnabledForUser";
                // `AscendGet` throws on a non-success status, so HTTP errors and network failures
                // both end in the catch below.
                response = await AscendGet(endPoint, jSessionId);
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Error authorizing online user: {ex}");
                return AuthenticationFailed("Could not determine if imaging is enabled. A server communication exception occurred.");
            }

            // The login-page test runs before the empty and parse checks, because an expired
            // remote session can answer with a successful HTML login page rather than an error
            // status.
            if (response.Contains("<title>Dentrix Ascend - Login</title>"))
            {
                _logger.LogInformation($"Could not parse isImagingEnabledForUser response. Response contained Ascend login page.");
                return AuthenticationFailed("You have been logged out of Dentrix Ascend.");
            }

            if (string.IsNullOrEmpty(response))
            {
                _logger.LogInformation($"Could not parse isImagingEnabledForUser response. User is not authorized to use imaging.");
                return AuthenticationFailed("User is not authorized to use imaging.");
            }

            // Only text `bool.TryParse` accepts passes, i.e. "true" or "false" in any letter case.
            // Any other body is logged verbatim and fails.
            if (!bool.TryParse(response, out var isImagingEnabledForUser))
            {
                _logger.LogError("Could not parse isImagingEnabledForUser response: " + response);
                return AuthenticationFailed("Could not determine if imaging is enabled. Could not parse server response.");
            }

            if (!isImagingEnabledForUser)
            {
                _logger.LogInformation("Authentication failed. User is not authorized to use imaging.");
                return AuthenticationFailed("User is not authorized to use imaging.");
            }

            try
            {
                response = await AscendGet(AscendUrl + "/getOrganizationIdForLoggedInUser", jSessionId);
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Error retrieving organization id: {ex}");
                return AuthenticationFailed("Could not retrieve organization id. A server communication exception occurred.");
            }

            if (response.Contains("<title>Dentrix Ascend - Login</title>"))
            {
                _logger.LogInformation($"Could not parse getOrganizationIdForLoggedInUser response. Response contained Ascend login page.");
                return AuthenticationFailed("You have been logged out of Dentrix Ascend.");
            }

            if (string.IsNullOrEmpty(response))
            {
                _logger.LogInformation($"Could not parse getOrganizationIdForLoggedInUser response. User is not authorized to use imaging.");
                return AuthenticationFailed("User is not authorized to use imaging.");
            }

            // The body must be a whole number in `int` range. For example, "1234" gives 1234,
            // while "12.5" or a value above 2147483647 fails.
            if (!int.TryParse(response, out var organizationId))
            {
                _logger.LogError("Could not parse getOrganizationIdForLoggedInUser response: " + response);
                return AuthenticationFailed("Could not retrieve organization id. Could not parse server response.");
            }

            _sessionVariables.OrganizationId = organizationId;

            #region AI Credentials
            
            // Failures in this block are only logged, so sign-in proceeds without AI settings. An
            // exception leaves any previously stored provider and credentials unchanged, while an
            // empty response clears both.
            try
            {
                response = await AscendGet(AscendUrl + "/getAICredentialsForLocation", jSessionId);
                if (!string.IsNullOrEmpty(response))
                {
                    // A JSON `null` body deserializes to null. That is turned into an exception so
                    // it takes the logged-and-ignored path.
                    var credentials = JsonSerializer.Deserialize<AICredentials>(response) ?? throw new NullReferenceException();
                    _sessionVariables.AIProvider = credentials.Provider;
                    _sessionVariables.AICredentials = credentials.Credentials;
                }
                else
                {
                    _sessionVariables.AIProvider = string.Empty;
                    _sessionVariables.AICredentials = string.Empty;
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Error retrieving AI credentials: {ex}");
            }

            #endregion
            
            // The Name claim holds the same user id that `IsAlreadyAuthorizedAsync` later compares
            // with the `UserID` cookie. The "Imaging" role is attached here.
            var claims = new List<Claim>
            {
                new (ClaimTypes.Name, _sessionVariables.AuthUserId!),
                new (ClaimTypes.Role, "Imaging"),
            };
            // Giving the identity the "Cookies" authentication type marks it as authenticated, and
            // the same scheme name is used for `SignInAsync`.
            var claimsIdentity = new ClaimsIdentity(claims, "Cookies");
            // A persistent cookie survives closing the browser instead of lasting only for the
            // browser session.
            var authProperties = new AuthenticationProperties
            {
                IsPersistent = true
            };
            await HttpContext.SignInAsync(scheme: "Cookies", new ClaimsPrincipal(claimsIdentity), authProperties);

            return RedirectFromAuth(returnUrl);
        }

        /// <summary>
        /// Requires both that the "ImagingOnly" policy passes and that the cookie user id, when
        /// present, equals the signed-in name. If the cookie is missing or empty, any principal
        /// that passes the policy is accepted.
        /// </summary>
        private async Task<bool> IsAlreadyAuthorizedAsync(string? userId)
        {
            var result = await _authorizationService.AuthorizeAsync(User, null, "ImagingOnly");
            if (!result.Succeeded)
            {
                return false;
            }

            if(!string.IsNullOrEmpty(userId) && userId != User.Identity?.Name)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null or non-local `returnUrl` is replaced with the AccessDenied page, so the redirect
        /// always stays within this app.
        /// </summary>
        private IActionResult RedirectFromAuth(string? returnUrl)
        {
            if (returnUrl == null || !Url.IsLocalUrl(returnUrl))
            {
                returnUrl = Url.Page("/AccessDenied");
            }
            return LocalRedirect(returnUrl!);
        }

        #region Server Methods

        /// <summary>
        /// One static client is shared by all requests. Per-user data therefore travels only in the
        /// headers `AscendGet` adds to each message.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        /// <summary>
        /// Sends the stored token as `X-CSRF-Token` and forwards the caller's session id as a raw
        /// Cookie header. It returns the body as text after `EnsureSuccessStatusCode` throws for
        /// any non-2xx status.
        /// </summary>
        private async Task<string> AscendGet(string endPoint, string jSessionId)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endPoint);
            request.Headers.Add("X-CSRF-Token", _sessionVariables.AuthToken);
            request.Headers.Add("Cookie", "JSESSIONID=" + jSessionId);

            using var response = await HttpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var responseString = await response.Content.ReadAsStringAsync();
            return responseString;
        }

        #endregion

        /// <summary>
        /// Renders this same page with status 200 and the message in `ViewData`, so the view is
        /// responsible for showing the failure.
        /// </summary>
        private IActionResult AuthenticationFailed(string message)
        {
            ViewData["ErrorMessage"] = "Unable to authenticate. Please refresh the page. Message: " + message + ".";
            return Page();
        }
    }
}
