using static IXVALOR.Tests.Packages;

namespace IXVALOR.Core.Tests;

public class InstallPlannerTests
{
    static readonly DeviceInfo Key61 = new("A12345678", "Akai Professional MPC Key 61", "3.10.1.45", "armv7");
    const long GiB = 1L << 30;
    static DriveInfo Drive(string options = "rw,relatime", long free = 64 * GiB, string mount = "/media/MPC-SSD") =>
        new("/dev/sda1", mount, "ext4", options, free, 128 * GiB) { VolumeId = "0f8fad5b" };
    static VerifiedPackage Package(PackageManifest manifest, long bytes = 1024) => new("x.ixvalor", manifest, "hash", bytes);

    static readonly VerifiedPackage Strings = Package(Manifest("ab-strings", "library", "1.1.0"), GiB);
    static readonly VerifiedPackage Synth = Package(Manifest("ab-synth", "plugin", "2.0.0", new Dependency("ab-strings", "1.1.0")), GiB / 2);

    [Fact]
    public void DependenciesComeFirstWithRoomForTheBackup()
    {
        var plan = InstallPlanner.Create(Key61, Drive(), [Synth, Strings]);
        Assert.Equal(["ab-strings", "ab-synth"], plan.Packages.Select(p => p.Manifest.Id));
        // The 1.5 GiB of packages give an expected 3 GiB plus 128 MiB. That matches room for the
        // packages, an equal-size backup and a fixed 128 MiB.
        Assert.Equal(3 * GiB + 128L * 1024 * 1024, plan.RequiredBytes);
        // A dependency already installed in a recent enough version is enough.
        Assert.Equal(Synth, Assert.Single(InstallPlanner.Create(Key61, Drive(), [Synth], new Dictionary<string, string> { ["ab-strings"] = "1.2.0" }).Packages));
    }

    /// <summary>
    /// Changes the manifest in place and returns it, so a single field can be altered inline in the
    /// table below.
    /// </summary>
    static PackageManifest With(PackageManifest manifest, Action<PackageManifest> change) { change(manifest); return manifest; }

    /// <summary>
    /// Each row gives the exact expected message, then the packages, the drive and the device. With
    /// 2 GiB free, the 1 GiB library falls short of the 2 GiB plus 128 MiB the rule above implies.
    /// Version 3.11.0 is refused even though it is newer than 3.10.1.
    /// </summary>
    public static TheoryData<string, VerifiedPackage[], DriveInfo, DeviceInfo> Refusals => new()
    {
        { "Добавь необходимый пакет ab-strings", [Synth], Drive(), Key61 },
        { "Слишком старая библиотека ab-strings", [Synth, Package(Manifest("ab-strings", "library", "1.0.0"))], Drive(), Key61 },
        { "Циклические зависимости пакетов.", [Package(Manifest("ab-a", "library", "1.0.0", new Dependency("ab-b", "1.0.0"))),
            Package(Manifest("ab-b", "library", "1.0.0", new Dependency("ab-a", "1.0.0")))], Drive(), Key61 },
        { "Пакету нужна более новая прошивка.", [Package(With(Manifest("ab-strings", "library"), m => m.MinimumFirmware = "3.10.2"))], Drive(), Key61 },
        { "Эта версия мастера требует MPC OS 3.10.1. Для другой ветки нужна отдельная проверка совместимости.", [Strings], Drive(), Key61 with { Firmware = "3.11.0" } },
        { "Нет сборки armv7 для SYNTH", [Package(With(Manifest("ab-synth", "plugin"), m => m.Architectures = ["arm64"]))], Drive(), Key61 },
        { "На выбранном диске запрещён запуск кода (noexec). Выбери другой диск для плагинов.", [Strings, Synth], Drive("rw,noexec"), Key61 },
        { "Этот диск доступен только для чтения.", [Strings], Drive("ro"), Key61 },
        { "Выбери накопитель MPC, а не системный раздел.", [Strings], Drive(mount: "/data"), Key61 },
        { "Недостаточно места для установки и резервной копии.", [Strings], Drive(free: 2 * GiB), Key61 },
        { "Два пакета используют одну папку назначения.", [Strings, Package(With(Manifest("ab-more", "library"), m => m.Folder = "strings"))], Drive(), Key61 },
        { "Выбрано несколько версий одного продукта.", [Strings, Package(Manifest("ab-strings", "library", "1.2.0"))], Drive(), Key61 },
    };

    [Theory, MemberData(nameof(Refusals))]
    public void PlanIsRefused(string refusal, VerifiedPackage[] packages, DriveInfo drive, DeviceInfo device)
    {
        // Only InvalidDataException counts as a refusal, and its whole message must equal the
        // row's text.
        var error = Assert.Throws<InvalidDataException>(() => InstallPlanner.Create(device, drive, packages));
        Assert.Equal(refusal, error.Message);
    }
}
