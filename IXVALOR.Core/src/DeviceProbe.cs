/*
 * Holds a read-only shell script for the device and parses its text output into a device identity
 * and a list of mounted drives. The report has key=value header lines, then the raw mount table,
 * df output and device=uuid lines, separated by @@ markers. Parse validates the header, builds a
 * capacity map from the df section, then walks the mount table, keeping /nvme and /media/ entries
 * and attaching capacity and volume id. Each failed check throws through PackageVerifier.Require
 * with a localized message.
 */
using System.Text.RegularExpressions;

namespace IXVALOR.Core;

/// <summary>Strict read-only BusyBox report parser that never treats display text as executable data.</summary>
public static class DeviceProbe
{
    /// <summary>Bounded read-only POSIX report, independent of file-manager display formatting.</summary>
    public const string Script = """
volume_uuid() {
  uuid=''
  if command -v udevadm >/dev/null 2>&1; then
    uuid=$(udevadm info -q property -n "$1" 2>/dev/null | sed -n 's/^ID_FS_UUID=//p')
  fi
  if [ -z "$uuid" ] && command -v blkid >/dev/null 2>&1; then
    uuid=$(blkid -s UUID -o value "$1" 2>/dev/null || :)
  fi
  if [ -z "$uuid" ] && command -v blkid >/dev/null 2>&1; then
    uuid=$(blkid "$1" 2>/dev/null | sed -n 's/.*[[:space:]]UUID="\([^"]*\)".*/\1/p')
  fi
  case "$uuid" in ''|*[!a-zA-Z0-9_-]*) return 1;; esac
  printf '%s\n' "$uuid"
}
set -eu
test -x /usr/bin/MPC
printf 'uid=%s\n' "$(id -u)"
printf 'model=%s\n' "$(tr -d '\000\r\n' </proc/device-tree/model)"
version=$(head -n 1 /tmp/com.akaipro.mpc.version 2>/dev/null || :)
[ -n "$version" ] || version=$(head -n 1 /usr/share/Akai/SME0/VERSION 2>/dev/null || :)
printf 'firmware=%s\n' "$version"
printf 'arch=%s\n' "$(uname -m)"
identity=$(tr -d '\000\r\n' </proc/device-tree/serial-number 2>/dev/null || :)
[ -n "$identity" ] || identity=$(hostname)
printf 'identity=%s\n' "$identity"
printf '@@MOUNTS\n'
awk '{ bytes += length($0) + 1; if (bytes > 262144) exit; print }' /proc/mounts
printf '\n@@DF\n'
df -Pk 2>/dev/null | awk '{ bytes += length($0) + 1; if (bytes > 262144) exit; print }'
printf '\n@@IDS\n'
awk '$2 ~ /^\/media\// || $2=="/nvme" {print $1}' /proc/mounts | while IFS= read -r disk; do
    printf '%s=%s\n' "$disk" "$(volume_uuid "$disk" || :)"
done
""";

