/*
 * Builds POSIX shell preambles that stop a script unless the selected mount point still has the
 * same device, filesystem and options, and optionally the same volume UUID.
 */
namespace IXVALOR.Core;

public static class VolumeGuard
{
    /// <summary>
    /// Shell helper that tries udevadm, then blkid in two forms, and fails unless the UUID is
    /// non-empty and only letters, digits, underscores or hyphens.
    /// </summary>
    internal const string ReadUuid = "volume_uuid() {\n  uuid=''\n  if command -v udevadm >/dev/null 2>&1; then\n    uuid=$(udevadm info -q property -n \"$1\" 2>/dev/null | sed -n 's/^ID_FS_UUID=//p')\n  fi\n  if [ -z \"$uuid\" ] && command -v blkid >/dev/null 2>&1; then\n    uuid=$(blkid -s UUID -o value \"$1\" 2>/dev/null || :)\n  fi\n  if [ -z \"$uuid\" ] && command -v blkid >/dev/null 2>&1; then\n    uuid=$(blkid \"$1\" 2>/dev/null | sed -n 's/.*[[:space:]]UUID=\"\\([^\"]*\\)\".*/\\1/p')\n  fi\n  case \"$uuid\" in ''|*[!a-zA-Z0-9_-]*) return 1;; esac\n  printf '%s\\n' \"$uuid\"\n}\n";
    public static string Script(DriveInfo drive)
    {
        // Requiring a UUID here guarantees the UUID comparison is never omitted from the result.
        PackageVerifier.Require(!string.IsNullOrWhiteSpace(drive.VolumeId), UiText.Get("Не удалось определить UUID накопителя. Установка остановлена: переподключи диск и обнови список."));
        return ReadOnlyScript(drive);
    }
    public static string ReadOnlyScript(DriveInfo drive)
    {
        static string Q(string value) => RemoteDevice.Quote(value);
        // Matches the octal escaping in /proc/mounts, for example "/media/my disk" becomes
        // "/media/my\040disk"; backslash goes first so later escapes are not doubled.
        var escapedMount = drive.Mount.Replace("\\", "\\134").Replace(" ", "\\040").Replace("\t", "\\011");
        // Backslashes are doubled again because awk -v processes escapes, and the whole "device
        // fstype options" record must match exactly.
        return ReadUuid + $"set -eu\nmount_record=$(awk -v wanted={Q(escapedMount.Replace("\\", "\\\\"))} '$2==wanted {{print $1 \" \" $3 \" \" $4}}' /proc/mounts)\n[ \"$mount_record\" = {Q(drive.Device + " " + drive.FileSystem + " " + drive.Options)} ] || {{ echo 'Selected volume is no longer mounted with the same identity/options' >&2; exit 1; }}" + "\n" + (string.IsNullOrEmpty(drive.VolumeId) ? "" : $"[ \"$(volume_uuid {Q(drive.Device)})\" = {Q(drive.VolumeId)} ] || {{ echo 'Selected volume UUID changed' >&2; exit 1; }}\n");
    }
}
