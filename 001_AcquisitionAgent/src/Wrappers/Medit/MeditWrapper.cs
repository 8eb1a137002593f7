using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GalneZo.Common;
using Newtonsoft.Json;

namespace Acquisition_Agent.Wrappers.Medit
{
    /// <summary>
    /// Process-wide Medit Link sign-in and REST client; the refresh token is kept in settings.
    /// </summary>
    public static class MeditWrapper
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        private static readonly TimeSpan AccessTokenExpirationWindow = TimeSpan.FromMinutes(5);

        private static string _accessToken = string.Empty;

        private static DateTime _accessTokenExpiration = DateTime.MinValue;

        private static string RefreshToken
        {
            get => AgentSettings.UnprotectString(AgentSettings.MeditRefreshToken, DataProtectionScope.LocalMachine);
            set => AgentSettings.MeditRefreshToken = AgentSettings.ProtectString(value, DataProtectionScope.LocalMachine);
        }

        private static DateTime RefreshTokenExpiration
        {
            get => DateTime.TryParse(AgentSettings.MeditRefreshTokenTimeout, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ? result : DateTime.MinValue;
            set => AgentSettings.MeditRefreshTokenTimeout = value.ToString(CultureInfo.InvariantCulture);
        }

        public static async Task<bool> IsAuthorized(CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug("MeditWrapper checking authorization.");
            if (string.IsNullOrEmpty(RefreshToken) || RefreshTokenExpiration <= DateTime.Now)
            {
                return false;
            }
            await RefreshAccessToken(cancellationToken).ConfigureAwait(false);
            return !string.IsNullOrEmpty(_accessToken) && _accessTokenExpiration > DateTime.Now;
        }

        /// <summary>
        /// Exchanges the sign-in code for tokens; an empty code signs the user out.
        /// </summary>
        public static async Task AuthorizeCode(string authorizationCode, string state, string scope, CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug("MeditWrapper authorizing code.");
            if (string.IsNullOrEmpty(authorizationCode))
            {
                ClearTokens();
                return;
            }
            await RequestTokens(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", authorizationCode },
                { "redirect_uri", AgentSettings.MeditOAuthRedirectUri },
                { "scope", scope },
                { "state", state }
            }, cancellationToken).ConfigureAwait(false);
        }

        public static void ClearTokens()
        {
            Program.Logger.LogDebug("MeditWrapper clearing tokens.");
            _accessToken = string.Empty;
            _accessTokenExpiration = DateTime.MinValue;
            RefreshToken = string.Empty;
            RefreshTokenExpiration = DateTime.MinValue;
        }

        private static async Task RefreshAccessToken(CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(_accessToken) && _accessTokenExpiration - DateTime.Now >= AccessTokenExpirationWindow)
            {
                return;
            }
            await RequestTokens(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", RefreshToken }
            }, cancellationToken).ConfigureAwait(false);
        }

        private static async Task RequestTokens(Dictionary<string, string> formData, CancellationToken cancellationToken)
        {
            formData.Add("client_id", AgentSettings.MeditClientId);
            formData.Add("client_secret", AgentSettings.MeditClientSecret);
            TokenResponse tokenResponse;
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, AgentSettings.MeditOAuthBaseUrl + "/oauth/token"))
            {
                requestMessage.Content = new FormUrlEncodedContent(formData);
                using HttpResponseMessage responseMessage = await HttpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                string responseBody = await responseMessage.Content.ReadAsStringAsync();
                Program.Logger.LogDebug($"Status: {responseMessage.StatusCode}");
                if (!responseMessage.IsSuccessStatusCode)
                {
                    throw new Exception(responseBody);
                }
                tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(responseBody);
            }
            _accessToken = tokenResponse.access_token;
            _accessTokenExpiration = DateTime.Now + TimeSpan.FromSeconds(tokenResponse.expires_in);
            // A refresh may come back without a new refresh token; the stored one is kept then.
            if (!string.IsNullOrEmpty(tokenResponse.refresh_token))
            {
                RefreshToken = tokenResponse.refresh_token;
                RefreshTokenExpiration = DateTime.Now + TimeSpan.FromSeconds(tokenResponse.refresh_token_exp);
            }
        }

        public static Task<UserResponse> GetUser(CancellationToken cancellationToken)
            => Get<UserResponse>("/v1/users/me", cancellationToken);

        /// <summary>
        /// One page of the group's cases for the patient code; null when the server has none.
        /// </summary>
        public static Task<GetCasesResponse> GetCases(string groupUuid, string patientId, int page, CancellationToken cancellationToken)
            => Get<GetCasesResponse>($"/v1/groups/{groupUuid}/cases?patientCode={Uri.EscapeDataString(patientId)}&page={page}", cancellationToken);

        public static Task<GetCaseResponse> GetCase(string groupUuid, string caseId, CancellationToken cancellationToken)
            => Get<GetCaseResponse>($"/v1/groups/{groupUuid}/cases/{caseId}", cancellationToken);

        public static Task<GetFileResponse> GetFile(string groupUuid, string fileUuid, CancellationToken cancellationToken)
            => Get<GetFileResponse>($"/v1/groups/{groupUuid}/files/{fileUuid}", cancellationToken);

        private static async Task<T> Get<T>(string path, CancellationToken cancellationToken) where T : class
        {
            await RefreshAccessToken(cancellationToken).ConfigureAwait(false);
            using HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, AgentSettings.MeditApiBaseUrl + path);
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using HttpResponseMessage responseMessage = await HttpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            string responseBody = await responseMessage.Content.ReadAsStringAsync();
            Program.Logger.LogDebug($"Status: {responseMessage.StatusCode} Response: {responseBody}");
            if (responseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            if (!responseMessage.IsSuccessStatusCode)
            {
                throw new Exception(responseBody);
            }
            return JsonConvert.DeserializeObject<T>(responseBody);
        }

        /// <summary>
        /// Opens Medit Link through its registered URL scheme (xdg-open on Unix) with the patient, so
        /// new cases carry the patient id as their code.
        /// </summary>
        public static void LaunchMeditLink(string patientId, string firstName, string lastName, long? dateOfBirth, string gender)
        {
            string url = "meditlink://patient?code=" + Uri.EscapeDataString(patientId)
                + "&firstName=" + Uri.EscapeDataString(firstName)
                + "&lastName=" + Uri.EscapeDataString(lastName)
                + "&birthDate=" + (dateOfBirth.HasValue ? dateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyy-MM-dd") : string.Empty)
                + "&gender=" + Uri.EscapeDataString(gender);
            Program.Logger.LogDebug("Launching Medit Link: " + url);
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") : new ProcessStartInfo(url));
        }
    }
}
