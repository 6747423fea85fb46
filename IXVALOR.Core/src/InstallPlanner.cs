/*
 * Checks that a chosen device, target drive and set of verified packages can go together, and
 * turns them into an ordered install plan. Every check goes through PackageVerifier.Require, so
 * the first failed rule throws InvalidDataException with a localized message. The checks run in
 * this order: device, drive, each package, unique destination folders. A depth-first walk then
 * orders packages so that dependencies come before the packages that need them. Last, the free
 * space is checked against a fixed reserve.
 */
using System.Buffers.Binary;

namespace IXVALOR.Core;

public static class InstallPlanner
{
    public static InstallPlan Create(DeviceInfo device,DriveInfo drive,IReadOnlyList<VerifiedPackage> packages,IReadOnlyDictionary<string,string>? installed=null)
    {
        // Local shorthand so every failed rule throws InvalidDataException carrying the localized
        // text.
        void Check(bool condition,string text)=>PackageVerifier.Require(condition,text);

        Check(packages.Count>0,UiText.Get("Выбери хотя бы один пакет."));
        Check(!string.IsNullOrWhiteSpace(device.Identity)&&(device.Model.Contains("MPC",StringComparison.OrdinalIgnoreCase)||device.Model.Contains("Force",StringComparison.OrdinalIgnoreCase)),UiText.Get("Устройство не определено как MPC или Force."));
        // Only the 3.10 branch with a build of at least 1 passes. "3.10.1" and "3.10.5" pass,
        // "3.10" has Build -1 and fails, and "3.11.0" fails. The parsed firmware is reused for
        // each package's MinimumFirmware check.
        Check(Version.TryParse(device.Firmware,out var firmware)&&firmware.Major==3&&firmware.Minor==10&&firmware.Build>=1,UiText.Get("Эта версия мастера требует MPC OS 3.10.1. Для другой ветки нужна отдельная проверка совместимости."));
        Check(device.Architecture is "armv7" or "arm64",UiText.Get("Архитектура MPC не поддерживается."));
        // Accepts exactly "/nvme" or anything under "/media/". Any other mount point is refused.
        Check(drive.Mount=="/nvme"||drive.Mount.StartsWith("/media/",StringComparison.Ordinal),UiText.Get("Выбери накопитель MPC, а не системный раздел."));
        Check(drive.Writable,UiText.Get("Этот диск доступен только для чтения."));
        var ids=new Dictionary<string,VerifiedPackage>();
        // The ids map both rejects two packages with the same Id and later lets Visit find
        // dependencies among the selection. An empty Architectures list means any architecture.
        // Plugins need a drive that allows execution.
        foreach(var p in packages){Check(ids.TryAdd(p.Manifest.Id,p),UiText.Get("Выбрано несколько версий одного продукта."));Check(Version.Parse(p.Manifest.MinimumFirmware)<=firmware,UiText.Get("Пакету нужна более новая прошивка."));Check(p.Manifest.Architectures.Length==0||p.Manifest.Architectures.Contains(device.Architecture),UiText.Get("Нет сборки ")+device.Architecture+UiText.Get(" для ")+p.Manifest.Name);Check(drive.Executable||p.Manifest.Kind!="plugin",UiText.Get("На выбранном диске запрещён запуск кода (noexec). Выбери другой диск для плагинов."));}
        // Destination throws for an unknown kind, and paths are compared case-insensitively, so
        // "Foo" and "foo" of the same kind collide.
        Check(packages.Select(p=>Destination(p.Manifest)).Distinct(StringComparer.OrdinalIgnoreCase).Count()==packages.Count,UiText.Get("Два пакета используют одну папку назначения."));
        var sorted=new List<VerifiedPackage>();
        var visited=new HashSet<string>();
        var active=new HashSet<string>();
        // Depth-first topological sort. The active set holds the ids on the current path, so
        // meeting one again means a cycle. The visited set stops a package from being added twice.
        // A package is appended only after all its dependencies, so sorted lists libraries before
        // their dependents.
        void Visit(VerifiedPackage p)
        {
            if(visited.Contains(p.Manifest.Id))return;
            Check(active.Add(p.Manifest.Id),UiText.Get("Циклические зависимости пакетов."));
            foreach(var d in p.Manifest.Dependencies)
            {
                if(ids.TryGetValue(d.Id,out var sibling))
                {
                    Check(Version.Parse(sibling.Manifest.Version)>=Version.Parse(d.MinimumVersion),UiText.Get("Слишком старая библиотека ")+d.Id);
                    Visit(sibling);
                }
                else Check(installed!=null&&installed.TryGetValue(d.Id,out var actual)&&Version.Parse(actual)>=Version.Parse(d.MinimumVersion),UiText.Get("Добавь необходимый пакет ")+d.Id);
            }
            active.Remove(p.Manifest.Id);visited.Add(p.Manifest.Id);sorted.Add(p);
        }
        foreach(var p in packages)Visit(p);
        // Twice the package bytes plus 128 MiB, with overflow checked. For example, packages of 1
        // GiB and 0.5 GiB need 3 GiB + 128 MiB free.
        long downloads=checked(packages.Sum(p=>p.Bytes)*2+128L*1024*1024);
        Check(drive.FreeBytes>=downloads,UiText.Get("Недостаточно места для установки и резервной копии."));
        return new InstallPlan(device,drive,sorted,downloads);
    }

    /// <summary>
    /// Maps the kind to a top-level folder and appends the package folder. For example, a plugin
    /// with Folder "Foo" goes to "VST2 Plugins/Foo".
    /// </summary>
    public static string Destination(PackageManifest m) =>
        (m.Kind switch
        {
            "plugin" => "VST2 Plugins",
            "expansion" => "Expansions",
            "library" => "AB Libraries",
            "promo" => "AB Visual Studio/Presentation",
            _ => throw new InvalidDataException(UiText.Get("Неизвестный тип пакета."))
        }) + "/" + m.Folder;
}
