/*
 * Keeps OAuth tokens for a scanner service API and calls its patient workflow and media endpoints.
 * AuthorizeCode exchanges an authorization code for a token pair, and IsAuthorized later checks
 * the persisted refresh token and renews the access token from it. InitializeWorkflow resolves the
 * API base URL (manual setting, then mDNS by company id, then localhost) and posts the patient.
 * GetPatientMedia and GetDownloadData reuse that stored base URL, so the workflow must be
 * initialized first in the process. The access token, its expiry, the company id and the base URL
 * live in static fields. The refresh token with its issue and expiry times is persisted through
 * AgentSettings. Each API method starts by calling RefreshAccessToken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Acquisition_Agent.Wrappers.ThreeShape;
using Agent.Common.Models;
using GalneZo.Common;

namespace Acquisition_Agent.Wrappers.ThreeShape
{
    public static class ThreeShapeWrapper
    {
        /// <summary>
        /// One serializer instance handles all token, patient and media JSON.
        /// </summary>
        private static readonly JavaScriptSerializer Jss = new JavaScriptSerializer();

        /// <summary>
        /// A single client is shared by the token endpoint and API requests alike. No BaseAddress
        /// is set, so each request carries a full URL built from settings or _baseUrl.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// RefreshAccessToken keeps the cached access token only while at least this much lifetime
        /// remains.
        /// </summary>
        private static readonly TimeSpan AccessTokenExpirationWindow = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Each successful token exchange moves the refresh token's expiry to now plus this span,
        /// capped by the absolute lifetime.
        /// </summary>
        private static readonly TimeSpan RefreshTokenSlidingLifetime = TimeSpan.FromDays(30);

        /// <summary>
        /// The cap is counted from RefreshTokenIssued, which only AuthorizeCode and ClearTokens
        /// write. Refreshes therefore cannot extend a token past issue plus this span.
        /// </summary>
        private static readonly TimeSpan RefreshTokenAbsoluteLifetime = TimeSpan.FromDays(365);

        /// <summary>
        /// The access token and its expiry are held only in memory. After a restart the first
        /// RefreshAccessToken call finds the token empty and posts the persisted refresh token.
        /// </summary>
        private static string _accessToken = string.Empty;

        private static string _baseUrl = string.Empty;

        /// <summary>
        /// Read from the access token's companyId claim and used as the key for mDNS host lookup.
        /// It is null when the claim is absent.
        /// </summary>
        private static string _companyId = string.Empty;

        private static DateTime _accessTokenExpiration = DateTime.MinValue;

        /// <summary>
        /// Stored in AgentSettings only in protected form, using the local-machine protection scope
        /// both ways. Assigning an empty string is how ClearTokens removes it.
        /// </summary>
        private static string RefreshToken
        {
            get
            {
                return AgentSettings.UnprotectString(AgentSettings.ThreeShapeRefreshToken, DataProtectionScope.LocalMachine);
            }
            set
            {
                AgentSettings.ThreeShapeRefreshToken = AgentSettings.ProtectString(value, DataProtectionScope.LocalMachine);
            }
        }

        /// <summary>
        /// Written and read with the invariant culture; a missing or
        /// unparsable value reads as MinValue, which makes the refresh token count as expired.
        /// </summary>
        private static DateTime RefreshTokenExpiration
        {
            get
            {
                if (!DateTime.TryParse(AgentSettings.ThreeShapeRefreshTokenTimeout, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
                {
                    return DateTime.MinValue;
                }
                return result;
            }
            set
            {
                AgentSettings.ThreeShapeRefreshTokenTimeout = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A missing or unparsable value reads as MinValue, which IsRefreshTokenValid and
        /// SlideRefreshTokenExpiration treat as issued right now.
        /// </summary>
        private static DateTime RefreshTokenIssued
        {
            get
            {
                if (!DateTime.TryParse(AgentSettings.ThreeShapeRefreshTokenIssued, out DateTime result))
                {
                    return DateTime.MinValue;
                }
                return result;
            }
            set
            {
                AgentSettings.ThreeShapeRefreshTokenIssued = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns false with no network call when the refresh token is missing or expired.
        /// Otherwise it may post a refresh, and a failed refresh is thrown rather than reported as
        /// false.
        /// </summary>
        public static async Task<bool> IsAuthorized(CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug("ThreeShapeWrapper checking authorization.");
            bool isValid = IsRefreshTokenValid();
            Program.Logger.LogDebug($"IsRefreshTokenValid: {isValid}");
            if (!isValid)
            {
                return false;
            }
            await RefreshAccessToken(cancellationToken);
            bool isAccessTokenValid = IsAccessTokenValid();
            Program.Logger.LogDebug($"IsAccessTokenValid: {isAccessTokenValid}");
            return isAccessTokenValid;
        }

        /// <summary>
        /// Exchanges an authorization code plus its PKCE code verifier for a token pair. An empty
        /// or null code clears every stored token instead.
        /// </summary>
        public static async Task AuthorizeCode(string authorizationCode, string codeVerifier, CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug("ThreeShapeWrapper authorizing code.");
            if (string.IsNullOrEmpty(authorizationCode))
            {
                Program.Logger.LogDebug("Authorization code was null.");
                ClearTokens();
                return;
            }
            TokenResponse authResponse;
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, AgentSettings.ThreeShapeOAuthBaseUrl + "/connect/token"))
            {
                Dictionary<string, string> formFields = new Dictionary<string, string>
                {
                    { "code", authorizationCode },
                    { "client_id", AgentSettings.ThreeShapeClientId },
                    { "grant_type", "authorization_code" },
                    { "redirect_uri", AgentSettings.ThreeShapeOAuthRedirectUri },
                    { "code_verifier", codeVerifier }
                };
                requestMessage.Content = new FormUrlEncodedContent(formFields);
                Program.Logger.LogDebug($"Posting to: {requestMessage.RequestUri}");
                foreach (KeyValuePair<string, IEnumerable<string>> header in requestMessage.Headers)
                {
                    foreach (string item in header.Value)
                    {
                        Program.Logger.LogDebug("Header: " + header.Key + ", " + item);
                    }
                }
                Program.Logger.LogDebug($"Form data: {formFields}");
                using HttpResponseMessage responseMessage = await HttpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                cancellationToken.ThrowIfCancellationRequested();
                string responseBody = await responseMessage.Content.ReadAsStringAsync();
                Program.Logger.LogDebug($"Status: {responseMessage.StatusCode}");
                if (!responseMessage.IsSuccessStatusCode)
                {
                    // On a non-success status the stored tokens are left unchanged, and the
                    // response body becomes the exception message.
                    throw new Exception(responseBody);
                }
                authResponse = Jss.Deserialize<TokenResponse>(responseBody);
                // Decodes the access token without validating it, only to pull the companyId claim
                // used later for host discovery.
                _companyId = new JwtSecurityTokenHandler().ReadJwtToken(authResponse.access_token).Claims.FirstOrDefault((Claim c) => c.Type == "companyId")?.Value;
            }
            _accessToken = authResponse.access_token;
            // Expiry is local time plus expires_in seconds, so 3600 means one hour from now.
            _accessTokenExpiration = DateTime.Now + TimeSpan.FromSeconds(authResponse.expires_in);
            RefreshToken = authResponse.refresh_token;
            // The issue time must be written before sliding, because SlideRefreshTokenExpiration
            // reads it. With issue set to now, the new expiry is now plus 30 days.
            RefreshTokenIssued = DateTime.Now;
            SlideRefreshTokenExpiration();
        }

        /// <summary>
        /// After this, IsRefreshTokenValid fails on the empty token, so IsAuthorized returns false
        /// until AuthorizeCode succeeds again.
        /// </summary>
        public static void ClearTokens()
        {
            Program.Logger.LogDebug("ThreeShapeWrapper clearing tokens.");
            _accessToken = string.Empty;
            _accessTokenExpiration = DateTime.MinValue;
            RefreshToken = string.Empty;
            RefreshTokenExpiration = DateTime.MinValue;
            RefreshTokenIssued = DateTime.MinValue;
            _companyId = string.Empty;
        }

        private static async Task RefreshAccessToken(CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug("ThreeShapeWrapper refresh access token.");
            // With 4 minutes left, 4 < 5 and a refresh is posted. With 6 minutes left, the cached
            // token is reused and no request is made.
            if (!string.IsNullOrEmpty(_accessToken) && _accessTokenExpiration - DateTime.Now >= AccessTokenExpirationWindow)
            {
                Program.Logger.LogDebug("Token is inside of expiration window.");
                return;
            }
            TokenResponse authResponse;
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, AgentSettings.ThreeShapeOAuthBaseUrl + "/connect/token"))
            {
                // Posts the stored refresh token without checking IsRefreshTokenValid first. A
                // rejection surfaces as an exception carrying the response body.
                Dictionary<string, string> formFields = new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", RefreshToken },
                    { "client_id", AgentSettings.ThreeShapeClientId }
                };
                requestMessage.Content = new FormUrlEncodedContent(formFields);
                Program.Logger.LogDebug($"Posting to: {requestMessage.RequestUri}");
                foreach (KeyValuePair<string, IEnumerable<string>> header in requestMessage.Headers)
                {
                    foreach (string item in header.Value)
                    {
                        Program.Logger.LogDebug("Header: " + header.Key + ", " + item);
                    }
                }
                Program.Logger.LogDebug($"Form data: {formFields}");
                using HttpResponseMessage responseMessage = await HttpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                cancellationToken.ThrowIfCancellationRequested();
                string responseBody = await responseMessage.Content.ReadAsStringAsync();
                Program.Logger.LogDebug($"Status: {responseMessage.StatusCode}");
                if (!responseMessage.IsSuccessStatusCode)
                {
                    throw new Exception(responseBody);
                }
                authResponse = Jss.Deserialize<TokenResponse>(responseBody);
            }
            _accessToken = authResponse.access_token;
            _accessTokenExpiration = DateTime.Now + TimeSpan.FromSeconds(authResponse.expires_in);
            // A response without a refresh token keeps the stored one, and a new one replaces it.
            if (!string.IsNullOrEmpty(authResponse.refresh_token))
            {
                RefreshToken = authResponse.refresh_token;
            }
            // Slides the expiry without touching the issue time, so the absolute cap still counts
            // from the original authorization. For example, 350 days after issue, now+30d is later
            // than issue+365d, so expiry becomes now+15d.
            SlideRefreshTokenExpiration();
            // The company id is re-read from each new access token, so mDNS lookups in this
            // process use the latest claim.
            _companyId = new JwtSecurityTokenHandler().ReadJwtToken(authResponse.access_token).Claims.FirstOrDefault((Claim c) => c.Type == "companyId")?.Value;
        }

        /// <summary>
        /// A plain expiry check without the five-minute window. A token that RefreshAccessToken
        /// would renew can still count as valid here.
        /// </summary>
        private static bool IsAccessTokenValid()
        {
            if (!string.IsNullOrEmpty(_accessToken))
            {
                return _accessTokenExpiration > DateTime.Now;
            }
            return false;
        }

        /// <summary>
        /// Valid only when the token is present, its stored expiry lies ahead, and issue plus 365
        /// days has not passed. An unknown issue time counts as now and so passes the last check.
        /// </summary>
        private static bool IsRefreshTokenValid()
        {
            if (string.IsNullOrEmpty(RefreshToken))
            {
                return false;
            }
            if (RefreshTokenExpiration <= DateTime.Now)
            {
                return false;
            }
            DateTime issued = ((RefreshTokenIssued == DateTime.MinValue) ? DateTime.Now : RefreshTokenIssued);
            if (issued + RefreshTokenAbsoluteLifetime <= DateTime.Now)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets expiry to the earlier of now plus 30 days and issue plus 365 days.
        /// </summary>
        private static void SlideRefreshTokenExpiration()
        {
            DateTime issued = ((RefreshTokenIssued == DateTime.MinValue) ? DateTime.Now : RefreshTokenIssued);
            DateTime slidingExpiration = DateTime.Now + RefreshTokenSlidingLifetime;
            DateTime absoluteExpiration = issued + RefreshTokenAbsoluteLifetime;
            RefreshTokenExpiration = ((slidingExpiration < absoluteExpiration) ? slidingExpiration : absoluteExpiration);
        }

        /// <summary>
        /// Wraps whatever access token is cached without renewing it. The API methods here call
        /// RefreshAccessToken before using it.
        /// </summary>
        public static AuthenticationHeaderValue GetAuthHeaderWithToken()
        {
            return new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        public static async Task InitializeWorkflow(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug("ThreeShapeWrapper Initialize Workflow.");
            await RefreshAccessToken(cancellationToken);
            // Base URL priority is a valid manual setting first, then mDNS using the company id,
            // then a fixed localhost port.
            string manualBaseUrl = TryGetManualThreeShapeBaseUrl();
            string baseUrlSource;
            string endpointUrl;
            if (manualBaseUrl != null)
            {
                _baseUrl = manualBaseUrl;
                baseUrlSource = "manual INI (ThreeShapeServerBaseUrl)";
                Program.Logger.LogDebug("3Shape base URL from settings: " + _baseUrl);
            }
            else
            {
                // Waits up to five seconds for a host matching the company id. Null means no match
                // was found in that time.
                string mdnsBaseUrl = await ThreeShapeMdnsResolver.ResolveBaseUrlAsync(_companyId, TimeSpan.FromSeconds(5.0), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                if (mdnsBaseUrl != null)
                {
                    _baseUrl = mdnsBaseUrl;
                    baseUrlSource = "mDNS";
                    Program.Logger.LogDebug("3Shape base URL from mDNS: " + _baseUrl);
                }
                else
                {
                    _baseUrl = "https://localhost:5492";
                    baseUrlSource = "fallback (no mDNS match)";
                    Program.Logger.LogDebug("3Shape mDNS found no host; falling back to " + _baseUrl);
                }
            }
            Program.Logger.LogInfo("ThreeShape: API base URL = '" + _baseUrl + "' (source: " + baseUrlSource + ").");
            // _baseUrl stays set even if the request below fails. GetPatientMedia and
            // GetDownloadData prefix their paths with it, so without an earlier call here their
            // URLs would hold only the path.
            endpointUrl = _baseUrl + "/v3/patients/initiate-workflow";
            using HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, endpointUrl);
            requestMessage.Headers.Authorization = GetAuthHeaderWithToken();
            // Both patientId and integrationId carry PreferredPatientId. dateOfBirth is yyyy-MM-dd
            // converted from epoch milliseconds, or empty. gender maps Male to 1, Female to 2 and
            // anything else to 0.
            PatientDetails patientDetails = new PatientDetails
            {
                patientId = parameters.PreferredPatientId,
                integrationId = parameters.PreferredPatientId,
                firstName = parameters.FirstName,
                lastName = parameters.LastName,
                dateOfBirth = (parameters.DateOfBirth.HasValue ? parameters.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyy-MM-dd") : string.Empty),
                gender = (parameters.Gender == "Male" ? 1 : (parameters.Gender == "Female" ? 2 : 0))
            };
            // The anonymous wrapper makes the body {"patient": {...}}.
            string requestJson = Jss.Serialize(new
            {
                patient = patientDetails
            });
            requestMessage.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            try
            {
                using HttpResponseMessage responseMessage = await HttpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                cancellationToken.ThrowIfCancellationRequested();
                string responseBody = await responseMessage.Content.ReadAsStringAsync();
                Program.Logger.LogDebug($"Status: {responseMessage.StatusCode} Response: {responseBody}");
                if (!responseMessage.IsSuccessStatusCode)
                {
                    throw new Exception(responseBody);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation and non-success statuses, is logged and
                // then rethrown unchanged to the caller.
                Program.Logger.LogError("ThreeShapeWrapper Initialize Workflow failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Lists media for a patient by integration id. A 404 is read as a patient with no media
        /// and yields an empty list, while other non-success statuses throw with the response body.
        /// </summary>
        public static async Task<List<MediaCase>> GetPatientMedia(string integrationID, CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug("3Shape Wrapper Get Media Information.");
            await RefreshAccessToken(cancellationToken);
            MediaResponse mediaResponse;
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/v3/patients/" + integrationID + "/media"))
            {
                requestMessage.Headers.Authorization = GetAuthHeaderWithToken();
                using HttpResponseMessage responseMessage = await HttpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                cancellationToken.ThrowIfCancellationRequested();
                string responseBody = await responseMessage.Content.ReadAsStringAsync();
                Program.Logger.LogDebug($"Status: {responseMessage.StatusCode} Response: {responseBody}");
                if (responseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    return new List<MediaCase>();
                }
                if (!responseMessage.IsSuccessStatusCode)
                {
                    throw new Exception(responseBody);
                }
                mediaResponse = Jss.Deserialize<MediaResponse>(responseBody);
            }
            return mediaResponse.media;
        }

        /// <summary>
        /// Downloads one file of a media item. EnsureSuccessStatusCode turns any non-success status
        /// into an HttpRequestException, and the whole body is read into memory as the returned
        /// bytes.
        /// </summary>
        public static async Task<byte[]> GetDownloadData(string mediaId, string fileId, CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug("3Shape Wrapper Get Media Information.");
            await RefreshAccessToken(cancellationToken);
            using HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, (_baseUrl + "/v3/media/" + mediaId + "/download") + "?fileId=" + fileId);
            requestMessage.Headers.Authorization = GetAuthHeaderWithToken();
            using HttpResponseMessage responseMessage = await HttpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            cancellationToken.ThrowIfCancellationRequested();
            responseMessage.EnsureSuccessStatusCode();
            return responseMessage.Content.ReadAsByteArrayAsync().Result;
        }

        /// <summary>
        /// Returns a validated absolute API base URL from <see cref="AgentSettings.ThreeShapeServerBaseUrl"/>,
        /// or <c>null</c> if empty or not a valid website URL — callers should fall back to mDNS.
        /// </summary>
        private static string TryGetManualThreeShapeBaseUrl()
        {
            Program.Logger.LogDebug("ThreeShapeWrapper Try Get Manual ThreeShape Base Url.");
            string configuredUrl = AgentSettings.ThreeShapeServerBaseUrl?.Trim();
            // The "://" check rejects values like host:5492, which Uri would otherwise parse as an
            // absolute URI with host as the scheme.
            if (string.IsNullOrEmpty(configuredUrl) || configuredUrl.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                return null;
            }
            if (!Uri.TryCreate(configuredUrl, UriKind.Absolute, out Uri uri))
            {
                return null;
            }
            // Only http and https pass; file or other schemes return null like an unset value.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }
            return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }
    }
}
