/*
 * Feeds DeviceProbe.Parse hand-built reports, each a key=value header followed by @@MOUNTS, @@DF
 * and @@IDS sections, and checks what it keeps and what it refuses.
 */
namespace IXVALOR.Core.Tests;

public class DeviceProbeTests
{
    const string Header = "uid=0\nmodel=Akai Professional MPC One\nfirmware=MPC 3.10.1.45 (b)\narch=aarch64\nidentity=A12345678\n";
    const string Mounts = "@@MOUNTS\n/dev/root / ext4 ro 0 0\n/dev/sda1 /media/My\\040Disk ext4 rw,noexec 0 0\ntmpfs /media/tmp tmpfs rw 0 0\n/dev/nvme0 /nvme ext4 rw 0 0\n";
    const string Df = "\n@@DF\nFilesystem 1024-blocks Used Available Capacity Mounted on\n/dev/sda1 1000 400 600 40% /media/My Disk\n";
    const string Ids = "\n@@IDS\n/dev/sda1=1234-ABCD\n/dev/nvme0=\n";

    [Fact]
    public void ParsesDeviceAndMediaDrives()
    {
        var (device, drives) = DeviceProbe.Parse(Header + Mounts + Df + Ids);
        Assert.Equal(new DeviceInfo("A12345678", "Akai Professional MPC One", "3.10.1.45", "arm64"), device);
        Assert.Equal(["/media/My Disk", "/nvme"], drives.Select(d => d.Mount));
        var disk = drives[0];
        // df sizes are 1024-byte blocks: 600 available gives 614400 bytes free, and 1000 gives
        // 1024000 in total.
        Assert.Equal((600 * 1024L, 1000 * 1024L, "1234-ABCD"), (disk.FreeBytes, disk.TotalBytes, disk.VolumeId));
        Assert.True(disk.Writable);
        Assert.False(disk.Executable);
        // A mount that df does not list has no capacity and no id.
        Assert.Equal((0L, 0L, ""), (drives[1].FreeBytes, drives[1].TotalBytes, drives[1].VolumeId));
    }

    /// <summary>
    /// Each header breaks one rule: uid is not 0, the model is not an MPC, the firmware cannot be
    /// read, or a key is repeated.
    /// </summary>
    [Theory]
    [InlineData("uid=501\nmodel=MPC One\nfirmware=3.10.1\narch=armv7l\nidentity=x\n")]
    [InlineData("uid=0\nmodel=Some Router\nfirmware=3.10.1\narch=armv7l\nidentity=x\n")]
    [InlineData("uid=0\nmodel=MPC One\nfirmware=unknown\narch=armv7l\nidentity=x\n")]
    [InlineData("uid=0\nuid=0\nmodel=MPC One\nfirmware=3.10.1\narch=armv7l\nidentity=x\n")]
    public void RefusesReportsThatAreNotAnAdministratorMpc(string header) =>
        Assert.Throws<InvalidDataException>(() => DeviceProbe.Parse(header + Mounts + Df + Ids));

    [Fact]
    public void RefusesReportWithMissingOrInjectedSection() =>
        Assert.Throws<InvalidDataException>(() => DeviceProbe.Parse(Header + Mounts + Df + Ids + "@@DF\n"));
}
