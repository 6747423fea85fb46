/*
 * Finds MPC and Force devices on the local network over mDNS and returns a display label with an
 * address for each. On macOS with dns-sd present, it runs that tool once per service type at the
 * same time, parses the SRV lines into .local host names and then resolves each name to an IP in
 * parallel. On other systems the Zeroconf library browses both service types, and hosts are
 * filtered by their names and TXT values. Both paths use IsMpc as the device filter and drop
 * duplicate addresses.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Zeroconf;

namespace IXVALOR.Core;

public static class Discovery {
    public static async Task<IReadOnlyList<DiscoveredMpc>> FindAsync(CancellationToken token) {
        if (OperatingSystem.IsMacOS() && File.Exists("/usr/bin/dns-sd")) {
            // Browse and resolve concurrently.
            IEnumerable<Task<DiscoveredMpc?>> resolutions = (await Task.WhenAll(
                BrowseBonjourAsync("_inmusic-device._tcp", token),
                BrowseBonjourAsync("_ssh._tcp", token))).SelectMany(ParseBonjourRecords)
                .DistinctBy(record => record.Host, StringComparer.OrdinalIgnoreCase).Take(64)
                .Select(device => ResolveAddressAsync(device, token));
            // Failed lookups come back as null and are dropped by OfType. A second dedupe by
            // address is needed because different .local names can resolve to the same IP. At most
            // 64 hosts are resolved.
            return (await Task.WhenAll(resolutions)).OfType<DiscoveredMpc>()
                .DistinctBy(device => device.Host).ToArray();
        }
        // Browse both service types together.
        IReadOnlyList<IZeroconfHost> hosts = await ZeroconfResolver
            .ResolveAsync(new[] { "_inmusic-device._tcp.local.", "_ssh._tcp.local." },
                TimeSpan.FromSeconds(3), 1, 500, null, token);
        var devices = new List<DiscoveredMpc>();
        foreach (IZeroconfHost host in hosts) {
            // The name, the service names and every TXT property value are joined, so a host
            // matches if any of them mentions MPC or Force.
            string identity = host.DisplayName + " "
                + string.Join(" ", host.Services.Values.Select(service => service.ServiceName)) + " "
                + string.Join(" ", host.Services.Values.SelectMany(service => service.Properties)
                    .SelectMany(property => property.Values));
            if (!IsMpc(identity))
                continue;
            // Strips a trailing serial-like suffix (an optional letter and eight or more digits),
            // e.g. "MPC Live A12345678" becomes "MPC Live".
            string label = Regex.Replace(host.DisplayName, @"\s+[A-Za-z]?\d{8,}.*$", string.Empty);
            // The first host seen for an IP wins, and later ones are skipped.
            if (devices.Any(device => device.Host == host.IPAddress))
                continue;
            // Falls back to "MPC" when stripping the suffix leaves nothing.
            devices.Add(new DiscoveredMpc(string.IsNullOrWhiteSpace(label) ? "MPC" : label, host.IPAddress));
        }
        return devices;
    }

    /// <summary>Recognise MPC and Force devices by their advertised names.</summary>
    private static bool IsMpc(string label) => label.Contains("MPC", StringComparison.OrdinalIgnoreCase)
        || label.Contains("Force", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads dns-sd -Z text and keeps lines shaped like "service SRV priority weight port target".
    /// For example, target "mpc-live.local." gives host "mpc-live.local" and label "MPC live". Host
    /// is still a .local name at this point, and ResolveAddressAsync later replaces it with an IP.
    /// </summary>
    internal static IEnumerable<DiscoveredMpc> ParseBonjourRecords(string records) {
        foreach (string line in records.Split('\n')) {
            Match match = Regex.Match(line, @"^\s*(?<service>\S+)\s+SRV\s+\d+\s+\d+\s+\d+\s+(?<host>\S+)");
            if (!match.Success) continue;
            string host = match.Groups["host"].Value.TrimEnd('.');
            // Only .local targets are kept, because the label is cut from the host by removing
            // exactly that suffix.
            if (!host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) continue;
            if (!IsMpc(host) && !IsMpc(match.Groups["service"].Value)) continue;
            string label = host[..^".local".Length].Replace('-', ' ');
            label = Regex.Replace(label, @"\bmpc\b", "MPC", RegexOptions.IgnoreCase);
            label = Regex.Replace(label, @"\bkey\b", "Key", RegexOptions.IgnoreCase);
            yield return new DiscoveredMpc(label, host);
        }
    }

    /// <summary>Run Apple's scriptable Bonjour browser for a bounded interval
    /// and return what it reported.</summary>
    private static async Task<string> BrowseBonjourAsync(string service, CancellationToken token) {
        var start = new ProcessStartInfo("/usr/bin/dns-sd") {
            RedirectStandardOutput = true, UseShellExecute = false,
        };
        start.ArgumentList.Add("-Z");
        start.ArgumentList.Add(service);
        start.ArgumentList.Add("local.");
        using Process process = Process.Start(start)
            ?? throw new IOException(UiText.Get("Не удалось запустить поиск Bonjour."));
        // Reading starts before the wait so the redirected pipe keeps draining while the process
        // runs.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(token);
        window.CancelAfter(TimeSpan.FromSeconds(4));
        try {
            await process.WaitForExitAsync(window.Token);
        } catch (OperationCanceledException) {
            if (!process.HasExited) process.Kill();
            // After a kill, the wait runs without a token so the output task can finish with what
            // was printed.
            await process.WaitForExitAsync();
        }
        // Caller cancellation throws here, while the 4-second timeout alone returns the partial
        // output.
        token.ThrowIfCancellationRequested();
        return await output;
    }

    /// <summary>Resolve a Bonjour record's .local host to the device IP address.</summary>
    private static async Task<DiscoveredMpc?> ResolveAddressAsync(DiscoveredMpc device, CancellationToken token) {
        using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(token);
        window.CancelAfter(TimeSpan.FromSeconds(3));
        try {
            // The trailing dot makes the name fully qualified. Each lookup is limited to 3
            // seconds.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(device.Host + ".", window.Token);
            // Prefers an IPv4 address, otherwise the first address of any family.
            IPAddress? ip = addresses.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                ?? addresses.FirstOrDefault();
            return ip == null ? null : device with { Host = ip.ToString() };
        } catch (SocketException) {
            return null;
        } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
            return null;
        }
    }
}
