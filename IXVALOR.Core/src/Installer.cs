/*
 * Installs signed packages onto a drive of a remote device as a staged transaction, and can later
 * list, restore or restart around such installs. InstallAsync checks that the device and drive
 * still match the plan and re-verifies every archive. It then installs while the remote's
 * WriteGuard holds a script built for that volume, and clears it afterwards. The install stages
 * each package under .ixvalor/transactions/<id>, checks the files with sha256sum on the device,
 * and leaves the swap to TransactionScripts.Commit. The plan.json journal written first is what
 * FindSavedAsync and RestoreAsync read back, so an unfinished run can be found by its 32-character
 * id.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace IXVALOR.Core;

/// <summary>
/// Fraction is the overall progress from 0 to 1; copying fills 0 to 0.84, and later stages report
/// fixed steps of 0.86, 0.90 and 1.
/// </summary>
public record InstallProgress(string Stage, string Detail, double Fraction);
public record InstallResult(string Transaction, string RemoteBackup, IReadOnlyList<string> Products);
/// <summary>
/// Thrown once the transaction directory exists and a later step fails; it keeps the inner message
/// and carries the transaction id so the caller can offer a restore.
/// </summary>
public class InstallPendingException(string transaction, Exception inner) : IOException(inner.Message, inner)
{ public string Transaction { get; } = transaction; }

/// <summary>
/// publisherKey is handed to PackageVerifier.Verify for each archive; remote is shared by every
/// method and its WriteGuard is set only during an install.
/// </summary>
public sealed class Installer(RemoteDevice remote, byte[] publisherKey)
{
    private readonly RemoteDevice remote = remote;
    private readonly byte[] publisherKey = publisherKey;

    public async Task<InstallResult> InstallAsync(
        InstallPlan plan, IProgress<InstallProgress> progress, CancellationToken token)
    {
        // The device is probed again rather than trusting the plan, so an install never runs
        // against a device or drive that changed since planning.
        var probed = await remote.ProbeAsync(token);
        PackageVerifier.Require(probed.Device == plan.Device,
            UiText.Get("MPC или его прошивка изменились. Выполни проверку заново."));
        var current = probed.Drives.FirstOrDefault(d => d.Mount == plan.Drive.Mount);
        PackageVerifier.Require(current is not null && current.Device == plan.Drive.Device
            && current.FileSystem == plan.Drive.FileSystem && current.TotalBytes == plan.Drive.TotalBytes
            && current.VolumeId == plan.Drive.VolumeId, UiText.Get("Выбранный накопитель отключён или заменён."));
        // Planning is rerun with the freshly probed device and drive before any archive is read.
        InstallPlanner.Create(probed.Device, current!, plan.Packages);
        foreach (var p in plan.Packages)
        {
            progress.Report(new InstallProgress(UiText.Get("Проверка пакета"), p.Manifest.Name, 0));
            // Verification runs on a worker thread and must yield the same archive hash recorded
            // at selection, so a file swapped on disk after choosing is rejected.
            var verified = await Task.Run(() => PackageVerifier.Verify(p.Archive, publisherKey, token), token);
            PackageVerifier.Require(verified.ArchiveHash == p.ArchiveHash, UiText.Get("Пакет изменился после выбора. Выбери его заново."));
        }
        // A second probe follows because verifying archives can take long; this check compares
        // device, volume id and size but not the file system.
        probed = await remote.ProbeAsync(token);
        current = probed.Drives.FirstOrDefault(d => d.Mount == plan.Drive.Mount);
        PackageVerifier.Require(probed.Device == plan.Device && current is not null && current.Device == plan.Drive.Device
            && current.VolumeId == plan.Drive.VolumeId && current.TotalBytes == plan.Drive.TotalBytes,
            UiText.Get("Накопитель изменился во время проверки пакетов."));
        InstallPlanner.Create(probed.Device, current!, plan.Packages);
        // The guard script is built from the drive just confirmed, and the finally block clears it
        // even when the install throws.
        remote.WriteGuard = VolumeGuard.Script(current!);
        try
        {
            return await InstallOnVerifiedVolumeAsync(plan, current!, progress, token);
        }
        finally { remote.WriteGuard = null; }
    }

    private async Task<InstallResult> InstallOnVerifiedVolumeAsync(
        InstallPlan plan, DriveInfo drive, IProgress<InstallProgress> progress, CancellationToken token)
    {
        // Format "N" gives 32 lowercase hex digits, the same shape FindSavedAsync and
        // ReadJournalAsync accept with their regex.
        var transaction = Guid.NewGuid().ToString("N");
        var root = plan.Drive.Mount + "/.ixvalor";
        var work = root + "/transactions/" + transaction;
        // With set -eu any failing line aborts the script; it refuses symlinked .ixvalor or
        // transactions folders and an existing install.lock, and plain mkdir fails if the work
        // directory already exists.
        await remote.RunAsync($"set -eu\numask 077\ntest ! -L {Q(root)}\ntest ! -L {Q(root + "/transactions")}\ntest ! -e {Q(root + "/install.lock")} || {{ echo 'Previous installation needs recovery' >&2; exit 1; }}\nmkdir -p {Q(root + "/transactions")}\nmkdir {Q(work)}\nmkdir {Q(work + "/payload")}\nprintf '%s\\n' {Q(transaction)} > {Q(work + "/owner")}\nprintf 'staging\\n' > {Q(work + "/state")}", token, 30, 4_194_304);
        // The journal is written before any payload, so even an early failure leaves a readable
        // plan.json under this transaction.
        await UploadText(work + "/plan.json", InstallJournal.Serialize(plan, transaction));
        var transferred = 0L;
        // Clamped to at least 1 so the progress division below never divides by zero when all
        // packages report 0 bytes.
        var total = Math.Max(1L, plan.Packages.Sum(p => p.Bytes));
        try
        {
            long oldBytes = 0;
            foreach (var p in plan.Packages)
            {
                var dest = plan.Drive.Mount + "/" + InstallPlanner.Destination(p.Manifest);
                // An existing destination is accepted only if it is not a symlink and its
                // .ab-install-id holds the package id as an exact whole line; du -sk then prints
                // its size in KiB.
                var sizeText = (await remote.RunAsync($"if [ -e {Q(dest)} ]; then [ ! -L {Q(dest)} ] && grep -qxF {Q(p.Manifest.Id)} {Q(dest + "/.ab-install-id")} || {{ echo 'Existing product is not managed by this installer' >&2; exit 1; }}; du -sk {Q(dest)} | awk '{{print $1}}'; else echo 0; fi", token, 60, 4_194_304)).Trim();
                PackageVerifier.Require(long.TryParse(sizeText, out var kib) && kib >= 0, UiText.Get("Не удалось проверить место для резервной копии."));
                // KiB are turned into bytes under checked arithmetic, so an overflow throws; for
                // example 2048 KiB adds 2,097,152 bytes.
                oldBytes = checked(oldBytes + kib * 1024L);
            }
            // Free space must cover the new install plus a full copy of every existing product,
            // since the old versions are kept as a backup.
            PackageVerifier.Require(drive.FreeBytes >= plan.RequiredBytes + oldBytes,
                UiText.Get("Недостаточно места для сохранения существующих пользовательских файлов."));
            foreach (var p in plan.Packages)
            {
                var payload = work + "/payload/" + p.Manifest.Id;
                await remote.MakeDirectoryAsync(payload, token);
                var created = new HashSet<string> { payload };
                // Creates missing parent directories recursively, parent first; the set starts
                // with payload, so recursion stops there and each directory is created only once.
                async Task Ensure(string directory)
                {
                    if (created.Contains(directory)) return;
                    await Ensure(directory[..directory.LastIndexOf('/')]);
                    await remote.MakeDirectoryAsync(directory, token);
                    created.Add(directory);
                }
                using var source = File.OpenRead(p.Archive);
                using var zip = new ZipArchive(source, ZipArchiveMode.Read);
                foreach (var (name, entryInfo) in p.Manifest.Files)
                {
                    token.ThrowIfCancellationRequested();
                    var file = payload + "/" + name;
                    await Ensure(file[..file.LastIndexOf('/')]);
                    await using var input = zip.GetEntry("payload/" + name)!.Open();
                    // baseline freezes the byte count before this file, so the callback scales
                    // (baseline + sent) / total into 0 to 0.84; with total 1000, baseline 500 and
                    // sent 250 it reports 0.63.
                    var baseline = transferred; IProgress<long> byteProgress = new Progress<long>(sent => progress.Report(new InstallProgress(
                        UiText.Get("Копирование"), p.Manifest.Name + " · " + name,
                        Math.Min(.84, (double)(baseline + sent) / total * .84))));
                    // The running count grows by the manifest's byte count for the entry, not by
                    // the bytes the callback reported.
                    await remote.UploadAsync(input, file, token, byteProgress); transferred += entryInfo.Bytes;
                }
                progress.Report(new InstallProgress(UiText.Get("Проверка на MPC"), p.Manifest.Name, .86));
                // Each line is "hash  path", the format sha256sum -c reads, so every staged file
                // is checked against the manifest on the device itself.
                var checksums = string.Join("\n", p.Manifest.Files.Select(f => f.Value.Sha256 + "  " + f.Key)) + "\n";
                await UploadText(payload + "/.ab-checksums", checksums);
                await remote.RunAsync("cd " + Q(payload) + " && sha256sum -c .ab-checksums >/dev/null", token, 600, 4_194_304);
                await UploadText(payload + "/.ab-install-id", p.Manifest.Id + "\n");
                await using (var input = zip.GetEntry("manifest.json")!.Open()) await remote.UploadAsync(input, payload + "/.ab-install-receipt.json", token);
                await using (var input = zip.GetEntry("manifest.sig")!.Open()) await remote.UploadAsync(input, payload + "/.ab-install-manifest.sig", token);
                // The checksum list is only needed for the check above and is removed so it is not
                // installed with the payload.
                await remote.DeleteFileAsync(payload + "/.ab-checksums", token);
            }
            var obsolete = new Dictionary<string, Dictionary<string, string>>();
            foreach (var p in plan.Packages)
            {
                // The previously installed receipt lists the old files; those dropped from the new
                // manifest become candidates for removal at commit.
                var oldReceipt = plan.Drive.Mount + "/" + InstallPlanner.Destination(p.Manifest) + "/.ab-install-receipt.json";
                var oldText = await remote.RunAsync("if [ -f " + Q(oldReceipt) + " ]; then dd bs=1024 count=4097 if=" + Q(oldReceipt) + " 2>/dev/null; fi", token, 30, 4_194_304);
                if (oldText.Length > 0) try { var old = JsonSerializer.Deserialize<PackageManifest>(oldText, PackageVerifier.Json);
                        // Old entries are kept only if the receipt has the same id, the path
                        // passes SafePath, no segment starts with ".ab-", and the new manifest
                        // lacks it; a receipt that fails to parse yields no entries.
                        if (old?.Id == p.Manifest.Id) obsolete[p.Manifest.Id] = old.Files.Where(f => PackageVerifier.SafePath(f.Key) && !f.Key.Split('/').Any(x => x.StartsWith(".ab-")) && !p.Manifest.Files.ContainsKey(f.Key)).ToDictionary(f => f.Key, f => f.Value.Sha256); } catch (JsonException) { }
            }
            foreach (var p in plan.Packages)
            {
                var payload = work + "/payload/" + p.Manifest.Id;
                var dest = plan.Drive.Mount + "/" + InstallPlanner.Destination(p.Manifest);
                // Prints "new" or "existing" followed by three lines, each the base64 of one
                // metadata file or empty when it is missing or a symlink; InstallDates.Create
                // reads this text.
                var oldInfo = await remote.RunAsync("if [ -d " + Q(dest) + " ]; then printf 'existing\\n'; for f in .ab-install-dates.json .ab-install-transaction .ab-install-receipt.json; do if [ -f " + Q(dest) + "/\"$f\" ] && [ ! -L " + Q(dest) + "/\"$f\" ]; then dd bs=1024 count=4096 if=" + Q(dest) + "/\"$f\" 2>/dev/null | openssl base64 -A; fi; printf '\\n'; done; else printf 'new\\n'; fi", token, 30, 12_582_912);
                var dates = InstallDates.Create(p.Manifest, transaction, oldInfo, DateTimeOffset.UtcNow);
                await UploadText(payload + "/.ab-install-dates.json", JsonSerializer.Serialize(dates, PackageVerifier.Json));
            }
            progress.Report(new InstallProgress(UiText.Get("Применение установки"),
                UiText.Get("Сохраняем прежние версии и перезапускаем приложение MPC…"), .90));
            // All staged packages are applied by one commit script that also receives the
            // obsolete-file map.
            await remote.RunAsync(TransactionScripts.Commit(plan, transaction, obsolete), token, 1800);
            foreach (var p in plan.Packages)
            {
                var dest = plan.Drive.Mount + "/" + InstallPlanner.Destination(p.Manifest);
                // After commit, each destination is checked for this package's id line in
                // .ab-install-id.
                await remote.RunAsync("grep -qxF " + Q(p.Manifest.Id) + " " + Q(dest + "/.ab-install-id"), token);
            }
            progress.Report(new InstallProgress(UiText.Get("Файлы установлены и проверены"), UiText.Get("Открой браузер External Plugins на MPC для проверки загрузки и звука."), 1));
            return new InstallResult(transaction, work + "/backup",
                plan.Packages.Select(p => p.Manifest.Name).ToArray());
        }
        catch (Exception e)
        {
            // A note for whoever inspects the transaction is written on a best-effort basis; its
            // own failure is ignored so the original error is not lost.
            try { await UploadText(work + "/client-status", UiText.Get("Операция не завершена. Проверь state, журнал и резервную копию.\n")); } catch { }
            throw new InstallPendingException(transaction, e);
        }

        async Task UploadText(string path, string text)
        {
            await using var input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
            await remote.UploadAsync(input, path, token);
        }
    }

    public async Task<IReadOnlyList<SavedInstallation>> FindSavedAsync(DeviceInfo device, DriveInfo drive, CancellationToken token)
    {
        // Unlike InstallAsync, the drive here is matched only by mount, device and volume id.
        var fresh = await remote.ProbeAsync(token);
        PackageVerifier.Require(fresh.Device == device && fresh.Drives.Any(d =>
            d.Mount == drive.Mount && d.Device == drive.Device && d.VolumeId == drive.VolumeId),
            UiText.Get("MPC или накопитель изменились."));
        var directory = drive.Mount + "/.ixvalor/transactions";
        var text = await remote.RunAsync(
            VolumeGuard.Script(drive) + "if [ -d " + Q(directory) + " ]; then find " + Q(directory)
            + " -mindepth 1 -maxdepth 1 -type d | head -n 100; fi", token, 30, 4_194_304);
        var found = new List<SavedInstallation>();
        // At most 100 directories are examined. Names that are not transaction ids, and journals
        // that are missing or fail with InvalidDataException or JsonException, are skipped.
        foreach (var path in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var id = path[(path.LastIndexOf('/') + 1)..];
            // Only names shaped like a transaction id are read, so stray folders never become
            // journal paths.
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-f0-9]{32}$")) continue;
            try
            {
                var original = await ReadJournalAsync(device, drive, id, token);
                var state = (await remote.RunAsync(
                    VolumeGuard.Script(drive) + "if [ -f " + Q(path + "/state") + " ]; then cat " + Q(path + "/state") + "; fi", token, 30, 4_194_304)).Trim();
                // Any other state, including an empty one from a missing state file, leaves the
                // transaction out of the list.
                if (state is "staging" or "applying" or "committed" or "recovery-needed")
                    found.Add(new SavedInstallation(id, state,
                        original.Packages.Select(p => p.Manifest.Name).ToArray()));
            }
            catch (Exception e) when (e is InvalidDataException or JsonException) { }
        }
        return found;
    }

    private async Task<InstallPlan> ReadJournalAsync(
        DeviceInfo device, DriveInfo drive, string transaction, CancellationToken token)
    {
        // The id is checked before it is joined into a path, so it cannot add extra path segments
        // to the remote command.
        PackageVerifier.Require(System.Text.RegularExpressions.Regex.IsMatch(transaction, "^[a-f0-9]{32}$"),
            UiText.Get("Неверная транзакция."));
        var remotePath = drive.Mount + "/.ixvalor/transactions/" + transaction + "/plan.json";
        // dd reads at most 4097 KiB of the journal, and a missing file gives empty text for
        // InstallJournal.Parse to handle.
        var text = await remote.RunAsync(VolumeGuard.Script(drive) + "if [ -f " + Q(remotePath) + " ]; then dd bs=1024 count=4097 if=" + Q(remotePath) + " 2>/dev/null; fi", token, 30, 4_194_304);
        return InstallJournal.Parse(text, transaction, device, drive);
    }

    public async Task RestoreAsync(InstallPlan plan, string transaction, CancellationToken token)
    {
        var probed = await remote.ProbeAsync(token);
        var current = probed.Drives.FirstOrDefault(d => d.Mount == plan.Drive.Mount
            && d.Device == plan.Drive.Device && d.VolumeId == plan.Drive.VolumeId);
        PackageVerifier.Require(probed.Device == plan.Device && current is not null,
            UiText.Get("MPC или накопитель изменились. Восстановление остановлено."));
        // The plan that is restored is the journal read back from the drive, not the plan passed
        // in, which only identifies the device and drive.
        var checkedPlan = await ReadJournalAsync(probed.Device, current!, transaction, token);
        await remote.RunAsync(TransactionScripts.Restore(checkedPlan, transaction), token, 600);
    }

    public async Task RestartAsync(CancellationToken token)
    {
        // The command prints an id only when the service is active; the current InvocationID is
        // what the loop below must see change.
        var before = await remote.RunAsync("systemctl is-active --quiet acvs.service && systemctl show -p InvocationID --value acvs.service", token);
        PackageVerifier.Require(before.Trim().Length == 32, UiText.Get("Не удалось определить текущий процесс MPC."));
        await remote.RunAsync("systemctl --no-block restart acvs.service", token);
        // The loop polls once a second for up to 30 tries and ends as soon as an active service
        // reports a different 32-character InvocationID.
        for (var i = 0; i < 30; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), token);
            try
            {
                var now = await remote.RunAsync("systemctl is-active --quiet acvs.service && systemctl show -p InvocationID --value acvs.service", token);
                if (now.Trim().Length == 32 && now.Trim() != before.Trim()) return;
            }
            catch (IOException) { }
        }
        throw new IOException(UiText.Get("Команда перезапуска отправлена, но готовность приложения MPC ещё не подтверждена."));
    }
    /// <summary>
    /// Every path placed in a shell command in this class goes through this quoting helper.
    /// </summary>
    internal static string Q(string p) => RemoteDevice.Quote(p);
}
