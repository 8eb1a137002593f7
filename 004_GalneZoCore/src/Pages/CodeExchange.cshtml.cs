/*
 * Signs a user into this app's cookie scheme after confirming them with the service at the static
 * `CallbackUrl`, using a token and user id from the query or from earlier session values.
 * `OnGetAsync` checks the return URL first and skips everything else if the current principal
 * already passes the "ImagingOnly" policy. It then calls `CallbackUrlGet` for imaging permission,
 * organization id, parent origin and AI credentials, in that order. Each of the first three must
 * succeed before the next runs, and each stores its result on `SessionVariables`. AI credential
 * errors are only logged, and sign-in still proceeds.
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
    [IgnoreAntiforgeryToken]
    public class CodeExchangeModel : PageModel
    {
        private readonly ILogger<CodeExchangeModel> _logger;
        private readonly SessionVariables _sessionVariables;
        private readonly IAuthorizationService _authorizationService;

        public CodeExchangeModel(ILogger<CodeExchangeModel> logger, SessionVariables sessionVariables, IAuthorizationService authorizationService)
        {
            _logger = logger;
            _sessionVariables = sessionVariables;
            _authorizationService = authorizationService;
        }

        #region Properties

        /// <summary>
        /// Static and shared by every request. `CallbackUrlGet` prefixes it to each path, so it
        /// must be set before any sign-in can succeed.
        /// </summary>
        public static string? CallbackUrl { get; set; }

        #endregion

        /// <summary>
        /// The return URL is validated before authorization, so an empty or non-local value fails
        /// even for a user who is already signed in.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(string? returnUrl = null, string? token = null, string? userId = null)
        {
            if (string.IsNullOrWhiteSpace(returnUrl) || !Url.IsLocalUrl(returnUrl))
            {
                return AuthenticationFailed("Invalid return URL.");
            }

            // An already-authorized principal is redirected without comparing its name to the
            // `userId` argument.
            var result = await _authorizationService.AuthorizeAsync(User, null, "ImagingOnly");
            if (result.Succeeded)
            {
                return LocalRedirect(returnUrl);
            }

            if (string.IsNullOrWhiteSpace(CallbackUrl))
            {
                return AuthenticationFailed("Code exchange has not been configured.");
            }

            // Query values take precedence. When one is missing or whitespace, the value saved on
            // `SessionVariables` is used instead.
            token = string.IsNullOrWhiteSpace(token) ? _sessionVariables.AuthToken : token;
            userId = string.IsNullOrWhiteSpace(userId) ? _sessionVariables.AuthUserId : userId;

            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(userId))
            {
                return AuthenticationFailed("Missing token or user id.");
            }

            // Token and user id are written to the session only after the remote service answers
            // true. A failed check leaves earlier session values in place.
            try
            {
                var response = await CallbackUrlGet("/isImagingEnabledForUser", token);
                if (string.IsNullOrWhiteSpace(response))
                {
                    throw new Exception("isImagingEnabledForUser response was empty.");
                }

                if (!bool.TryParse(response, out var isImagingEnabledForUser))
                {
                    throw new Exception("Could not parse isImagingEnabledForUser response: " + response);
                }

                if (!isImagingEnabledForUser)
                {
                    throw new Exception("User is not authorized to use imaging.");
                }

                _sessionVariables.AuthToken = token;
                _sessionVariables.AuthUserId = userId;
            }
            catch (Exception ex)
            {
                return AuthenticationFailed("Error occurred while authorizing user: " + ex.Message);
            }

            try
            {
                // The organization id is kept as the raw response text and is not parsed into a
                // number.
                var response = await CallbackUrlGet("/getOrganizationIdForLoggedInUser", token);
                if (string.IsNullOrWhiteSpace(response))
                {
                    throw new Exception("getOrganizationIdForLoggedInUser response was empty.");
                }

                _sessionVariables.ExternalOrganizationId = response;
            }
            catch (Exception ex)
            {
                return AuthenticationFailed("Error occurred while fetching user organization ID: " + ex.Message);
            }

            try
            {
                // The parent origin is stored as returned. Like the organization id, an empty
                // answer fails the whole sign-in.
                var response = await CallbackUrlGet("/getParentOriginForLoggedInUser", token);
                if (string.IsNullOrWhiteSpace(response))
                {
                    throw new Exception("getParentOriginForLoggedInUser response was empty.");
                }

                _sessionVariables.ParentOrigin = response;
            }
            catch (Exception ex)
            {
                return AuthenticationFailed("Error occurred while fetching user parent origin: " + ex.Message);
            }

            #region AI Credentials

            // An exception here leaves any earlier AI settings unchanged, an empty response clears
            // both, and in every case sign-in continues below.
            try
            {
                var response = await CallbackUrlGet("/getAICredentialsForLocation", token);
                if (!string.IsNullOrWhiteSpace(response))
                {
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
                        
            // The Name claim uses the resolved `userId`, which may have come from the session
            // rather than the query.
            var claims = new List<Claim>
            {
                new (ClaimTypes.Name, userId!),
                new (ClaimTypes.Role, "Imaging"),
            };
            var claimsIdentity = new ClaimsIdentity(claims, "Cookies");
            var authProperties = new AuthenticationProperties
            {
                IsPersistent = true
            };
            await HttpContext.SignInAsync(scheme: "Cookies", new ClaimsPrincipal(claimsIdentity), authProperties);
            return LocalRedirect(returnUrl);
        }

        #region Server Methods

        private static readonly HttpClient HttpClient = new();

        /// <summary>
        /// The request address is plain concatenation, e.g. a base of `host/api` plus
        /// "/isImagingEnabledForUser". It sends the token as `X-CSRF-Token` with a fixed User-Agent
        /// and throws on any non-2xx status.
        /// </summary>
        private static async Task<string> CallbackUrlGet(string endPoint, string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CallbackUrl + endPoint);
            request.Headers.Add("X-CSRF-Token", token);
            request.Headers.Add("User-Agent", "RCICallback");

            using var response = await HttpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var responseString = await response.Content.ReadAsStringAsync();
            return responseString;
        }

        #endregion

        /// <summary>
        /// The specific reason, including any exception message, goes only to the log. The page
        /// shows a generic message and is rendered with status 200.
        /// </summary>
        private IActionResult AuthenticationFailed(string message)
        {
            _logger.LogWarning(message);
            ViewData["ErrorMessage"] = "Unable to authenticate. Please refresh the page.";
            return Page();
        }
    }
}
