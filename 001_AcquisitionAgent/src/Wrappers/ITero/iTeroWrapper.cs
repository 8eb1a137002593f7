/*
 * Wraps an OAuth-protected REST API for the agent. It turns an authorization code or refresh token
 * into bearer tokens, finds the regional API base address, pairs or unpairs a practice account,
 * and submits, lists, deletes and downloads scan orders. Each network call method except
 * AuthorizeCode first runs RefreshAccessToken. All but DownloadScan then run EnsureDiscoveryAsync,
 * so GetApiBaseUrl has a token and a resolved base. The access token and discovered endpoint live
 * only in instance fields. The refresh token and account id are persisted through AgentSettings,
 * and the refresh token is encrypted with machine-scope data protection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Acquisition_Agent.Wrappers.ITero
{
    /// <summary>
    /// One instance holds the session. The access token and discovered endpoint exist only here and
    /// are lost when the instance is discarded, while the refresh token and account id are read
    /// from and written to AgentSettings.
    /// </summary>
    public class ITeroWrapper
    {
        /// <summary>
        /// One serializer is reused for every request and response body, mapping JSON fields to DTO
        /// properties such as access_token, expires_in and Data by name.
        /// </summary>
        private readonly JavaScriptSerializer _jss = new JavaScriptSerializer();
        /// <summary>
        /// Shared by every call of this instance. No default headers are set, so each request
        /// attaches its own bearer Authorization header.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Renewal margin: RefreshAccessToken replaces the access token once less than five minutes
        /// of its lifetime remain, so a token is not used right up to its expiry.
        /// </summary>
        private readonly TimeSpan _tokenExpirationWindow = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Held only in memory. Null or empty means there is no usable token and forces a refresh
        /// on the next API call.
        /// </summary>
        private string _accessToken;
        /// <summary>
        /// Local-clock time computed as DateTime.Now plus expires_in, and compared against
        /// DateTime.Now in RefreshAccessToken.
        /// </summary>
        private DateTime _accessTokenExpiration;
        /// <summary>
        /// Loaded once, when the instance is created, by decrypting the persisted setting with
        /// machine scope. Each later update writes both this field and the encrypted setting.
        /// </summary>
        private string _refreshToken = AgentSettings.UnprotectString(AgentSettings.iTeroRefreshToken, DataProtectionScope.LocalMachine);

        /// <summary>
        /// Cached result of DiscoverApiEndpoint. Both parts must be non-empty before GetApiBaseUrl
        /// uses them, and RevokeAuthorization and UnPairAccount leave them as they are.
        /// </summary>
        private string _discoveryDomain;
        private string _discoveryPath;

        /// <summary>
        /// True whenever any refresh token is held, whether or not the server still accepts it.
        /// RefreshAccessToken clears the token when the server answers 400 or 401, which turns this
        /// false.
        /// </summary>
        public bool IsAuthorized => !string.IsNullOrEmpty(_refreshToken);
        /// <summary>
        /// -1 is the unpaired value written by RevokeAuthorization and UnPairAccount. PairAccount
        /// stores the chosen id.
        /// </summary>
        public bool IsPaired => AccountId != -1;

        /// <summary>
        /// Read and written through AgentSettings rather than a field, so every instance sees the
        /// same paired account. Only this class can set it.
        /// </summary>
        public int AccountId
        {
            get => AgentSettings.iTeroAccountId;
            private set => AgentSettings.iTeroAccountId = value;
        }

        /// <summary>
        /// Clears the local credentials and the pairing without contacting the server. Afterwards
        /// IsAuthorized and IsPaired are both false until AuthorizeCode and PairAccount run again.
        /// </summary>
        public void RevokeAuthorization()
        {
            _accessToken              = string.Empty;
            _accessTokenExpiration    = DateTime.MinValue;
            _refreshToken             = string.Empty;
            // Persisted as empty rather than encrypted, matching what RefreshAccessToken writes
            // when the server rejects the token.
            AgentSettings.iTeroRefreshToken = string.Empty;
            AccountId                 = -1;
        }

        /// <summary>
        /// Performs the OAuth authorization-code grant: it posts the code with the client
        /// credentials and redirect URI, then stores the returned access token, its expiry and the
        /// refresh token. Unlike the other network calls it does not run RefreshAccessToken first,
        /// since no refresh token may exist yet.
        /// </summary>
        public async Task AuthorizeCode(string authorizationCode, CancellationToken cancellationToken)
        {
            TokenResponse response;
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{AgentSettings.iTeroOAuthBaseUrl}/oauth2/token"))
            {
                // Missing client settings are sent as empty strings rather than left out, because
                // FormUrlEncodedContent encodes the pairs exactly as given.
                var formData = new Dictionary<string, string>
                {
                    { "code",          authorizationCode },
                    { "grant_type",    "authorization_code" },
                    { "client_id",     AgentSettings.iTeroClientId         ?? "" },
                    { "client_secret", AgentSettings.iTeroClientSecret      ?? "" },
                    { "redirect_uri",  AgentSettings.iTeroRedirectUri       ?? "" },
                };

                requestMessage.Content = new FormUrlEncodedContent(formData);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    // Cancellation is checked again after the response arrives, so a cancel that
                    // races the send still stops before any token state changes.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Any non-2xx answer throws HttpRequestException here, and the previous tokens
                    // stay untouched.
                    responseMessage.EnsureSuccessStatusCode();
                    var responseBody = await responseMessage.Content.ReadAsStringAsync();
                    response = _jss.Deserialize<TokenResponse>(responseBody);
                }
            }

            _accessToken           = response.access_token;
            // Example: an expires_in of 3600 gives an expiry one hour from now, and
            // RefreshAccessToken renews after about 55 minutes because of the five-minute window.
            _accessTokenExpiration = DateTime.Now + TimeSpan.FromSeconds(response.expires_in);
            _refreshToken          = response.refresh_token;

            // Persisted encrypted so that a later instance picks it up through the _refreshToken
            // initializer.
            AgentSettings.iTeroRefreshToken = AgentSettings.ProtectString(_refreshToken, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Asks the configured base URL for the regional third-party API location and caches the
        /// first entry's domain and path. It sends the current _accessToken, so callers run
        /// RefreshAccessToken before EnsureDiscoveryAsync.
        /// </summary>
        private async Task DiscoverApiEndpoint(CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug("iTero: DiscoverApiEndpoint requesting region API discovery.");
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get,
                $"{AgentSettings.iTeroBaseUrl}/api/third-party/v2/api-discovery-by-name-and-version?discoveryName=third-party&version=2"))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    responseMessage.EnsureSuccessStatusCode();
                    var responseBody = await responseMessage.Content.ReadAsStringAsync();
                    var discovery = _jss.Deserialize<DiscoveryResponse>(responseBody);

                    // Only the first listed API is used. An empty or missing list leaves the cache
                    // empty, so GetApiBaseUrl falls back to the configured base URL and the next
                    // EnsureDiscoveryAsync call tries discovery again.
                    if (discovery.APIs != null && discovery.APIs.Length > 0)
                    {
                        _discoveryDomain = discovery.APIs[0].Domain;
                        _discoveryPath   = discovery.APIs[0].Path;
                        Program.Logger.LogDebug($"iTero: DiscoverApiEndpoint resolved domain={_discoveryDomain}, path={_discoveryPath}.");
                    }
                    else
                    {
                        Program.Logger.LogWarning("iTero: DiscoverApiEndpoint returned no APIs in the response.");
                    }
                }
            }
        }

        /// <summary>
        /// Joins the discovered domain and path with exactly one slash, or falls back to the
        /// configured base URL when either part is missing. Example: domain "host/" and path
        /// "/third-party/v2" give "host/third-party/v2".
        /// </summary>
        private string GetApiBaseUrl()
        {
            if (!string.IsNullOrEmpty(_discoveryDomain) && !string.IsNullOrEmpty(_discoveryPath))
            {
                var domain = _discoveryDomain.TrimEnd('/');
                var path   = _discoveryPath.TrimStart('/');
                return $"{domain}/{path}";
            }

            return AgentSettings.iTeroBaseUrl;
        }

        /// <summary>
        /// Runs discovery only while the cache is incomplete, so after one successful discovery
        /// this instance sends no further discovery requests.
        /// </summary>
        private async Task EnsureDiscoveryAsync(CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(_discoveryDomain) || string.IsNullOrEmpty(_discoveryPath))
            {
                Program.Logger.LogDebug("iTero: EnsureDiscoveryAsync discovery not cached; calling DiscoverApiEndpoint.");
                await DiscoverApiEndpoint(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Program.Logger.LogDebug("iTero: EnsureDiscoveryAsync using cached discovery (domain/path already set).");
            }
        }

        /// <summary>
        /// Lists the accounts reachable with the current authorization and returns the Data array
        /// as deserialized; it is null if the response lacks that field.
        /// </summary>
        public async Task<RelatedAccount[]> GetRelatedAccounts(CancellationToken cancellationToken)
        {
            await RefreshAccessToken(cancellationToken).ConfigureAwait(false);
            await EnsureDiscoveryAsync(cancellationToken).ConfigureAwait(false);

            RelatedAccountsResponse response;
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, $"{GetApiBaseUrl()}/related-accounts"))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    responseMessage.EnsureSuccessStatusCode();
                    var responseBody = await responseMessage.Content.ReadAsStringAsync();
                    response = _jss.Deserialize<RelatedAccountsResponse>(responseBody);
                }
            }

            return response.Data;
        }

        /// <summary>
        /// Pairs the given account and adopts the token set returned inside the pairing response.
        /// AccountId is stored only after the response succeeds and is parsed.
        /// </summary>
        public async Task PairAccount(int accountId, CancellationToken cancellationToken)
        {
            await RefreshAccessToken(cancellationToken).ConfigureAwait(false);
            await EnsureDiscoveryAsync(cancellationToken).ConfigureAwait(false);

            PairResponse response;
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Put, $"{GetApiBaseUrl()}/pair-account"))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                var requestBody = new PairRequest { AccountId = accountId };
                var json        = _jss.Serialize(requestBody);
                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    responseMessage.EnsureSuccessStatusCode();
                    var responseBody = await responseMessage.Content.ReadAsStringAsync();
                    response = _jss.Deserialize<PairResponse>(responseBody);
                }
            }

            AccountId = accountId;
            // The pairing response's tokens replace the current access and refresh tokens, and the
            // refresh token is re-persisted below so a new instance loads it.
            _accessToken           = response.Data.OAuthResponse.access_token;
            _accessTokenExpiration = DateTime.Now + TimeSpan.FromSeconds(response.Data.OAuthResponse.expires_in);
            _refreshToken          = response.Data.OAuthResponse.refresh_token;

            AgentSettings.iTeroRefreshToken = AgentSettings.ProtectString(_refreshToken, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Sends the stored AccountId in the body of a DELETE to unpair, then marks the wrapper as
        /// unpaired. The refresh token is kept, so IsAuthorized stays true, and clearing the access
        /// token forces the next call to fetch a fresh one.
        /// </summary>
        public async Task UnPairAccount(CancellationToken cancellationToken)
        {
            await RefreshAccessToken(cancellationToken).ConfigureAwait(false);
            await EnsureDiscoveryAsync(cancellationToken).ConfigureAwait(false);

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Delete, $"{GetApiBaseUrl()}/unpair-account"))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                var requestBody = new PairRequest { AccountId = AccountId };
                var json        = _jss.Serialize(requestBody);
                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    responseMessage.EnsureSuccessStatusCode();
                }
            }

            AccountId           = -1;
            _accessToken        = string.Empty;
            _accessTokenExpiration = DateTime.MinValue;
        }

        /// <summary>
        /// Reads the practice configuration and returns only its doctor list.
        /// </summary>
        public async Task<PracticeDoctor[]> GetDoctorIds(CancellationToken cancellationToken)
        {
            await RefreshAccessToken(cancellationToken).ConfigureAwait(false);
            await EnsureDiscoveryAsync(cancellationToken).ConfigureAwait(false);

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, $"{GetApiBaseUrl()}/practice-configuration"))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    responseMessage.EnsureSuccessStatusCode();
                    var responseBody = await responseMessage.Content.ReadAsStringAsync();
                    var response     = _jss.Deserialize<PracticeConfigurationResponse>(responseBody);

                    return response.Data.Doctors;
                }
            }
        }

        /// <summary>
        /// Posts the scan request serialized as JSON and returns the string found in the response's
        /// Data field.
        /// </summary>
        public async Task<string> ScanRequest(ScanRequest scanRequest, CancellationToken cancellationToken)
        {
            await RefreshAccessToken(cancellationToken).ConfigureAwait(false);
            await EnsureDiscoveryAsync(cancellationToken).ConfigureAwait(false);

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{GetApiBaseUrl()}/scan-request"))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                var json = _jss.Serialize(scanRequest);
                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    responseMessage.EnsureSuccessStatusCode();
                    var responseBody = await responseMessage.Content.ReadAsStringAsync();
                    var response     = _jss.Deserialize<ScanRequestResponse>(responseBody);

                    return response.Data;
                }
            }
        }

        /// <summary>
        /// Removes a scan request from iTero: DELETE {base}/scan-request/{rxId}.
        /// Failures are logged and not rethrown.
        /// </summary>
        public async Task DeleteScanRequestAsync(string rxId, CancellationToken cancellationToken)
        {
            // Everything inside the try ends in the catch below and is only logged: a null rxId, a
            // token rejection, a discovery error and cancellation alike. The returned task
            // therefore completes normally in all of these cases.
            try
            {
                await RefreshAccessToken(cancellationToken).ConfigureAwait(false);
                await EnsureDiscoveryAsync(cancellationToken).ConfigureAwait(false);

                // The id is trimmed and percent-encoded, so spaces or reserved characters in it
                // cannot alter the request path.
                var encodedId = Uri.EscapeDataString(rxId.Trim());
                var baseUrl   = GetApiBaseUrl();
                var requestUri = $"{baseUrl}/scan-request/{encodedId}";

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Delete, requestUri))
                {
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                    using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                    {
                        // Any 2xx status counts as deleted. The success log shows the trimmed id,
                        // while the failure logs below show the id as passed in.
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            Program.Logger.LogInfo($"iTero: deleted scan request RxId={rxId.Trim()}.");
                            return;
                        }

                        var errBody = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Program.Logger.LogError($"iTero: DELETE scan-request failed. Status: {(int)responseMessage.StatusCode} {responseMessage.StatusCode}. RxId: {rxId}. Response: {errBody}");
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Logger.LogError($"iTero: DELETE scan-request failed for RxId={rxId}. {ex.Message}");
                Program.Logger.LogError(ex);
            }
        }

        /// <summary>
        /// Builds the iTero GET /orders/practice URI for one page, passing the day as a yyyy-MM-dd dateFrom value.
        /// </summary>
        private static string BuildPracticeOrdersRequestUri(
            string apiBase,
            int offset,
            int pageSize,
            DateTime localDay)
        {
            // Invariant culture gives ASCII digits and the Gregorian calendar whatever the
            // machine's locale. Only the date part of localDay is sent, so its time of day and
            // Kind have no effect.
            var dayStr = localDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var sb = new StringBuilder(
                $"{apiBase}/orders/practice" +
                $"?offset={offset}" +
                $"&pageSize={pageSize}");
            // Only the date value is escaped; offset and pageSize are integers placed in by
            // interpolation.
            sb.Append("&dateFrom=");
            sb.Append(Uri.EscapeDataString(dayStr));
            return sb.ToString();
        }

        /// <summary>
        /// Fetches one page and returns its Data object, or null when the body has no Data. Only
        /// 200 counts as success: 401 and 403 throw UnauthorizedAccessException, and any other
        /// status throws HttpRequestException, each after logging the request URI and response
        /// body.
        /// </summary>
        private async Task<PracticeOrdersPage> FetchPracticeOrdersPageAsync(string requestUri, CancellationToken cancellationToken)
        {
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, requestUri))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Compared against 200 exactly, so other 2xx codes such as 204 are treated as
                    // failures as well.
                    if (responseMessage.StatusCode != HttpStatusCode.OK)
                    {
                        var bodyErr = await responseMessage.Content.ReadAsStringAsync();
                        if (responseMessage.StatusCode == HttpStatusCode.Unauthorized
                            || responseMessage.StatusCode == HttpStatusCode.Forbidden)
                        {
                            Program.Logger.LogError(
                                $"iTero GetOrders authorization failed. Status: {responseMessage.StatusCode}. Request: {requestUri}. Response: {bodyErr}");
                            throw new UnauthorizedAccessException("iTero GetOrders returned Unauthorized or Forbidden.");
                        }

                        Program.Logger.LogError(
                            $"iTero GetOrders failed. Status: {(int)responseMessage.StatusCode} {responseMessage.StatusCode}. Request: {requestUri}. Response: {bodyErr}");
                        throw new HttpRequestException(
                            $"iTero GetOrders failed with HTTP {(int)responseMessage.StatusCode} ({responseMessage.StatusCode}).");
                    }

                    var responseBody = await responseMessage.Content.ReadAsStringAsync();
                    PracticeOrdersListResponse response;
                    // A body that does not deserialize into the DTO is logged with its full text
                    // and then rethrown unchanged.
                    try
                    {
                        response = _jss.Deserialize<PracticeOrdersListResponse>(responseBody);
                    }
                    catch (Exception ex)
                    {
                        Program.Logger.LogError($"iTero GetOrders failed to deserialize. Request: {requestUri}. Body: {responseBody}");
                        Program.Logger.LogError(ex);
                        throw;
                    }

                    // A null Data is logged but not thrown. ListPracticeOrdersForDateAsync treats
                    // the null page as the end of the listing.
                    var data = response?.Data;
                    if (data == null)
                    {
                        Program.Logger.LogError($"iTero GetOrders: response Data was null. Request: {requestUri}. Body: {responseBody}");
                    }
                    else
                    {
                        var resultCount = data.Results == null ? 0 : data.Results.Length;
                        Program.Logger.LogDebug($"iTero: FetchPracticeOrdersPageAsync OK. Request: {requestUri}. Results={resultCount}, HasMore={data.HasMore}, PageSize={data.PageSize}.");
                    }

                    return data;
                }
            }
        }

        /// <summary>
        /// Collects every order for one day by paging with offset and page size until the server
        /// reports no more. The token refresh and base URL lookup happen once before the loop, so
        /// every page of a long listing uses the same token.
        /// </summary>
        private async Task<List<PracticeOrder>> ListPracticeOrdersForDateAsync(DateTime date, CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug($"iTero: ListPracticeOrdersForDateAsync starting for local date {date:yyyy-MM-dd}.");
            await RefreshAccessToken(cancellationToken).ConfigureAwait(false);
            await EnsureDiscoveryAsync(cancellationToken).ConfigureAwait(false);

            var apiBase            = GetApiBaseUrl();
            var ordersList         = new List<PracticeOrder>();
            var offset             = 0;
            var pagesFetched       = 0;
            Program.Logger.LogDebug($"iTero: ListPracticeOrdersForDateAsync apiBase={apiBase}.");

            // How long this runs depends on the server: the loop ends only on HasMore false, a
            // null page, an exception or cancellation.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // 1024 is the page size requested each time, but the PageSize the server reports
                // decides the offset step below.
                var uri = BuildPracticeOrdersRequestUri(
                    apiBase,
                    offset,
                    1024,
                    date);

                Program.Logger.LogDebug($"iTero: ListPracticeOrdersForDateAsync fetching page index {pagesFetched}, offset={offset}, uri={uri}");

                var page = await FetchPracticeOrdersPageAsync(uri, cancellationToken).ConfigureAwait(false);
                if (page == null)
                {
                    Program.Logger.LogWarning($"iTero: ListPracticeOrdersForDateAsync received null page at offset {offset}; stopping pagination.");
                    break;
                }

                pagesFetched++;
                // A missing Results array is treated as an empty page, and null entries are
                // dropped, so the callers' filters see only real orders.
                foreach (var o in page.Results ?? Array.Empty<PracticeOrder>())
                {
                    if (o != null)
                    {
                        ordersList.Add(o);
                    }
                }

                Program.Logger.LogDebug($"iTero: ListPracticeOrdersForDateAsync page {pagesFetched - 1}: cumulative orders={ordersList.Count}, HasMore={page.HasMore}.");

                if (!page.HasMore)
                {
                    break;
                }

                // Example: if the server reports PageSize 500 with HasMore true, the offsets go 0,
                // 500, 1000. A reported size of 0 or less falls back to 1024 so the offset still
                // advances.
                var pageSz = page.PageSize > 0 ? page.PageSize : 1024;
                offset += pageSz;
            }

            Program.Logger.LogDebug($"iTero: ListPracticeOrdersForDateAsync finished for {date:yyyy-MM-dd}: {ordersList.Count} order(s) from {pagesFetched} page(s).");
            return ordersList;
        }

        /// <summary>
        /// Builds the set of RxIds already present for the day. TryFindCompletedNewPracticeOrder
        /// uses this set to exclude existing orders.
        /// </summary>
        public async Task<HashSet<string>> GetPracticeOrderRxIdBaselineForDate(DateTime date, CancellationToken cancellationToken)
        {
            Program.Logger.LogDebug($"iTero: GetPracticeOrderRxIdBaselineForDate starting for local date {date:yyyy-MM-dd}.");
            var orders = await ListPracticeOrdersForDateAsync(date, cancellationToken).ConfigureAwait(false);
            // Ids are trimmed and compared ignoring case, so " ab1" and "AB1" count as one entry.
            // Blank ids are skipped.
            var set    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in orders)
            {
                if (o != null && !string.IsNullOrWhiteSpace(o.RxId))
                {
                    set.Add(o.RxId.Trim());
                }
            }

            Program.Logger.LogDebug($"iTero: GetPracticeOrderRxIdBaselineForDate completed for {date:yyyy-MM-dd}: {set.Count} unique RxId(s) from {orders.Count} order row(s).");
            return set;
        }

        /// <summary>
        /// Lists the day's orders again and picks one that is missing from baselineRxIds, has the
        /// given chart number and has Completed status; among several matches the latest
        /// ScanningDate wins. Returns null when nothing qualifies yet, so a caller can call again
        /// later.
        /// </summary>
        public async Task<PracticeOrder> TryFindCompletedNewPracticeOrder(
            ISet<string> baselineRxIds,
            string patientChartNumber,
            DateTime date,
            CancellationToken cancellationToken)
        {
            var orders = await ListPracticeOrdersForDateAsync(date, cancellationToken).ConfigureAwait(false);
            PracticeOrder best  = null;
            var bestScanUtc     = DateTime.MinValue;

            foreach (var o in orders)
            {
                if (o == null || string.IsNullOrWhiteSpace(o.RxId))
                {
                    continue;
                }

                var rxId = o.RxId.Trim();
                // The lookup uses the set's own comparer, so passing the HashSet from
                // GetPracticeOrderRxIdBaselineForDate makes this check case-insensitive. The id is
                // trimmed the same way that set was built.
                if (baselineRxIds.Contains(rxId))
                {
                    continue;
                }

                if (!PatientChartMatches(o.PatientChartNumber, patientChartNumber))
                {
                    continue;
                }

                if (!IsPracticeOrderCompleted(o))
                {
                    continue;
                }

                // Parsed only for orders that passed every filter. A null or unparsable
                // ScanningDate throws here and ends the whole search.
                var scanUtc = ParseScanningDateUtc(o.ScanningDate);
                // Strictly greater keeps the first-listed order when two candidates have the same
                // scan time.
                if (best == null || scanUtc > bestScanUtc)
                {
                    best       = o;
                    bestScanUtc = scanUtc;
                }
            }

            if (best != null)
            {
                Program.Logger.LogInfo($"iTero: selected new completed order OrderId={best.OrderId}, RxId={best.RxId}, Status={best.Status}.");
            }
            else
            {
                Program.Logger.LogDebug($"iTero: no new completed order yet for chart {patientChartNumber} on {date:yyyy-MM-dd}.");
            }

            return best;
        }

        /// <summary>
        /// Orders without a chart number never match. The preferred id is trimmed and compared
        /// ignoring case, and a null preferred id matches nothing, since string.Equals is false
        /// when exactly one side is null.
        /// </summary>
        private static bool PatientChartMatches(string orderChart, string preferredPatientId)
        {
            if (string.IsNullOrWhiteSpace(orderChart))
            {
                return false;
            }

            return string.Equals(orderChart.Trim(), preferredPatientId?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the status text Completed, in any letter case, counts. A null order or null status
        /// gives false.
        /// </summary>
        private static bool IsPracticeOrderCompleted(PracticeOrder order)
        {
            return string.Equals(order?.Status, "Completed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Timestamps without an offset are taken as UTC, and those with an offset are converted.
        /// Example: 10:00 with +02:00 becomes 08:00 UTC.
        /// </summary>
        private static DateTime ParseScanningDateUtc(string scanningDateIso)
        {
            return DateTimeOffset.Parse(
                scanningDateIso,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal).UtcDateTime;
        }

        /// <summary>
        /// Downloads the IDE from iTero. When <paramref name="retryOnIdeNotFound"/> is true and the response is HTTP 404,
        /// waits one minute and retries (up to three attempts total) before giving up.
        /// </summary>
        public async Task<byte[]> DownloadScan(string downloadUrl, CancellationToken cancellationToken, bool retryOnIdeNotFound = false)
        {
            // A null or empty URL returns an empty array without sending a request, the same
            // result a failed download gives.
            if (string.IsNullOrEmpty(downloadUrl))
            {
                return Array.Empty<byte>();
            }

            const int maxAttempts = 3;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // The token is refreshed on every attempt because the one-minute wait between
                // attempts can bring it inside the renewal window.
                await RefreshAccessToken(cancellationToken).ConfigureAwait(false);

                var (statusCode, bytes) = await DownloadScanOnceAsync(downloadUrl, cancellationToken).ConfigureAwait(false);
                if (statusCode == HttpStatusCode.OK)
                {
                    return bytes;
                }

                // Trace: three 404s give attempt 1, a wait, attempt 2, a wait, attempt 3, then an
                // empty result, so at most two minutes of waiting. Any other status, or a 404
                // without the flag, returns empty at once.
                if (retryOnIdeNotFound && statusCode == HttpStatusCode.NotFound && attempt < maxAttempts)
                {
                    Program.Logger.LogInfo($"iTero: IDE asset not available yet (HTTP 404). Waiting 1 minute before retry ({attempt} of {maxAttempts}).");
                    // The delay observes the cancellation token and throws if it is cancelled
                    // during the wait.
                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
                    continue;
                }

                return Array.Empty<byte>();
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Sends one authenticated GET and returns the status, with the body bytes only on 200;
        /// other statuses do not throw. downloadUrl is used as given and is not joined to the
        /// discovered base URL.
        /// </summary>
        private async Task<(HttpStatusCode StatusCode, byte[] Bytes)> DownloadScanOnceAsync(string downloadUrl, CancellationToken cancellationToken)
        {
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    if (responseMessage.StatusCode == HttpStatusCode.OK)
                    {
                        var bytes = await responseMessage.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        return (HttpStatusCode.OK, bytes);
                    }

                    return (responseMessage.StatusCode, Array.Empty<byte>());
                }
            }
        }

        /// <summary>
        /// Returns early while the cached access token has at least five minutes left. Otherwise it
        /// runs the refresh-token grant and stores the new token and its expiry.
        /// </summary>
        private async Task RefreshAccessToken(CancellationToken cancellationToken)
        {
            // Example: with 4 minutes 59 seconds left the token is below the window and gets
            // renewed, while exactly 5 minutes left still counts as valid.
            if (!string.IsNullOrEmpty(_accessToken) && (_accessTokenExpiration - DateTime.Now) >= _tokenExpirationWindow)
            {
                Program.Logger.LogDebug("iTero: RefreshAccessToken using existing access token (within expiration window).");
                return; // token still valid
            }

            Program.Logger.LogDebug("iTero: RefreshAccessToken requesting new access token from OAuth.");
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{AgentSettings.iTeroOAuthBaseUrl}/oauth2/token"))
            {
                var formData = new Dictionary<string, string>
                {
                    { "refresh_token", _refreshToken },
                    { "grant_type",    "refresh_token" },
                    { "client_id",     AgentSettings.iTeroClientId     ?? "" },
                    { "client_secret", AgentSettings.iTeroClientSecret ?? "" },
                };

                requestMessage.Content = new FormUrlEncodedContent(formData);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // 400 and 401 are read as a rejected refresh token. All credentials are wiped
                    // in memory and in settings, so IsAuthorized turns false until AuthorizeCode
                    // runs again.
                    if (responseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                        responseMessage.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        _accessToken           = string.Empty;
                        _accessTokenExpiration = DateTime.MinValue;
                        _refreshToken          = string.Empty;

                        AgentSettings.iTeroRefreshToken = string.Empty;

                        throw new UnauthorizedAccessException("The iTero refresh token has expired. Please log in again to re-authenticate.");
                    }

                    // Other failures, such as a 5xx, throw HttpRequestException and keep the
                    // current refresh token for a later attempt.
                    responseMessage.EnsureSuccessStatusCode();

                    var responseBody = await responseMessage.Content.ReadAsStringAsync();
                    var response     = _jss.Deserialize<TokenResponse>(responseBody);

                    _accessToken           = response.access_token;
                    _accessTokenExpiration = DateTime.Now + TimeSpan.FromSeconds(response.expires_in);

                    // The server may leave out a new refresh token. The current one is kept, and
                    // the setting is rewritten only when a replacement arrives.
                    if (!string.IsNullOrEmpty(response.refresh_token))
                    {
                        _refreshToken = response.refresh_token;

                        AgentSettings.iTeroRefreshToken = AgentSettings.ProtectString(_refreshToken, DataProtectionScope.LocalMachine);
                    }
                    Program.Logger.LogDebug("iTero: RefreshAccessToken new access token stored.");
                }
            }
        }
    }
}
