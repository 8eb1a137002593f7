// Stand-in for Zeroconf's ZeroconfResolver, IZeroconfHost and IService: browses one service type over mDNS with
// Makaretu.Dns.Multicast and gives one host per service instance (its addresses, port and TXT properties).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    public interface IService
    {
        string Name { get; }
        int Port { get; }
        IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
    }

    public interface IZeroconfHost
    {
        string Id { get; }
        string DisplayName { get; }
        IReadOnlyList<string> IPAddresses { get; }
        IReadOnlyDictionary<string, IService> Services { get; }
    }

    public static class ZeroconfResolver
    {
        private class Service : IService
        {
            public string Name { get; set; }
            public int Port { get; set; }
            public IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; set; }
        }

        private class Host : IZeroconfHost
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public IReadOnlyList<string> IPAddresses { get; set; }
            public IReadOnlyDictionary<string, IService> Services { get; set; }
        }

        /// <summary>
        /// Queries for the protocol (e.g. "_https._tcp.local.") and collects answers for scanTime;
        /// with no host found it asks again, up to retries more times.
        /// </summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime = default,
            int retries = 2, int retryDelayMilliseconds = 2000, Action<IZeroconfHost> callback = null,
            CancellationToken cancellationToken = default, NetworkInterface[] netInterfacesToSendRequestOn = null)
        {
            if (scanTime == default)
                scanTime = TimeSpan.FromSeconds(2);

            var records = new List<ResourceRecord>();
            List<IZeroconfHost> hosts;
            using (var mdns = netInterfacesToSendRequestOn == null
                       ? new MulticastService()
                       : new MulticastService(_ => netInterfacesToSendRequestOn))
            {
                mdns.AnswerReceived += (sender, e) =>
                {
                    lock (records)
                        records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
                };
                mdns.Start();

                for (var attempt = 0; ; attempt++)
                {
                    mdns.SendQuery(protocol, type: DnsType.PTR);
                    await Task.Delay(scanTime, cancellationToken).ConfigureAwait(false);
                    lock (records)
                        hosts = GetHosts(protocol, records);
                    if (hosts.Count > 0 || attempt >= retries)
                        break;
                    await Task.Delay(retryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
                }
            }

            foreach (var host in hosts)
                callback?.Invoke(host);
            return hosts;
        }

        private static List<IZeroconfHost> GetHosts(string protocol, List<ResourceRecord> records)
        {
            var hosts = new List<IZeroconfHost>();
            var instances = records.OfType<PTRRecord>().Where(r => r.Name == protocol).Select(r => r.DomainName).Distinct();
            foreach (var instance in instances)
            {
                var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
                if (srv == null)
                    continue;

                var addresses = records.OfType<AddressRecord>().Where(r => r.Name == srv.Target)
                    .Select(r => r.Address.ToString()).Distinct().ToList();
                var properties = records.OfType<TXTRecord>().Where(r => r.Name == instance)
                    .Select(r => (IReadOnlyDictionary<string, string>)r.Strings
                        .Select(s => s.Split(new[] { '=' }, 2))
                        .GroupBy(kv => kv[0]).ToDictionary(g => g.Key, g => g.First().Length > 1 ? g.First()[1] : string.Empty))
                    .ToList();

                hosts.Add(new Host
                {
                    Id = addresses.FirstOrDefault() ?? srv.Target.ToString(),
                    DisplayName = instance.Labels[0],
                    IPAddresses = addresses,
                    Services = new Dictionary<string, IService>
                    {
                        [protocol] = new Service { Name = instance.ToString(), Port = srv.Port, Properties = properties }
                    }
                });
            }

            return hosts;
        }
    }
}
