/*
 * Finds, installs, upgrades and launches a separate desktop screen app that ships as embedded
 * resources, on Windows and macOS. EnsureInstalledAsync is the main path: it looks for an
 * installed copy with Find, then either runs a bundled silent setup on Windows or unpacks a zip
 * into a temp folder, checks it and moves it into place. Before an installed copy is replaced, a
 * backup is recorded in the static rollbackApp/rollbackPath pair; the caller then calls
 * CompleteUpgrade to discard it or RestoreUpgrade to put it back, and both clear the pair. On
 * macOS the new and installed bundles are compared through DesktopScreenPolicy, using Info.plist
 * values, a SHA-256 of the capture helper and a codesign check. OpenAsync launches whatever Find
 * locates.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using IXVALOR.Core;

namespace IXVALOR.App;

/// <summary>Embedded, independent desktop-screen installer and launcher.</summary>
internal static class DesktopCompanion
{
    /// <summary>
    /// Identifier that Find, the plist checks and the Windows metadata checks compare against.
    /// </summary>
    const string Product = DesktopScreenPolicy.Product;
    /// <summary>
    /// rollbackApp is the install location being replaced and rollbackPath its backup; both are set
    /// only when EnsureInstalledAsync backs up an existing install.
    /// </summary>
    static string? rollbackApp, rollbackPath;
    /// <summary>
    /// Deletes the backup recursively once the new version is kept; the fields are cleared even
    /// when no backup directory exists.
    /// </summary>
    public static void CompleteUpgrade() { if (rollbackPath is not null && Directory.Exists(rollbackPath)) Directory.Delete(rollbackPath, true); rollbackApp = rollbackPath = null; }
    /// <summary>
    /// Does nothing unless a backup is recorded and still on disk; otherwise it clears the original
    /// location and moves the backup back there.
    /// </summary>
    public static void RestoreUpgrade()
    {
        if (rollbackApp is null || rollbackPath is null || !Directory.Exists(rollbackPath)) return;
        if (Directory.Exists(rollbackApp))
        {
            // Processes are matched by name first and then by full executable path, so copies
            // installed somewhere else keep running.
            foreach (var running in Process.GetProcessesByName(OperatingSystem.IsWindows() ? "IXVALOR.Screen" : "IXVALOR Screen"))
                using (running) {
                    if (running.MainModule?.FileName != Path.Combine(rollbackApp, OperatingSystem.IsWindows() ? "IXVALOR.Screen.exe" : "Contents/MacOS/IXVALOR Screen")) continue;
                    // Windows processes are killed outright, while macOS ones get SIGTERM through
                    // /bin/kill; either way the wait is capped at 5 seconds.
                    if (OperatingSystem.IsWindows()) running.Kill(); else using (var quit = Process.Start("/bin/kill", "-TERM " + running.Id)) quit?.WaitForExit();
                    running.WaitForExit(5000);
                }
            // The old location must be gone because Directory.Move fails when the target already
            // exists.
            Directory.Delete(rollbackApp, true);
        }
        Directory.Move(rollbackPath, rollbackApp); rollbackApp = rollbackPath = null;
    }
    /// <summary>
    /// Returns the install path or null: on macOS the system and per-user Applications folders are
    /// checked for a bundle whose CFBundleIdentifier equals Product, and on Windows a fixed folder
    /// must hold both the exe and a desktop-product.json whose "id" matches. Other systems always
    /// get null.
    /// </summary>
    public static string? Find()
    {
        if (OperatingSystem.IsMacOS())
        {
            foreach (var folder in new[] { "/Applications", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications") })
            {
                var app = Path.Combine(folder, "IXVALOR Screen.app"); if (File.Exists(Path.Combine(app, "Contents/Info.plist")) && Plist(app, "CFBundleIdentifier") == Product) return app;
            }
            return null;
        }
        if (!OperatingSystem.IsWindows()) return null;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs/AB Visual Studio/IXVALOR Screen");
        var metadata = Path.Combine(dir, "desktop-product.json");
        if (!File.Exists(metadata) || !File.Exists(Path.Combine(dir, "IXVALOR.Screen.exe"))) return null;
        // Malformed JSON or a missing "id" property throws here instead of returning null.
        using var document = JsonDocument.Parse(File.ReadAllText(metadata));
        return document.RootElement.GetProperty("id").GetString() == Product ? dir : null;
    }
    /// <summary>
    /// In an Info.plist the top dict holds alternating key and value elements, so the value is the
    /// element right after the matching key; for example key CFBundleVersion followed by string 7
    /// gives "7".
    /// </summary>
    static string? Plist(string app, string key)
    {
        var values = XDocument.Load(Path.Combine(app, "Contents/Info.plist")).Descendants("dict").First().Elements().ToList();
        // index + 1 < Count keeps values[index + 1] in range, so a key that is the last element
        // yields null.
        for (var index = 0; index + 1 < values.Count; index++) if (values[index].Name.LocalName == "key" && values[index].Value == key) return values[index + 1].Value;
        return null;
    }
    /// <summary>
    /// Gathers the six plist values the policy checks; any missing key comes back as null.
    /// </summary>
    static MacScreenMetadata MacMetadata(string app) => new(Plist(app, "CFBundleIdentifier"), Plist(app, "CFBundleShortVersionString"), Plist(app, "CFBundleVersion"), Plist(app, "ABHelperSHA256"), Plist(app, "ABSequencerProtocolVersion"), Plist(app, "ABSequencerSource"));

    /// <summary>
    /// Gives the lowercase hex SHA-256 of the capture helper, or an empty string when the file is
    /// missing or is a reparse point, so a link is never followed and hashed.
    /// </summary>
    static string MacHelperHash(string app)
    {
        var path = Path.Combine(app, "Contents/Resources/ixvalor-screen-capture");
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return "";
        using var file = File.OpenRead(path); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)).ToLowerInvariant();
    }
    /// <summary>
    /// Runs codesign --verify --deep --strict and counts only exit code 0 as valid; both output
    /// streams are drained while the process runs so a full pipe cannot stall it.
    /// </summary>
    static async Task<bool> MacSignatureValid(string app, CancellationToken token)
    {
        var start = new ProcessStartInfo("/usr/bin/codesign") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "--verify", "--deep", "--strict", app }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Could not verify IXVALOR Screen signature.");
        var output = process.StandardOutput.ReadToEndAsync(token); var error = process.StandardError.ReadToEndAsync(token);
        await process.WaitForExitAsync(token); await Task.WhenAll(output, error);
        return process.ExitCode == 0;
    }
    /// <summary>
    /// Recursively copies a bundle for backup and aborts on any symbolic directory or file at any
    /// depth. File.Copy does not overwrite, so the target has to be a fresh folder.
    /// </summary>
    static void CopyDesktopDirectory(string source, string target)
    {
        PackageVerifier.Require((File.GetAttributes(source) & FileAttributes.ReparsePoint) == 0, "Desktop backup contains a symbolic directory.");
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        { PackageVerifier.Require((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0, "Desktop backup contains a symbolic file."); File.Copy(file, Path.Combine(target, Path.GetFileName(file))); }
        foreach (var folder in Directory.EnumerateDirectories(source)) CopyDesktopDirectory(folder, Path.Combine(target, Path.GetFileName(folder)));
    }

    /// <summary>
    /// Throws when nothing is installed; on macOS it waits for open and fails on a nonzero exit,
    /// while on Windows it starts the exe through the shell and returns at once.
    /// </summary>
    public static async Task OpenAsync()
    {
        var app = Find() ?? throw new IOException(UiText.Get("Сначала установи IXVALOR Screen на этот компьютер."));
        if (OperatingSystem.IsMacOS())
        { var macStart = new ProcessStartInfo("/usr/bin/open"); macStart.ArgumentList.Add(app); using var process = Process.Start(macStart)!; await process.WaitForExitAsync(); if (process.ExitCode != 0) throw new IOException(UiText.Get("macOS не смогла открыть IXVALOR Screen.")); }
        else Process.Start(new ProcessStartInfo(Path.Combine(app, "IXVALOR.Screen.exe")) { UseShellExecute = true });
    }

    /// <summary>
    /// Returns the path of a usable install, installing or upgrading first when needed.
    /// </summary>
    public static async Task<string> EnsureInstalledAsync(CancellationToken token)
    {
        var existing = Find();
        if (existing is not null && OperatingSystem.IsWindows())
        {
            // A version of 0.1.3 or newer is kept as is; "0.1.2" or a string that does not parse
            // falls through to a reinstall.
            using (var metadataDocument = JsonDocument.Parse(File.ReadAllText(Path.Combine(existing, "desktop-product.json")))) if (Version.TryParse(metadataDocument.RootElement.GetProperty("version").GetString(), out var current) && current >= new Version(0, 1, 3)) return existing;
        }

        if (OperatingSystem.IsWindows())
        {
            // The GUID keeps the temporary setup file name unique; the finally block deletes it
            // and ignores an IOException if it is still locked.
            var path = Path.Combine(Path.GetTempPath(), "IXVALOR-Screen-Setup-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                using (var source = Art.Open("DesktopScreen-Setup.exe")) using (var destination = File.Create(path)) await source.CopyToAsync(destination, token);
                var start = new ProcessStartInfo(path) { UseShellExecute = false };
                start.ArgumentList.Add("/S");
                if (existing is not null)
                {
                    // The existing install is copied, not moved, because the setup updates it in
                    // place; a partial backup is removed on failure, and the rollback fields are
                    // set only after a complete copy.
                    var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AB Visual Studio/MPC Install Manager/desktop-backup");
                    Directory.CreateDirectory(root);
                    var backup = Path.Combine(root, Guid.NewGuid().ToString("N"));
                    try { CopyDesktopDirectory(existing, backup); }
                    catch { if (Directory.Exists(backup)) Directory.Delete(backup, true); throw; }
                    rollbackPath = backup; rollbackApp = existing;
                }
                using var process = Process.Start(start) ?? throw new IOException(UiText.Get("Не удалось запустить установку экрана."));
                // No token is passed here, so cancellation does not stop the wait for a setup
                // already running.
                await process.WaitForExitAsync();
                // A failed setup keeps the rollback fields set, so the caller can still call
                // RestoreUpgrade.
                if (process.ExitCode != 0) throw new IOException(UiText.Get("Установка IXVALOR Screen не завершена. Код ") + process.ExitCode);
                // Find runs again to confirm that the setup really produced a valid install.
                return Find() ?? throw new IOException(UiText.Get("Установщик завершился, но IXVALOR Screen не найден."));
            }
            finally { try { File.Delete(path); } catch (IOException) { } }
        }

        var archiveName = OperatingSystem.IsWindows() ? "DesktopScreen-Windows.zip" : "DesktopScreen-Mac.zip";
        Stream archive;
        // Any failure to open the resource is reported as the package being absent from this
        // build.
        try { archive = Art.Open(archiveName); } catch { throw new IOException(UiText.Get("Дистрибутив IXVALOR Screen для этой системы ещё не включён в сборку установщика.")); }
        using (archive)
        {
            // A unique extraction folder that the finally block deletes whatever the outcome; on
            // success the app has already been moved out of it.
            var root = Path.Combine(Path.GetTempPath(), "ixvalor-desktop-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                return await Task.Run(async () =>
                {
                    using var zip = new ZipArchive(archive, ZipArchiveMode.Read);
                    // total adds up the declared uncompressed sizes; names rejects duplicate
                    // entries regardless of case.
                    long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var entry in zip.Entries)
                    {
                        // Trimming the trailing slash makes "a/" and "a" count as the same name in
                        // the duplicate check.
                        token.ThrowIfCancellationRequested(); var name = entry.FullName.TrimEnd('/');
                        PackageVerifier.Require(PackageVerifier.SafePath(name) && names.Add(name), UiText.Get("Небезопасный пакет экрана."));
                        // For zips made on Unix the upper 16 bits of ExternalAttributes hold the
                        // file mode, and 0xF000 masks its type: 0 means no Unix type, 0x4000 is a
                        // directory and 0x8000 a regular file, so a symlink (0xA000) is rejected.
                        var mode = (entry.ExternalAttributes >> 16) & 0xF000;
                        PackageVerifier.Require(mode is 0 or 0x4000 or 0x8000, UiText.Get("Ссылки в пакете экрана запрещены."));
                        // checked throws on overflow, and the cap is 1 GiB in total: entries of
                        // 600 MiB and 500 MiB add up to 1100 MiB and are rejected.
                        total = checked(total + entry.Length); PackageVerifier.Require(total <= 1024L * 1024 * 1024, UiText.Get("Слишком большой пакет экрана."));
                        var target = Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar));
                        if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(target);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); using var source = entry.Open(); using var output = File.Create(target); await source.CopyToAsync(output, token); }
                    }
                    if (OperatingSystem.IsMacOS())
                    {
                        var source = Path.Combine(root, "IXVALOR Screen.app");
                        PackageVerifier.Require(Plist(source, "CFBundleIdentifier") == Product, UiText.Get("Это не IXVALOR Screen."));
                        // Files written by File.Create lack the execute bit, so this sets mode
                        // 0755 on the bundle executable and, once verified, on the capture helper.
                        var executable = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
                        File.SetUnixFileMode(Path.Combine(source, "Contents/MacOS/IXVALOR Screen"), executable);
                        var candidateMetadata = MacMetadata(source);
                        var candidateHash = MacHelperHash(source);
                        var candidateSignature = await MacSignatureValid(source, token);
                        DesktopScreenPolicy.ValidateCandidate(candidateMetadata, candidateHash, candidateSignature);
                        File.SetUnixFileMode(Path.Combine(source, "Contents/Resources/ixvalor-screen-capture"), executable);
                        if (existing is not null)
                        {
                            var installedMetadata = MacMetadata(existing);
                            // The installed helper is hashed and codesign is run only when the
                            // policy asks for it; otherwise an empty hash and false are passed,
                            // and && skips the codesign call.
                            var runtime = DesktopScreenPolicy.NeedsRuntimeInspection(installedMetadata);
                            var installedHash = runtime ? MacHelperHash(existing) : "";
                            var installedSignature = runtime && await MacSignatureValid(existing, token);
                            // Any disposition other than Upgrade keeps the installed copy.
                            if (DesktopScreenPolicy.InstalledDisposition(installedMetadata, installedHash, installedSignature, candidateHash) != MacScreenDisposition.Upgrade) return existing;
                        }
                        // New installs go to the per-user Applications folder, while upgrades
                        // reuse the existing location; a fresh install stops if that path is
                        // already taken.
                        var destination = existing ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications/IXVALOR Screen.app");
                        if (existing is not null)
                        {
                            // lsof -Fn prints open file names on lines that start with "n", so an
                            // open .mp4 means a recording is running and aborts the update;
                            // otherwise the process gets SIGTERM and is awaited with no timeout,
                            // only the token.
                            foreach (var running in Process.GetProcessesByName("IXVALOR Screen"))
                                using (running) {
                                    if (running.MainModule?.FileName != Path.Combine(existing, "Contents/MacOS/IXVALOR Screen")) continue;
                                    var openFiles = new ProcessStartInfo("/usr/sbin/lsof") { RedirectStandardOutput = true };
                                    foreach (var argument in new[] { "-a", "-p", running.Id.ToString(), "-Fn" }) openFiles.ArgumentList.Add(argument);
                                    using (var check = Process.Start(openFiles)!) {
                                        var open = await check.StandardOutput.ReadToEndAsync(token);
                                        await check.WaitForExitAsync(token);
                                        PackageVerifier.Require(!open.Split('\n').Any(line => line.StartsWith('n') && line.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)), "Stop Screen recording before updating.");
                                        using (var quit = Process.Start("/bin/kill", "-TERM " + running.Id)!) await quit.WaitForExitAsync(token);
                                        await running.WaitForExitAsync(token);
                                    }
                                }
                            // The installed bundle is moved, not copied, into a .app backup, which
                            // frees its path for the new bundle.
                            var backupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Application Support/AB Visual Studio/MPC Install Manager/desktop-backup");
                            Directory.CreateDirectory(backupRoot); rollbackPath = Path.Combine(backupRoot, Guid.NewGuid().ToString("N") + ".app"); rollbackApp = existing; Directory.Move(existing, rollbackPath);
                        }
                        else PackageVerifier.Require(!Directory.Exists(destination), UiText.Get("В папке приложений есть другая копия с этим именем. Проверь её перед установкой."));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        // If placing the new bundle fails, RestoreUpgrade moves the backup back
                        // before the error is rethrown; with no backup recorded it does nothing.
                        try { Directory.Move(source, destination); } catch { RestoreUpgrade(); throw; }
                        return destination;
                    }
                    // The Windows zip must hold an app folder with a matching desktop-product.json
                    // and the exe, and it installs only where no folder exists yet.
                    var windowsSource = Path.Combine(root, "IXVALOR Screen");
                    using (var product = JsonDocument.Parse(File.ReadAllText(Path.Combine(windowsSource, "desktop-product.json"))))
                        PackageVerifier.Require(product.RootElement.GetProperty("id").GetString() == Product && File.Exists(Path.Combine(windowsSource, "IXVALOR.Screen.exe")), UiText.Get("Это не Windows-версия IXVALOR Screen."));
                    var windowsDestination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs/AB Visual Studio/IXVALOR Screen");
                    PackageVerifier.Require(!Directory.Exists(windowsDestination), UiText.Get("Папка IXVALOR Screen уже существует. Установка остановлена для проверки старой копии."));
                    Directory.CreateDirectory(Path.GetDirectoryName(windowsDestination)!); Directory.Move(windowsSource, windowsDestination);
                    return windowsDestination;
                }, token);
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }
    }
}
