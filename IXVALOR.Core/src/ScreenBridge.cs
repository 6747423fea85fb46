/*
 * Checks, installs and watches a screen-control library that is loaded through LD_PRELOAD into the
 * acvs.service process on an ARMv7 device, using RemoteDevice shell commands. It also decodes the
 * device's framed PNG screen stream. InspectAsync reports readiness only after checking the
 * firmware hash, the service environment, the socket, the installed library hash, the systemd
 * drop-in and an uploaded probe. InstallAsync checks the payload, skips work when already ready,
 * uploads to a staging directory and runs the script from BuildInstallScript, which rolls back on
 * failure. It then polls InspectAsync. ScreenFrames keeps sequence and time state between calls,
 * so one instance must read one stream in order.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using static IXVALOR.Core.PackageVerifier;

namespace IXVALOR.Core;

public sealed partial class ScreenBridge(RemoteDevice remote)
{
    /// <summary>
    /// Lowercase hex SHA-256 that both the uploaded payload and the installed library must match.
    /// It is compared with lowercased HashData output and with raw sha256sum output.
    /// </summary>
    public const string PayloadHash = "80b553bb2a277c5fc55ce82050ccd84d6ffda95c0456de98e201db73d16c2541";
    private const string Library = "/data/IXVALOR-Screen/ixvalor-screen-controls.so";
    /// <summary>
    /// systemd drop-in for acvs.service. InspectAsync counts the install as durable only when this
    /// file holds both RuntimeDirectory lines that BuildInstallScript writes.
    /// </summary>
    private const string Config = "/usr/local/lib/systemd/system/acvs.service.d/95-ixvalor-screen-controls.conf";

    public async Task<ScreenBridgeStatus> InspectAsync(CancellationToken token)
    {
        var raw = await remote.RunAsync("""
            set -eu
            [ "$(uname -m)" = armv7l ]
            [ "$(tr -d '\000' </sys/firmware/devicetree/base/inmusic,product-code)" = ACVM ] || { echo 'Screen controls require a verified MPC Key 61.' >&2; exit 1; }
            sha256sum /usr/bin/MPC | cut -d ' ' -f 1
            systemctl show -p Environment --value acvs.service
            if [ -S /run/ixvalor-screen/keys.sock ]; then echo BRIDGE_SOCKET_READY; fi
            """, token);
        var lines = raw.Split('\n');
        var hash = lines[0].Trim();
        RequireFirmware(hash);
        // Falls back to "" when there is no second line, and ParsePreload returns "" for an empty
        // environment.
        var environment = lines.ElementAtOrDefault(1) ?? "";
        var preload = ParsePreload(environment);
        var ready = lines.Any(line => line.Trim() == "BRIDGE_SOCKET_READY");
        // The library hash, the drop-in and the probe are checked only when the socket already
        // exists.
        if (ready)
        {
            var actualLibrary = (await remote.RunAsync("sha256sum " + RemoteDevice.Quote(Library) + " | cut -d ' ' -f 1", token)).Trim();
            // Prints DURABLE only if the config is a regular file, not a symlink, and contains
            // both lines as exact whole lines (grep -x and -F).
            var durable = await remote.RunAsync(
                "if [ -f " + RemoteDevice.Quote(Config) + " ] && [ ! -L " + RemoteDevice.Quote(Config) + " ] && grep -qxF 'RuntimeDirectory=ixvalor-screen' " + RemoteDevice.Quote(Config) + " && grep -qxF 'RuntimeDirectoryMode=0700' " + RemoteDevice.Quote(Config) + "; then echo DURABLE; fi",
                token);
            // Each colon-separated entry is matched exactly, so "/a.so:" followed by the library
            // path passes. Because of short-circuit &&, the probe runs only when every earlier
            // condition holds.
            ready = actualLibrary == PayloadHash && durable.Trim() == "DURABLE" &&
                preload.Split(':', StringSplitOptions.None).Contains(Library) && await ProbeControlsAsync(token);
        }
        // The raw environment is returned so InstallAsync can have the install script refuse to
        // run if the service environment changed in the meantime.
        return new ScreenBridgeStatus(ready, hash, preload, environment);
    }

    /// <summary>Uploads and runs a checksum-verified probe that reports whether the controls respond.</summary>
    private async Task<bool> ProbeControlsAsync(CancellationToken token)
    {
        // 32 hex characters make a unique directory name. mkdir without -p fails if the directory
        // already exists.
        var directory = "/run/ab-screen-check-" + Guid.NewGuid().ToString("N");
        // The awk exit status stops the script unless /run is a tmpfs mount. umask 077 keeps the
        // directory private to its owner.
        await remote.RunAsync(
            "set -eu\n" +
            "awk '$2==\"/run\" && $3==\"tmpfs\" {ok=1} END {exit !ok}' /proc/mounts\n" +
            "umask 077\nmkdir " + Quote(directory), token);
        try
        {
            await using var binary = typeof(ScreenBridge).Assembly.GetManifestResourceStream("IXVALOR.Core.Assets.bridge-probe-armv7")
                ?? throw new IOException("Missing controls check helper.");
            await remote.UploadAsync(binary, directory + "/probe", token);
            // Under set -eu, a hash mismatch against ProbeHash stops the script before chmod or
            // execution. A probe that fails prints BRIDGE_NOT_READY, so the result is false rather
            // than an exception. Only output that is exactly BRIDGE_READY counts.
            var ready = await remote.RunAsync(
                "set -eu\n" +
                "cd " + Quote(directory) + "\n" +
                "printf '%s  probe\\n' " + Quote(ProbeHash) + " | sha256sum -c - >/dev/null\n" +
                "chmod 700 probe\n./probe || echo BRIDGE_NOT_READY", token);
            return ready.Trim() == "BRIDGE_READY";
        }
        finally
        {
            // Uses CancellationToken.None so the temporary directory is removed even when the
            // caller's token has already been cancelled.
            await remote.RunAsync("rm -f " + Quote(directory + "/probe") + "; rmdir " + Quote(directory), CancellationToken.None);
        }
    }

    /// <summary>Returns the LD_PRELOAD value of a shell-word-like systemd Environment line.</summary>
    public static string ParsePreload(string environment)
    {
        // A token is either the text inside double quotes or a run of characters with no space or
        // quote, and it must start the line or follow whitespace. For example, `A=1
        // "LD_PRELOAD=/x.so"` gives the tokens A=1 and LD_PRELOAD=/x.so.
        var tokens = Regex.Matches(environment, "(?:^|\\s)(?:\"(?<quoted>[^\"]*)\"|(?<bare>[^\\s\"]+))")
            .Select(match => match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["bare"].Value)
            .ToArray();
        // Throws if any token is not in NAME=value form.
        Require(tokens.All(value => Regex.IsMatch(value, "^[A-Za-z_][A-Za-z0-9_]*=")), "Malformed MPC environment.");
        var preloads = tokens.Where(value => value.StartsWith("LD_PRELOAD=", StringComparison.Ordinal)).ToArray();
        Require(preloads.Length <= 1, "Ambiguous MPC preload configuration.");
        var preload = preloads.SingleOrDefault()?["LD_PRELOAD=".Length..] ?? "";
        // The character set keeps the value safe to embed in shell and config text. The second
        // check rejects LD_PRELOAD appearing anywhere other than as its own token. For example,
        // FOO=LD_PRELOAD has zero preload tokens, so it is rejected.
        Require(Regex.IsMatch(preload, "^[A-Za-z0-9_./:-]*$") &&
            (!environment.Contains("LD_PRELOAD", StringComparison.Ordinal) || preloads.Length == 1), "Unsupported MPC preload configuration.");
        return preload;
    }
    private static string Quote(string value) => RemoteDevice.Quote(value);

    /// <summary>
    /// These two hashes are also hardcoded in BuildInstallScript and in the ScreenSession script,
    /// so the allowed firmware list must change in all three places together.
    /// </summary>
    public static void RequireFirmware(string hash) => Require(hash is "753f838ca362d42c8cc3f5c9c3fcc604ba076b5919212e0301923a3c11c93494" or "06cf5baa640c4550c2a831ce2828a852247d20a9bb385c55146e5b2baaef086f", "This MPC firmware has not been verified for Screen controls.");

    /// <summary>Uploads the controls library, installs it with rollback and waits until it is ready.</summary>
    public async Task InstallAsync(byte[] payload, CancellationToken token)
    {
        // The payload is checked locally before any remote command runs.
        Require(Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant() == PayloadHash,
            "Screen controls payload checksum mismatch.");
        var inspected = await InspectAsync(token);
        if (inspected.Ready) return;
        var id = Guid.NewGuid().ToString("N");
        // The form /data/IXVALOR-Screen/.setup- plus 32 hex characters is exactly what
        // BuildInstallScript's stage regex accepts.
        var stage = "/data/IXVALOR-Screen/.setup-" + id;
        // Refuses symlinked /data or app directories. mkdir of the stage fails if it already
        // exists.
        await remote.RunAsync(
            "set -eu\numask 077\ntest ! -L /data\n" +
            "test ! -L /data/IXVALOR-Screen\nmkdir -p /data/IXVALOR-Screen\n" +
            "mkdir " + Quote(stage), token);
        using var bytes = new MemoryStream(payload, false);
        await remote.UploadAsync(bytes, stage + "/controls.so", token);
        // Runs with CancellationToken.None, so cancellation from this side cannot cut the script
        // off between changing files and its own rollback.
        await remote.RunAsync(BuildInstallScript(stage, inspected.Preload, inspected.Environment), CancellationToken.None, 120);
        // Allows up to 30 checks one second apart for the restarted service to pass InspectAsync.
        // On timeout, the stage directory keeps the staged and previous files.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            if ((await InspectAsync(CancellationToken.None)).Ready) return;
            await Task.Delay(1000);
        }
        throw new IOException($"MPC restarted, but Screen controls did not become ready. The previous files are retained in {stage}");
    }

    /// <summary>
    /// stage and preload are both interpolated into shell and config text, so they are validated
    /// first and throw on mismatch.
    /// </summary>
    public static string BuildInstallScript(string stage, string preload, string? environment = null)
    {
        Require(Regex.IsMatch(stage, "^/data/IXVALOR-Screen/\\.setup-[a-f0-9]{32}$") &&
            Regex.IsMatch(preload, "^[A-Za-z0-9_./:-]*$"), "Invalid Screen setup transaction.");
        // Removes any existing copy of the library and appends it last. For example,
        // "/a.so:LIB:/b.so" becomes "/a.so:/b.so:LIB", and "" becomes "LIB". RemoveEmptyEntries
        // drops empty entries from "::".
        var remainingPreload = preload.Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Where(path => path != Library);
        string Quote(string value) => RemoteDevice.Quote(value);
        var finalPreload = string.Join(':', remainingPreload.Append(Library));
        var config = "[Service]\nRuntimeDirectory=ixvalor-screen\nRuntimeDirectoryMode=0700\n" +
            "Environment=LD_PRELOAD=" + finalPreload + "\n";
        // Refuses symlinks on every path. Rechecks the firmware and staged payload hashes. Takes
        // an atomic mkdir lock and, when given, confirms the environment is unchanged. The EXIT
        // trap handles rollback, and signals become exit 130 so the trap still runs. After
        // changed=1, any failure restores the backups or deletes the new files, restores a
        // read-only root and restarts the service. If restoring fails, the script writes
        // recovery-needed to the stage state file. Files are replaced through .new copies and mv.
        // Setting done=1 after the socket appears makes the trap skip restoring.
        return $$"""
            set -eu
            umask 077
            stage={{Quote(stage)}}
            library={{Quote(Library)}}
            config={{Quote(Config)}}
            for path in /data /data/IXVALOR-Screen /usr/local /usr/local/lib /usr/local/lib/systemd /usr/local/lib/systemd/system /usr/local/lib/systemd/system/acvs.service.d "$library" "$library.new" "$config" "$config.new" "$stage"; do
             [ ! -L "$path" ] || { echo 'Symbolic setup path refused' >&2; exit 1; }
            done
            test "$(sha256sum /usr/bin/MPC | cut -d ' ' -f 1)" = "753f838ca362d42c8cc3f5c9c3fcc604ba076b5919212e0301923a3c11c93494" || test "$(sha256sum /usr/bin/MPC | cut -d ' ' -f 1)" = "06cf5baa640c4550c2a831ce2828a852247d20a9bb385c55146e5b2baaef086f"
            printf '%s  %s/controls.so\n' {{Quote(PayloadHash)}} "$stage" | sha256sum -c - >/dev/null
            mkdir /run/ixvalor-screen-setup.lock || { echo 'Screen setup already running' >&2; exit 1; }
            {{(environment == null ? "" : "[ \"$(systemctl show -p Environment --value acvs.service)\" = " + Quote(environment) + " ] || { rmdir /run/ixvalor-screen-setup.lock; echo 'MPC configuration changed; retry setup' >&2; exit 1; }")}}
            root_mode=$(awk '$2=="/" {n=split($4,a,",");for(i=1;i<=n;i++)if(a[i]=="ro"||a[i]=="rw")print a[i]}' /proc/mounts)
            case "$root_mode" in ro|rw) ;; *) rmdir /run/ixvalor-screen-setup.lock;echo 'Unknown root mount mode' >&2;exit 1;; esac
            root_changed=0
            restore_root() {
             if [ "$root_changed" = 1 ]; then sync;mount -o remount,ro / || return 1;root_changed=0;fi
            }
            had_library=0
            had_config=0
            changed=0
            done=0
            rollback() {
             rc=$?
             trap - EXIT HUP INT TERM
             set +e
             if [ "$changed" = 1 ] && [ "$done" != 1 ]; then
              restore_failed=0
              if [ "$root_mode" = ro ] && [ "$root_changed" = 0 ];then mount -o remount,rw / && root_changed=1 || restore_failed=1;fi
              if [ "$restore_failed" = 0 ];then
               if [ "$had_library" = 1 ]; then cp -p "$stage/previous.so" "$library" || restore_failed=1; else rm -f "$library"; fi
               if [ "$had_config" = 1 ]; then cp -p "$stage/previous.conf" "$config" || restore_failed=1; else rm -f "$config"; fi
              fi
              restore_root || restore_failed=1
              if [ "$restore_failed" = 0 ];then systemctl daemon-reload;systemctl restart acvs.service;else printf 'recovery-needed\n' > "$stage/state";rc=1;fi
             fi
             restore_root || rc=1
             rmdir /run/ixvalor-screen-setup.lock
             exit "$rc"
            }
            trap rollback EXIT
            trap 'exit 130' HUP INT TERM
            if [ -f "$library" ]; then cp -p "$library" "$stage/previous.so"; had_library=1; fi
            if [ -f "$config" ]; then
             grep -qF '{{Library}}' "$config" || { echo 'Unrecognized existing Screen configuration' >&2; exit 1; }
             cp -p "$config" "$stage/previous.conf"
             had_config=1
            fi
            if [ "$root_mode" = ro ];then mount -o remount,rw /;root_changed=1;fi
            mkdir -p /usr/local/lib/systemd/system/acvs.service.d
            changed=1
            cp "$stage/controls.so" "$library.new"
            chmod 600 "$library.new"
            mv "$library.new" "$library"
            printf '%s' {{Quote(config)}} > "$stage/new.conf"
            cp "$stage/new.conf" "$config.new"
            chmod 644 "$config.new"
            mv "$config.new" "$config"
            sync
            restore_root
            systemctl daemon-reload
            systemctl restart acvs.service
            systemctl is-active --quiet acvs.service
            attempt=0
            while [ ! -S /run/ixvalor-screen/keys.sock ] && [ "$attempt" -lt 30 ]; do
             sleep 1
             attempt=$((attempt+1))
            done
            test -S /run/ixvalor-screen/keys.sock
            printf 'committed\n' > "$stage/state"
            done=1
            """;
    }
}

/// <summary>
/// Reads the screen protocol: a banner line, then header lines of the form "F|H sequence time
/// length". Each F header is followed by that many PNG bytes. An H header is a zero-length repeat
/// marker.
/// </summary>
public class ScreenFrames(Stream stream)
{
    /// <summary>
    /// Whether the banner line has already been consumed.
    /// </summary>
    private bool magic;
    private bool hasImage;
    /// <summary>
    /// null until the first header arrives, which forces the first sequence number to be 0.
    /// </summary>
    private ulong? last;
    private ulong lastTime;

    /// <summary>
    /// Reads one byte at a time so it never consumes PNG bytes past the newline. A clean end of
    /// stream between lines raises EndOfStreamException, which ScreenSession treats as a normal
    /// end.
    /// </summary>
    private async Task<string> Line(CancellationToken token)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one, token) > 0)
        {
            if (one[0] == '\n') return Encoding.ASCII.GetString(line.ToArray());
            // Rejects non-ASCII bytes. The count is checked before adding, so a header may be at
            // most 256 bytes before its newline.
            Require(one[0] <= 127 && line.Count < 256, "Некорректный заголовок экрана.");
            line.Add(one[0]);
        }
        if (line.Count > 0) throw new InvalidDataException("Оборван заголовок экрана.");
        throw new EndOfStreamException("Поток экрана закрыт.");
    }

    /// <summary>Reads the next PNG frame, validating order, timing and size and skipping repeat markers.</summary>
    public async Task<byte[]?> ReadAsync(CancellationToken token)
    {
        if (!magic)
        {
            Require(await Line(token) == "ABMPCSCREEN 1", "Неизвестный протокол экрана.");
            magic = true;
        }
        string[] parts;
        ulong sequence;
        ulong time;
        int length;
        while (true)
        {
            parts = (await Line(token)).Split(' ');
            // The Length check comes first, which keeps the parts indexes in range.
            Require(parts.Length == 4 && parts[0] is "F" or "H" &&
                    ulong.TryParse(parts[1], out _) && ulong.TryParse(parts[2], out _) && int.TryParse(parts[3], out _),
                "Повреждённый пакет экрана.");
            sequence = ulong.Parse(parts[1]);
            time = ulong.Parse(parts[2]);
            length = int.Parse(parts[3]);
            // Each header, F or H, must be exactly last+1 (for example, 5 must be followed by 6),
            // guarded against ulong overflow. Time may not go backwards, and length is capped at 8
            // MiB.
            Require((last is null ? sequence == 0 : last is < ulong.MaxValue && sequence == last + 1) &&
                    time >= lastTime && length is >= 0 and <= 8_388_608, "Неверная последовательность или размер кадра.");
            // State updates before the H check, so repeat markers also use up sequence numbers.
            last = sequence; lastTime = time;
            if (parts[0] != "H") break;
            Require(length == 0 && hasImage, "Повтор кадра без изображения.");
        }
        // 24 bytes covers the 8-byte signature plus the IHDR length, type, width and height read
        // at offsets 16 and 20.
        Require(length >= 24, "Пустой PNG экрана.");
        var png = new byte[length];
        // A stream that ends mid-PNG becomes InvalidDataException, so it is not mistaken for a
        // clean end.
        try { await stream.ReadExactlyAsync(png, token); }
        catch (EndOfStreamException error) { throw new InvalidDataException("Оборван PNG экрана.", error); }
        Require(png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }), "Некорректный PNG экрана.");
        var width = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20, 4));
        // Width and height must each be between 1 and 2048.
        Require(width is > 0 and <= 2048 && height is > 0 and <= 2048, "Недопустимое разрешение экрана.");
        hasImage = true;
        return png;
    }
}
