using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalneZo.Common.ImageVerify
{
    /// <summary>
    /// Client for the ImageVerify API. Submit request JSON and retrieve results by AnalysisId.
    /// The token is obtained via the provided delegate and sent through the shared HttpClient.
    /// </summary>
    public class ImageVerifyApiClient : IImageVerifyApiClient
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Called before every request, so the token can be renewed between calls.
        /// </summary>
        private readonly System.Func<CancellationToken, Task<string>> _getAccessTokenAsync;
        private readonly string _baseUrl;
        private readonly string? _xTenantId;

        public ImageVerifyApiClient(
            HttpClient httpClient,
            System.Func<CancellationToken, Task<string>> getAccessTokenAsync,
            string baseUrl,
            string? xTenantId = null)
        {
            _httpClient = httpClient ?? throw new System.ArgumentNullException(nameof(httpClient));
            _getAccessTokenAsync = getAccessTokenAsync ?? throw new System.ArgumentNullException(nameof(getAccessTokenAsync));
            // A trailing slash is trimmed so the URL builders can join paths. A null base becomes
            // an empty string.
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            // Null becomes an empty string. The header is then skipped by the whitespace check
            // when requests are sent.
            _xTenantId = xTenantId ?? "";
        }

        /// <summary>
        /// Submit a request to the Image Verify API.
        /// Returns the full response body when successful; throws if the request failed at submission.
        /// </summary>
        /// <param name="requestJson">JSON payload of the request body.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Response body (full JSON string) when submit succeeds.</returns>
        public async Task<string> SubmitForImageVerifyAsync(
            string requestJson,
            CancellationToken cancellationToken = default)
        {
            var url = ImageVerifyApiUrls.BuildSubmitUrl(_baseUrl);
            // A new token is fetched for each call. Cancellation is passed on to the token
            // delegate.
            var token = await _getAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            AddAuthorizationHeaders(req, token);
            // A null payload goes out as an empty body, not as an exception.
            req.Content = new StringContent(requestJson ?? "", Encoding.UTF8, "application/json");
            using var response = await _httpClient.SendAsync(req, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so a failure message can include it.
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A non-success status throws with the numeric code and body. For example, a 401 gives
            // "submit failed (401): ...".
            if (!response.IsSuccessStatusCode)
                throw new System.InvalidOperationException($"Image Verify API submit failed ({(int)response.StatusCode}): {body}");
            return body;
        }

        /// <summary>
        /// Get the image verify result for an analysis id (polling).
        /// Returns the full response body as-is, whatever the status code. Callers decide how to interpret and display the content.
        /// </summary>
        /// <param name="analysisId">The analysis ID returned from the submit call.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Full response body (JSON string) to include in the result. Never null.</returns>
        public async Task<string> GetImageVerifyResultAsync(string analysisId, CancellationToken cancellationToken = default)
        {
            var url = ImageVerifyApiUrls.BuildGetResultUrl(_baseUrl, analysisId);
            var token = await _getAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthorizationHeaders(req, token);
            // Unlike submit, there is no status check here. Error bodies are returned to the
            // caller as results.
            using var response = await _httpClient.SendAsync(req, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return body ?? throw new System.InvalidOperationException("Image Verify API returned empty response.");
        }

        /// <summary>
        /// Sets the bearer token on each request rather than on the shared HttpClient, so
        /// concurrent calls never overwrite each other's headers.
        /// </summary>
        private void AddAuthorizationHeaders(HttpRequestMessage request, string token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The tenant header is sent only when a non-blank tenant id was given.
            if (!string.IsNullOrWhiteSpace(_xTenantId))
                request.Headers.Add("X-Tenant-Id", _xTenantId);
        }
    }
}