    /// <summary>
    /// Returns the device identity together with its drives sorted by mount path.
    /// </summary>
    public static (DeviceInfo Device, IReadOnlyList<DriveInfo> Drives) Parse(string report)
    {
        // Caps the report at 1,048,576 characters; the script itself stops copying the mount table
        // and df output after 262,144 bytes each.
        PackageVerifier.Require(report.Length <= 1_048_576, UiText.Get("Слишком большой ответ MPC."));
        // Exactly four pieces are required, header, mounts, df and ids, so a missing or repeated
        // marker fails.
        var sections = report.Split(["@@MOUNTS", "@@DF", "@@IDS"], StringSplitOptions.None);
        PackageVerifier.Require(sections.Length == 4, UiText.Get("MPC вернул неполный отчёт."));
        var values = new Dictionary<string, string>();
        foreach (var line in sections[0].Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits only on the first '=', so values may contain '='; TryAdd rejects duplicate
            // keys, and a line without '=' throws.
            var kv = line.Trim().Split('=', 2);
            PackageVerifier.Require(kv.Length == 2 && values.TryAdd(kv[0], kv[1]), UiText.Get("Повторяющиеся или неверные поля отчёта MPC."));
        }
        // Missing keys read as an empty string.
        string Value(string key) => values.GetValueOrDefault(key, "").Trim();
        PackageVerifier.Require(Value("uid") == "0", UiText.Get("Для установки требуется штатный Developer Mode с SSH-доступом администратора."));
        PackageVerifier.Require(Value("model").Contains("MPC", StringComparison.OrdinalIgnoreCase) || Value("model").Contains("Force", StringComparison.OrdinalIgnoreCase), UiText.Get("Это устройство не определено как MPC или Force."));
        var version = Regex.Match(Value("firmware"), @"\b\d+\.\d+\.\d+(?:\.\d+)?\b").Value;
        // Kernel machine names are mapped onto two architecture labels; anything else passes
        // through unchanged.
        var arch = Value("arch") switch { "armv7l" => "armv7", "aarch64" or "arm64" => "arm64", var other => other };
        PackageVerifier.Require(Value("identity") != "" && version != "", UiText.Get("Не удалось определить устройство или версию MPC."));
        var device = new DeviceInfo(Value("identity"), Value("model"), version, arch);
        // 2^53-1 is the largest integer a double holds exactly, and multiplying it by 1024 still
        // fits in a long.
        const long capacityLimit = 9_007_199_254_740_991;
        var mountCapacity = new Dictionary<string, (long Free, long Total)>();
        foreach (var line in sections[2].Split('\n'))
        {
            // df -P columns are filesystem, 1K blocks, used, available, capacity and mount; the
            // last group takes the rest of the line, so mounts with spaces survive, and values are
            // stored in bytes.
            var match = Regex.Match(line, @"^\S+\s+(\d+)\s+\d+\s+(\d+)\s+\S+\s+(.+)$");
            if (match.Success && long.TryParse(match.Groups[1].Value, out var total) &&
                long.TryParse(match.Groups[2].Value, out var free)
                && total >= 0 && free >= 0 && total <= capacityLimit && free <= total)
                mountCapacity[match.Groups[3].Value] = (free * 1024, total * 1024);
        }
        var drives = new List<DriveInfo>();
        foreach (var line in sections[1].Split('\n'))
        {
            // Mount table fields are device, mount point, filesystem type and options.
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 4) continue;
            // The mount table escapes characters such as spaces as octal triplets, so these are
            // decoded before any comparison.
            var mount = Unescape(fields[1]);
            if (mount != "/nvme" && !mount.StartsWith("/media/")) continue;
            if (new[] { "tmpfs", "proc", "sysfs", "devtmpfs", "devpts" }.Contains(fields[2])) continue;
            // Mounts that decode to control characters, such as \012, are skipped.
            if (mount.Any(char.IsControl)) continue;
            // A mount with no df line gets zero free and zero total.
            var capacity = mountCapacity.GetValueOrDefault(mount);
            // Uses the first ids line for this device; a missing line or an empty uuid printed by
            // the script gives "".
            var uuid = sections[3].Split('\n').FirstOrDefault(x => x.StartsWith(fields[0] + "=", StringComparison.Ordinal))?.Split('=', 2)[1] ?? "";
            drives.Add(new DriveInfo(fields[0], mount, fields[2], fields[3], capacity.Free, capacity.Total) { VolumeId = uuid });
        }
        // Ordinal sorting keeps the drive order stable across runs.
        return (device, drives.OrderBy(d => d.Mount, StringComparer.Ordinal).ToArray());
    }
    /// <summary>
    /// Decodes each backslash and three octal digits into one character, so \040 becomes a space
    /// (code 32).
    /// </summary>
    static string Unescape(string value) => Regex.Replace(value, @"\\([0-7]{3})",
        m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());
}
