/*
 * Tests ScreenBridge in three parts: reading LD_PRELOAD from a service environment line, building
 * the install script for a staged library under /data/IXVALOR-Screen, and refusing unverified
 * firmware on a connected test device.
 */
namespace IXVALOR.Core.Tests;

public class ScreenBridgeTests
{
    const string Library = "/data/IXVALOR-Screen/ixvalor-screen-controls.so";
    const string Stage = "/data/IXVALOR-Screen/.setup-0123456789abcdef0123456789abcdef";

    [Fact]
    public void PreloadIsReadFromTheServiceEnvironment()
    {
        // A quoted assignment is unwrapped to its value. A line without LD_PRELOAD yields "".
        Assert.Equal("/usr/lib/a.so:/b.so", ScreenBridge.ParsePreload("LANG=C \"LD_PRELOAD=/usr/lib/a.so:/b.so\" HOME=/root"));
        Assert.Equal("", ScreenBridge.ParsePreload("LANG=C"));
    }

    /// <summary>
    /// Each case is refused: a token that is not an assignment, two LD_PRELOAD assignments, a shell
    /// separator in the value, and LD_PRELOAD nested inside another variable's value.
    /// </summary>
    [Theory]
    [InlineData("LANG=C not-an-assignment")]
    [InlineData("LD_PRELOAD=/a.so LD_PRELOAD=/b.so")]
    [InlineData("LD_PRELOAD=/a.so;reboot")]
    [InlineData("X=\"LD_PRELOAD=/a.so\"")]
    public void UnclearPreloadIsRefused(string environment) =>
        Assert.Throws<InvalidDataException>(() => ScreenBridge.ParsePreload(environment));

    [Fact]
    public void InstallScriptAddsTheControlsOnceAndRefusesOtherStages()
    {
        // The preload already contains Library, and the script sets it exactly once rather than
        // appending it again.
        var script = ScreenBridge.BuildInstallScript(Stage, "/a.so:" + Library);
        Assert.Contains("Environment=LD_PRELOAD=/a.so:" + Library + "\n", script);
        // A stage outside /data/IXVALOR-Screen, a stage path ending in "/..", and a preload
        // containing $(...) are all refused.
        Assert.Throws<InvalidDataException>(() => ScreenBridge.BuildInstallScript("/tmp/.setup-0123456789abcdef0123456789abcdef", ""));
        Assert.Throws<InvalidDataException>(() => ScreenBridge.BuildInstallScript(Stage + "/..", ""));
        Assert.Throws<InvalidDataException>(() => ScreenBridge.BuildInstallScript(Stage, "/a.so $(reboot)"));
    }

    [Fact]
    public async Task UnverifiedFirmwareIsRefusedBeforeAnythingChanges()
    {
        using var remote = await IXVALOR.Tests.StandIn.ConnectAsync();
        // InspectAsync throws this exact English message on the test device's firmware.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new ScreenBridge(remote).InspectAsync(default));
        Assert.Equal("This MPC firmware has not been verified for Screen controls.", error.Message);
    }
}
