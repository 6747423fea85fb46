/*
 * Saves an install plan as versioned JSON tied to a transaction, and rebuilds a plan from that
 * JSON after checking it against the current device and drive. Serialize keeps only the schema
 * number, transaction, device, drive and each package's manifest. Parse reads that shape back
 * through the private Journal record, checking size, ownership, package list and folders through
 * PackageVerifier.Require.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace IXVALOR.Core;
public static class InstallJournal
{
    private const int SchemaVersion = 2;
    public static string Serialize(InstallPlan plan, string transaction)
    {
        var journal = new Journal(
            SchemaVersion,
            transaction,
            plan.Device,
            plan.Drive,
            plan.Packages.Select(p => p.Manifest).ToArray());
        return JsonSerializer.Serialize(journal, PackageVerifier.Json);
    }

    public static InstallPlan Parse(
        string json, string transaction, DeviceInfo device, DriveInfo drive)
    {
        // Input is capped at 4 × 1048576 characters (4 MiB), and the transaction must be exactly
        // 32 lowercase hex digits.
        PackageVerifier.Require(json.Length <= 4 * 1048576 &&
            Regex.IsMatch(transaction, "^[a-f0-9]{32}$"),
            UiText.Get("Неверный журнал установки."));
        var root = JsonSerializer.Deserialize<Journal>(json, PackageVerifier.Json)
            ?? throw new InvalidDataException(UiText.Get("Пустой журнал установки."));
        // DeviceInfo is a record, so the device must match in all four fields; for the drive only
        // device, mount and a non-empty volume id are compared, so changed free space or options
        // do not matter.
        PackageVerifier.Require(root.Schema == SchemaVersion &&
            root.Transaction == transaction && root.Device == device &&
            root.Drive.Device == drive.Device && root.Drive.Mount == drive.Mount &&
            root.Drive.VolumeId == drive.VolumeId && root.Drive.VolumeId != "",
            UiText.Get("Журнал принадлежит другому устройству или диску."));
        int count = root.Packages.Length;
        // Between 1 and 1000 packages, with no Id repeated.
        PackageVerifier.Require(count is > 0 and <= 1000 &&
            root.Packages.Select(p => p.Id).Distinct().Count() == count,
            UiText.Get("Повреждённый список восстановления."));
        foreach (var package in root.Packages)
        {
            PackageVerifier.Require(Regex.IsMatch(package.Id, "^ab-[a-z0-9][a-z0-9-]{0,70}$") &&
                Version.TryParse(package.Version, out _) &&
                PackageVerifier.SafePath(package.Folder) && !package.Folder.Contains('/') &&
                package.Vendor == "AB Visual Studio",
                UiText.Get("Повреждённый продукт восстановления."));
            InstallPlanner.Destination(package);
        }
        // Destinations compare case-insensitively, so two packages resolving to "Foo" and "foo"
        // are rejected.
        PackageVerifier.Require(root.Packages.Select(InstallPlanner.Destination)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() == count,
            UiText.Get("Повтор папки восстановления."));
        // The rebuilt plan uses the caller's device and drive, and wraps each manifest with
        // "journal" labels and zeros.
        return new InstallPlan(device, drive,
            root.Packages.Select(p => new VerifiedPackage("journal", p, "journal", 0)).ToArray(), 0);
    }
    private sealed record Journal(int Schema, string Transaction,
        DeviceInfo Device, DriveInfo Drive, PackageManifest[] Packages);
}

public record SavedInstallation(string Transaction, string State, string[] Products);
