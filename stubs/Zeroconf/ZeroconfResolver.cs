// Stand-in for the Zeroconf package, which is not served here. It holds only the members that
// IXVALOR.Core's Discovery calls and browses with real mDNS through Makaretu.Dns.Multicast.
using System.Net.Sockets;
using Makaretu.Dns;

namespace Zeroconf;

public interface IService
{
    string ServiceName { get; }
    /// <summary>One dictionary per TXT record, split at the first '='.</summary>
    IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
}

public interface IZeroconfHost
{
    string DisplayName { get; }
    string IPAddress { get; }
    /// <summary>Keyed by the browsed service type.</summary>
    IReadOnlyDictionary<string, IService> Services { get; }
}

public static class ZeroconfResolver
{
    sealed record Service(string ServiceName, IReadOnlyList<IReadOnlyDictionary<string, string>> Properties) : IService;
    sealed record Host(string DisplayName, string IPAddress, Dictionary<string, IService> Entries) : IZeroconfHost
    {
        public IReadOnlyDictionary<string, IService> Services => Entries;
    }

    /// <summary>
    /// Sends PTR queries for the service types, then again up to retries times, never faster than
    /// every 1.1 s (the responder drops a repeated message within a second). Missing SRV, TXT and A
    /// records are asked for as answers arrive. After scanTime the hosts are grouped by IPv4
    /// address; with no multicast path the list is empty.
    /// </summary>
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols, TimeSpan scanTime,
        int retries, int retryDelayMilliseconds, Action<IZeroconfHost>? callback, CancellationToken cancellationToken)
    {
        var types = protocols.Select(p => new DomainName(p.TrimEnd('.'))).ToArray();
        var records = new List<ResourceRecord>();
        var asked = new Dictionary<(DomainName, DnsType), DateTime>();
        using var mdns = new MulticastService { UseIpv6 = false };
        void Ask(DomainName name, DnsType type)
        {
            // Called under the records lock.
            if (asked.TryGetValue((name, type), out var last) && DateTime.UtcNow - last < TimeSpan.FromMilliseconds(1100)) return;
            asked[(name, type)] = DateTime.UtcNow;
            try { mdns.SendQuery(name, DnsClass.IN, type); } catch (Exception e) when (e is SocketException or InvalidOperationException) { }
        }
        mdns.AnswerReceived += (_, e) =>
        {
            lock (records)
            {
                records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
                foreach (var instance in Instances(records, types))
                {
                    var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
                    if (srv is null) Ask(instance, DnsType.SRV);
                    else if (!records.OfType<ARecord>().Any(r => r.Name == srv.Target)) Ask(srv.Target, DnsType.A);
                    if (!records.OfType<TXTRecord>().Any(r => r.Name == instance)) Ask(instance, DnsType.TXT);
                }
            }
        };
        try { mdns.Start(); } catch (SocketException) { }
        var end = DateTime.UtcNow + scanTime;
        var delay = TimeSpan.FromMilliseconds(Math.Max(1100, retryDelayMilliseconds));
        for (var attempt = 0; ; attempt++)
        {
            lock (records) foreach (var type in types) Ask(type, DnsType.PTR);
            var left = end - DateTime.UtcNow;
            if (attempt >= retries || left <= delay) { if (left > TimeSpan.Zero) await Task.Delay(left, cancellationToken); break; }
            await Task.Delay(delay, cancellationToken);
        }
        mdns.Stop();
        var hosts = new List<Host>();
        lock (records)
            foreach (var type in types)
                foreach (var instance in Instances(records, [type]))
                {
                    var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
                    var address = srv is null ? null : records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target)?.Address;
                    if (address is null || address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var properties = records.OfType<TXTRecord>().Where(r => r.Name == instance)
                        .Select(r => (IReadOnlyDictionary<string, string>)r.Strings.Select(s => s.Split('=', 2))
                            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First().ElementAtOrDefault(1) ?? ""))
                        .DistinctBy(d => string.Join("\n", d)).ToArray();
                    var host = hosts.FirstOrDefault(h => h.IPAddress == address.ToString());
                    if (host is null) hosts.Add(host = new Host(instance.Labels[0], address.ToString(), new()));
                    host.Entries.TryAdd(type + ".", new Service(string.Join(".", instance.Labels), properties));
                }
        foreach (var host in hosts) callback?.Invoke(host);
        return hosts;
    }

    /// <summary>Service instances that PTR records name for the given types.</summary>
    static DomainName[] Instances(List<ResourceRecord> records, DomainName[] types) =>
        records.OfType<PTRRecord>().Where(r => types.Contains(r.Name)).Select(r => r.DomainName).Distinct().ToArray();
}
