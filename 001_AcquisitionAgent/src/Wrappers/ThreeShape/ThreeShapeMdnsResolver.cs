using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Zeroconf;

namespace Acquisition_Agent.Wrappers.ThreeShape
{
    public static class ThreeShapeMdnsResolver
    {
        /// <summary>
        /// Gets the UNITE API base URL for the peer whose JWT <c>company_id</c> i.e. <c>companyId</c> key on
        /// <c>_https._tcp</c> TXT is a match, and the type is 3ShapeWebService.
        /// </summary>
        public static async Task<string> ResolveBaseUrlAsync(
            string companyId,
            TimeSpan browseTimeout,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(companyId))
            {
                Program.Logger.LogDebug("CompanyID is empty");
                return null;
            }

            try
            {
                // The callback may run while browsing is still in progress, so additions to hosts
                // go through the lock.
                var hosts = new List<IZeroconfHost>();
                var hostLock = new object();
                // Browses with two retries spaced two seconds apart; hosts is read only after the
                // awaited task completes.
                await ZeroconfResolver
                    .ResolveAsync(
                        HttpsTcpLocal,
                        browseTimeout,
                        retries: 2,
                        retryDelayMilliseconds: 2_000,
                        callback: h =>
                        {
                            if (h == null)
                            {
                                return;
                            }

                            lock (hostLock)
                            {
                                hosts.Add(h);
                            }
                        },
                        cancellationToken:cancellationToken,
                        netInterfacesToSendRequestOn:null)
                    .ConfigureAwait(false);

                if (hosts.Count == 0)
                {
                    Program.Logger.LogDebug("No _https._tcp hosts found.");
                    return null;
                }

                var candidates = new List<UniteHostCandidate>();
                foreach (var host in hosts)
                {
                    // Hosts without a service map are skipped; a host can add several candidates,
                    // one for each matching TXT property set.
                    if (host?.Services == null)
                    {
                        continue;
                    }

                    candidates.AddRange(GetCandidatesFromHost(host, companyId));
                }
                if (candidates.Count == 0)
                {
                    Program.Logger.LogDebug("No host matched companyId / 3ShapeWebService type.");
                    return null;
                }

                // Candidates are ordered by Priority, then by Weight descending, but
                // GetCandidatesFromHost sets both to zero, so the stable OrderBy keeps discovery
                // order and the first match found wins.
                var best = candidates.OrderBy(c => c.Priority).ThenByDescending(c => c.Weight).First();

                Program.Logger.LogDebug($"Selected {best.BaseUrl}.");
                return best.BaseUrl;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it, instead of the general handler
                // below turning it into null.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, including a DNS error from IsLocalMachineIp, is logged as a
                // warning and yields null.
                Program.Logger.LogWarning($"Browse failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// A service is considered only if it has a positive port and at least one TXT property
        /// set. Each set is checked on its own and needs a matching type, a matching company id and
        /// a usable host name.
        /// </summary>
        private static List<UniteHostCandidate> GetCandidatesFromHost(IZeroconfHost host, string companyId)
        {
            var candidates = new List<UniteHostCandidate>();
            foreach (var svc in host.Services.Values)
            {
                if (svc?.Properties == null || svc.Properties.Count == 0)
                {
                    continue;
                }

                var port = svc.Port;
                if (port <= 0)
                {
                    continue;
                }

                foreach (var props in svc.Properties)
                {
                    if (props == null)
                    {
                        continue;
                    }

                    var type = GetTxt(props, TxtTypeKey);
                    var instanceCompany = GetTxt(props, TxtCompanyIdKey);
                    // The result depends only on the host, so every property set of the host gets
                    // the same value.
                    var hostNameForUrl = PickHostForUrl(host);
                    if (!string.Equals(type, ThreeShapeServiceType, StringComparison.OrdinalIgnoreCase)
                        || !CompanyIdsMatch(instanceCompany, companyId)
                        || string.IsNullOrEmpty(hostNameForUrl))
                    {
                        continue;
                    }

                    const int priority = 0;
                    const int weight = 0;
                    var baseUrl = BuildBaseUrl(hostNameForUrl, port);
                    candidates.Add(new UniteHostCandidate(baseUrl, priority, weight, host.Id, instanceCompany, type));
                }
            }

            return candidates;
        }

        /// <summary>
        /// Case-insensitive key lookup that returns the first matching value, or null when the key
        /// is absent; for example, a key written CompanyID still matches companyId.
        /// </summary>
        private static string GetTxt(IReadOnlyDictionary<string, string> properties, string key)
        {
            foreach (var kv in properties)
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Blank ids never match. When both trimmed ids parse as GUIDs they are compared as values,
        /// so a braced uppercase GUID equals the same GUID in plain lowercase. Otherwise the
        /// trimmed strings are compared ignoring case, so " ab12 " matches "AB12".
        /// </summary>
        private static bool CompanyIdsMatch(string txtCompanyId, string jwtCompanyId)
        {
            if (string.IsNullOrWhiteSpace(txtCompanyId) || string.IsNullOrWhiteSpace(jwtCompanyId))
            {
                return false;
            }

            var txtId = txtCompanyId.Trim();
            var jwtId = jwtCompanyId.Trim();
            if (Guid.TryParse(txtId, out var txtGuid) && Guid.TryParse(jwtId, out var jwtGuid))
            {
                return txtGuid == jwtGuid;
            }

            return string.Equals(txtId, jwtId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With no addresses, the display name is used, trimmed and without its trailing dot, so
        /// "scanner.local." becomes "scanner.local". Otherwise the first address that parses as
        /// IPv4 wins, and it becomes localhost when it belongs to this machine. IPv6 addresses are
        /// skipped, the display name is the fallback, and null means no usable host name.
        /// </summary>
        private static string PickHostForUrl(IZeroconfHost host)
        {
            if (host.IPAddresses == null || host.IPAddresses.Count == 0)
            {
                return string.IsNullOrWhiteSpace(host.DisplayName)
                    ? null
                    : host.DisplayName.Trim().TrimEnd('.');
            }

            string chosen = null;
            foreach (var address in host.IPAddresses)
            {
                if (string.IsNullOrWhiteSpace(address) || !IPAddress.TryParse(address.Trim(), out var ip))
                {
                    continue;
                }

                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    chosen = IsLocalMachineIp(ip) ? "localhost" : FormatIpForUrl(ip);
                    break;
                }
            }

            if (chosen == null && !string.IsNullOrWhiteSpace(host.DisplayName))
            {
                chosen = host.DisplayName.Trim().TrimEnd('.');
            }

            return chosen;
        }

        /// <summary>
        /// Loopback counts as local; otherwise the machine's own host name is resolved, which means
        /// a DNS lookup on each call, and the address is compared with every result.
        /// </summary>
        private static bool IsLocalMachineIp(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip))
            {
                return true;
            }

            return Dns.GetHostEntry(Dns.GetHostName()).AddressList.Any(localIp => localIp.Equals(ip));
        }

        /// <summary>
        /// IPv6 literals are wrapped in brackets, as URL syntax needs them to keep the address
        /// apart from the port.
        /// </summary>
        private static string FormatIpForUrl(IPAddress ip)
        {
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                return "[" + ip + "]";
            }

            return ip.ToString();
        }

        private static string BuildBaseUrl(string host, int port)
        {
            var explicitPort = new UriBuilder(Uri.UriSchemeHttps, host, port).Uri
                .GetLeftPart(UriPartial.Authority);
            return explicitPort.TrimEnd('/');
        }

        /// <summary>
        /// One matching service instance: BaseUrl, Priority and Weight drive selection, and the
        /// host id, company id and type from the TXT record are carried along with it.
        /// </summary>
        private sealed class UniteHostCandidate
        {
            public UniteHostCandidate(
                string baseUrl,
                int priority,
                int weight,
                string instanceId,
                string companyId,
                string serviceType)
            {
                BaseUrl = baseUrl;
                Priority = priority;
                Weight = weight;
                InstanceId = instanceId;
                CompanyId = companyId;
                ServiceType = serviceType;
            }

            public string BaseUrl { get; }
            public int Priority { get; }
            public int Weight { get; }
            public string InstanceId { get; }
            public string CompanyId { get; }
            public string ServiceType { get; }
        }

        /// <summary>
        /// Service type that is browsed; the trailing dot makes it a fully qualified mDNS name.
        /// </summary>
        public const string HttpsTcpLocal = "_https._tcp.local.";

        /// <summary>
        /// TXT keys, matched case-insensitively by GetTxt.
        /// </summary>
        private const string TxtTypeKey = "type";
        private const string TxtCompanyIdKey = "companyId";

        private const string ThreeShapeServiceType = "3ShapeWebService";
    }
}
