// Stand-in for the Akai MPC device: an SSH server whose exec requests run as
// `chroot ROOT /bin/sh -c CMD` in a folder laid out like an MPC (built by build-root.sh).
// It is not the device; it only lets the project's own scripts run for real.
// Usage: MpcDevice --root ROOT [--port 22] [--password PW] [--name NAME] [--key FILE] [--advertise]
using System.Diagnostics;
using System.Net;
using System.Security.Claims;
using Makaretu.Dns;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.IO;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Services;
using Microsoft.DevTunnels.Ssh.Tcp;
using SshBuffer = Microsoft.DevTunnels.Ssh.Buffer;

string Option(string name, string fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var root = Path.GetFullPath(Option("--root", ""));
if (!Directory.Exists(root)) { Console.Error.WriteLine("--root ROOT: the device folder made by build-root.sh"); return 2; }
var port = int.Parse(Option("--port", "22"));
var password = Option("--password", "");
var name = Option("--name", "MPC Key 61 A12345678");
var keyFile = Option("--key", Path.Combine(root, "..", "host-key.pem"));

// The host key is kept in a PEM file so the fingerprint stays the same across restarts.
using var ec = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
if (File.Exists(keyFile)) ec.ImportFromPem(File.ReadAllText(keyFile));
else File.WriteAllText(keyFile, ec.ExportECPrivateKeyPem());
var hostKey = new Microsoft.DevTunnels.Ssh.Algorithms.ECDsa.KeyPair(Microsoft.DevTunnels.Ssh.Algorithms.ECDsa.ECDsaSha2Nistp256);
hostKey.ImportParameters(ec.ExportParameters(true));

var config = new SshSessionConfiguration();
config.AddService(typeof(ErrorOutput), null);
using var server = new SshServer(config, new TraceSource("MpcDevice")) { Credentials = new SshServerCredentials(hostKey) };
server.ExceptionRaised += (_, e) => Console.Error.WriteLine("session error: " + e.Message);
server.SessionAuthenticating += (_, e) =>
{
    // Developer Mode: root with no password, or with the configured one.
    var accepted = e.Username == "root" && (e.AuthenticationType == SshAuthenticationType.ClientNone && password == ""
        || e.AuthenticationType == SshAuthenticationType.ClientPassword && e.Password == password);
    if (accepted) e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal(new ClaimsIdentity("ssh")));
};
server.ChannelOpening += (_, e) =>
{
    var channel = e.Channel;
    // Wrapped at once so no stdin data is lost before the command starts.
    var stdin = new SshStream(channel);
    channel.Request += (_, request) =>
    {
        if (request.RequestType != "exec") return;
        var command = request.Request.ConvertTo<CommandRequestMessage>().Command;
        request.IsAuthorized = true;
        request.ResponseContinuation = _ => Run(channel, stdin, command);
    };
};

ServiceDiscovery? advertiser = null;
if (args.Contains("--advertise"))
{
    advertiser = new ServiceDiscovery(new MulticastService { UseIpv6 = false });
    foreach (var type in new[] { "_inmusic-device._tcp", "_ssh._tcp" })
        advertiser.Advertise(new ServiceProfile(name, type, (ushort)port, [IPAddress.Loopback]));
    advertiser.Mdns.Start();
}
Console.WriteLine($"MPC stand-in listening on 127.0.0.1:{port}");
await server.AcceptSessionsAsync(port, IPAddress.Loopback);
advertiser?.Dispose();
return 0;

async Task Run(SshChannel channel, SshStream stdin, string command)
{
    var start = new ProcessStartInfo("/usr/sbin/chroot")
    {
        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
    };
    foreach (var argument in new[] { root, "/bin/sh", "-c", command }) start.ArgumentList.Add(argument);
    start.Environment.Clear();
    start.Environment["PATH"] = "/usr/sbin:/usr/bin:/sbin:/bin";
    start.Environment["HOME"] = "/root";
    using var process = Process.Start(start)!;
    channel.Closed += (_, _) => { try { process.Kill(true); } catch (InvalidOperationException) { } };
    var errors = channel.Session.ActivateService<ErrorOutput>();
    _ = Task.Run(async () =>
    {
        try { await stdin.CopyToAsync(process.StandardInput.BaseStream); }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        try { process.StandardInput.Close(); } catch (IOException) { }
    });
    async Task Pump(Stream output, Func<SshBuffer, Task> send)
    {
        var buffer = new byte[16384];
        for (int n; (n = await output.ReadAsync(buffer)) > 0;) await send(SshBuffer.From(buffer, 0, n).Copy());
    }
    try
    {
        await Task.WhenAll(
            Pump(process.StandardOutput.BaseStream, data => channel.SendAsync(data, CancellationToken.None)),
            Pump(process.StandardError.BaseStream, data => errors.SendAsync(channel, data)));
        await process.WaitForExitAsync();
        await channel.SendAsync(SshBuffer.Empty, CancellationToken.None);
        await channel.CloseAsync((uint)process.ExitCode, CancellationToken.None);
    }
    catch (Exception e) when (e is IOException or ObjectDisposedException or SshChannelException or SshConnectionException) { }
}

/// <summary>Sends SSH_MSG_CHANNEL_EXTENDED_DATA (stderr), which the library has no public call for.</summary>
[ServiceActivation(ServiceRequest = "ixvalor-stderr")]
sealed class ErrorOutput(SshSession session) : SshService(session)
{
    public Task SendAsync(SshChannel channel, SshBuffer data) =>
        SendMessageAsync(new ExtendedData { RecipientChannel = channel.RemoteChannelId, Data = data }, CancellationToken.None);
}

sealed class ExtendedData : ChannelMessage
{
    public override byte MessageType => 95;
    public SshBuffer Data { get; set; }
    protected override void OnWrite(ref SshDataWriter writer)
    {
        base.OnWrite(ref writer);
        writer.Write(1u);
        writer.WriteBinary(Data);
    }
}
