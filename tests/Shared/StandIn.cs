using IXVALOR.Core;

namespace IXVALOR.Tests;

/// <summary>The MPC stand-in started by tests/run.sh: port 22 open, port 2222 with a password.</summary>
static class StandIn
{
    public const string Host = "127.0.0.1";
    public const int PasswordPort = 2222;
    public const string Password = "mpc-password";

    public static DeviceProfile Profile(int port = 22, string fingerprint = "") =>
        new(Guid.NewGuid(), "MPC Key 61", Host, port, "root", fingerprint, false);

    /// <summary>Connects trusting the key the stand-in presents on first contact.</summary>
    public static async Task<RemoteDevice> ConnectAsync(bool files = true)
    {
        try { return await RemoteDevice.ConnectAsync(Profile(), "", null, default, files); }
        catch (HostTrustException trust)
        {
            return await RemoteDevice.ConnectAsync(Profile(fingerprint: trust.Fingerprint), "", null, default, files);
        }
    }
}
