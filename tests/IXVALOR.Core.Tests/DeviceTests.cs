using IXVALOR.Tests;

namespace IXVALOR.Core.Tests;

public class DeviceTests
{
    [Fact]
    public async Task FirstContactAsksForTrustThenProbesDeviceAndDrives()
    {
        // With no saved fingerprint the first connect throws a HostTrustException with Changed
        // false. Its fingerprint, in the "SHA256:" form, is then trusted for the real connection.
        var trust = await Assert.ThrowsAsync<HostTrustException>(() => RemoteDevice.ConnectAsync(StandIn.Profile(), "", null, default));
        Assert.False(trust.Changed);
        Assert.StartsWith("SHA256:", trust.Fingerprint);
        Assert.Contains(trust.Fingerprint, trust.Message);
        using var remote = await RemoteDevice.ConnectAsync(StandIn.Profile(fingerprint: trust.Fingerprint), "", null, default);
        var (device, drives) = await remote.ProbeAsync(default);
        Assert.Equal("Akai Professional MPC Key 61", device.Model);
        Assert.StartsWith("3.10.1", device.Firmware);
        Assert.Equal("armv7", device.Architecture);
        var drive = Assert.Single(drives);
        Assert.Equal("/media/MPC-SSD", drive.Mount);
        Assert.Matches("^[0-9a-f-]{36}$", drive.VolumeId);
        Assert.True(drive.Writable && drive.Executable && drive.FreeBytes > 0 && drive.TotalBytes >= drive.FreeBytes);
    }

    [Fact]
    public async Task DiscoveryFindsTheAdvertisedStandIn()
    {
        var found = await Discovery.FindAsync(default);
        var mpc = Assert.Single(found);
        Assert.Equal(new DiscoveredMpc("MPC Key 61", "127.0.0.1"), mpc);
    }

    [Fact]
    public async Task WrongPasswordAndClosedPortEndInExplainedMessages()
    {
        var remote = await StandIn.ConnectAsync();
        var fingerprint = remote.Profile.HostFingerprint;
        remote.Dispose();
        // The second stand-in shares the host key and asks for a password.
        var wrong = await Assert.ThrowsAnyAsync<Exception>(() =>
            RemoteDevice.ConnectAsync(StandIn.Profile(StandIn.PasswordPort, fingerprint), "wrong", null, default));
        Assert.Equal(UiText.Get("MPC доступен, но не принял данные SSH. Это отдельный доступ для установки, не пароль Remote Screen. Проверь Developer Mode и данные входа."), RemoteDevice.Explain(wrong));
        // The right password on the same port connects and is disposed at once, which shows that
        // the earlier failure came from the password alone.
        using (await RemoteDevice.ConnectAsync(StandIn.Profile(StandIn.PasswordPort, fingerprint), StandIn.Password, null, default)) { }
        // Nothing is expected to listen on port 2399, so the network explanation is given instead
        // of the credentials one.
        var closed = await Assert.ThrowsAnyAsync<Exception>(() => RemoteDevice.ConnectAsync(StandIn.Profile(2399), "", null, default));
        Assert.Equal(UiText.Get("Не удалось подключиться к MPC. Проверь общую сеть и Developer Mode. Гостевая Wi-Fi сеть может запрещать связь между устройствами."), RemoteDevice.Explain(closed));
    }
}
