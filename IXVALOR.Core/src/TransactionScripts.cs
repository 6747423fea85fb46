/*
 * Builds POSIX shell scripts, as strings, that install or undo an install plan's packages on a
 * mounted drive through a per-transaction work directory under .ixvalor/transactions. Both
 * builders first validate the transaction id, the mount and each package id and folder, then emit
 * the VolumeGuard prologue, a symlink check for paths, and a lock directory holding the
 * transaction id and the shell PID. Commit merges each existing folder with its staged payload,
 * moves the old folder to backup and the merged one into place, and rolls back from backup in its
 * EXIT trap unless it reached the end. Restore later swaps backups back and moves current folders
 * aside into displaced. Both stop acvs.service while swapping and start it again on exit, and the
 * state file tells Restore what is left to do.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace IXVALOR.Core;

public static class TransactionScripts
{
    public static string Restore(InstallPlan plan, string transaction)
    {
        string Q(string l) => RemoteDevice.Quote(l);
        // The transaction must be 32 lowercase hex characters and the mount an absolute path
        // without control characters, because both are spliced into script paths; Q quotes every
        // spliced value for the shell.
        PackageVerifier.Require(Regex.IsMatch(transaction, "^[a-f0-9]{32}$") &&
            plan.Drive.Mount.StartsWith('/') && !plan.Drive.Mount.Any(char.IsControl),
            UiText.Get("Неверная транзакция восстановления."));
        // Package ids must be ab- followed by lowercase letters, digits and hyphens, and folders a
        // single safe segment without a slash.
        foreach (var package in plan.Packages)
            PackageVerifier.Require(Regex.IsMatch(package.Manifest.Id, "^ab-[a-z0-9][a-z0-9-]{0,70}$") &&
                PackageVerifier.SafePath(package.Manifest.Folder) && !package.Manifest.Folder.Contains('/'),
                UiText.Get("Неверный продукт восстановления."));
        var mount = plan.Drive.Mount;
        var work = mount + "/.ixvalor/transactions/" + transaction;
        var lockPath = mount + "/.ixvalor/install.lock";
        // A fresh random name per run keeps folders displaced by this recovery apart from those of
        // an earlier attempt.
        var displaced = Guid.NewGuid().ToString("N");
        // check_path walks up to / and refuses any component that is a symbolic link; for /mnt/a/b
        // it tests /mnt/a/b, /mnt/a and /mnt. An already restored, rolled-back or discarded
        // transaction exits 0. A lock is removed only if it names this transaction and its PID is
        // no longer alive. A transaction still in staging just drops its payload, and finish later
        // restarts the service if stopped and removes the lock only while it names this
        // transaction.
        var sb = new StringBuilder(VolumeGuard.Script(plan.Drive) + $@"set -eu
umask 077
WORK={Q(work)}
LOCK={Q(lockPath)}
check_path() {{
 p=$1
 while [ ""$p"" != / ] && [ -n ""$p"" ]; do
  [ ! -L ""$p"" ] || {{ echo 'Symbolic path refused' >&2; exit 1; }}
  p=${{p%/*}}; [ -n ""$p"" ] || p=/
 done
}}
check_path ""$WORK""
check_path ""$LOCK""
grep -qxF {Q(transaction)} ""$WORK/owner"" || {{ echo 'Transaction ownership missing' >&2; exit 1; }}
state=$(cat ""$WORK/state"")
case ""$state"" in restored|rolled-back|discarded) echo 'Already recovered'; exit 0;; esac
if [ -d ""$LOCK"" ]; then
 grep -qxF {Q(transaction)} ""$LOCK/owner"" || {{ echo 'Another installation owns the lock' >&2; exit 1; }}
 pid=$(cat ""$LOCK/pid"")
 case ""$pid"" in ''|*[!0-9]*) echo 'Unknown lock owner; manual diagnosis needed' >&2; exit 1;; esac
 if kill -0 ""$pid"" 2>/dev/null; then echo 'Previous installation still running' >&2; exit 1; fi
 rm -f ""$LOCK/owner"" ""$LOCK/pid""
 rmdir ""$LOCK""
fi
if [ ""$state"" = staging ]; then
 rm -rf ""$WORK/payload""
 printf 'discarded\n' > ""$WORK/state""
 echo 'Staged transfer discarded; existing products unchanged'
 exit 0
fi
mkdir ""$LOCK""
printf '%s\n' {Q(transaction)} > ""$LOCK/owner""
printf '%s\n' ""$$"" > ""$LOCK/pid""
stopped=0
finish() {{
 rc=$?
 trap - EXIT HUP INT TERM
 set +e
 if [ ""$stopped"" = 1 ]; then systemctl start acvs.service || rc=1; fi
 if grep -qxF {Q(transaction)} ""$LOCK/owner""; then rm -f ""$LOCK/owner"" ""$LOCK/pid""; rmdir ""$LOCK""; fi
 exit ""$rc""
}}
trap finish EXIT
trap 'exit 130' HUP INT TERM
");
        // Before anything is stopped, each destination that has a backup must carry this
        // transaction's marker, otherwise a later install has replaced it and recovery is refused.
        foreach (var package in plan.Packages)
        {
            var destination = mount + "/" + InstallPlanner.Destination(package.Manifest);
            var saved = work + "/backup/" + package.Manifest.Id;
            sb.AppendLine($@"check_path {Q(destination)}
check_path {Q(saved)}");
            sb.AppendLine($@"if [ -e {Q(destination)} ] && [ -d {Q(saved)} ]; then grep -qxF {Q(transaction)} {Q(destination + "/.ab-install-transaction")} || {{ echo 'A newer product is installed; recovery refused' >&2; exit 1; }}; fi");
        }
        // The state is set to recovery-needed before the service stops, so a failure from here on
        // leaves a transaction that a later Restore run will attempt again.
        sb.AppendLine("printf 'recovery-needed\\n' > \"$WORK/state\"\nstopped=1\nsystemctl stop acvs.service");
        var outside = work + "/displaced/" + displaced;
        sb.AppendLine("mkdir -p " + Q(outside));
        // Packages are undone in reverse order. With a backup, whatever sits at the destination is
        // moved into displaced and the backup moved back; without one, a folder marked by this
        // transaction was newly created and is only moved aside. Nothing is deleted here.
        foreach (var package in plan.Packages.Reverse())
        {
            var deviceDestination = mount + "/" + InstallPlanner.Destination(package.Manifest);
            var saved = work + "/backup/" + package.Manifest.Id;
            sb.AppendLine($"if [ -d {Q(saved)} ]; then");
            sb.AppendLine($" if [ -e {Q(deviceDestination)} ]; then mv {Q(deviceDestination)} {Q(outside + "/" + package.Manifest.Id)}; fi");
            sb.AppendLine($" mv {Q(saved)} {Q(deviceDestination)}");
            sb.AppendLine($"elif [ -d {Q(deviceDestination)} ] && grep -qxF {Q(transaction)} {Q(deviceDestination + "/.ab-install-transaction")}; then mv {Q(deviceDestination)} {Q(outside + "/" + package.Manifest.Id)}; fi");
        }
        // sync runs before the final state is written so the moves reach the disk before the
        // transaction is recorded as restored.
        sb.AppendLine("sync\nprintf 'restored\\n' > \"$WORK/state\"\necho 'Previous files restored; displaced files retained'");
        return sb.ToString();
    }

    /// <summary>
    /// obsolete maps a package id to relative file paths and their expected SHA-256 hashes; a
    /// listed file is removed from the merged copy only when its current hash matches.
    /// </summary>
    public static string Commit(InstallPlan plan, string transaction,
        IReadOnlyDictionary<string, Dictionary<string, string>>? obsolete = null)
    {
        string Q(string s) => RemoteDevice.Quote(s);
        PackageVerifier.Require(Regex.IsMatch(transaction, "^[a-f0-9]{32}$") &&
            plan.Drive.Mount.StartsWith('/') && !plan.Drive.Mount.Any(char.IsControl), UiText.Get("Неверная транзакция."));
        foreach (var p in plan.Packages) PackageVerifier.Require(Regex.IsMatch(p.Manifest.Id, "^ab-[a-z0-9][a-z0-9-]{0,70}$") && PackageVerifier.SafePath(p.Manifest.Folder) && !p.Manifest.Folder.Contains('/'), UiText.Get("Неверная папка установки."));
        var mount = plan.Drive.Mount;
        var work = mount + "/.ixvalor/transactions/" + transaction;
        var lockPath = mount + "/.ixvalor/install.lock";
        // mkdir on the lock directory fails if it already exists, so a second commit or a pending
        // recovery stops here. done stays 0 until the last step, and finish rolls back on any exit
        // before that; signals become exit 130 so the EXIT trap still runs.
        var sb = new StringBuilder(VolumeGuard.Script(plan.Drive) + $@"set -eu
umask 077
WORK={Q(work)}
LOCK={Q(lockPath)}
check_path() {{
 p=$1
 while [ ""$p"" != / ] && [ -n ""$p"" ]; do
   [ ! -L ""$p"" ] || {{ echo 'Symbolic path refused' >&2; exit 1; }}
   p=${{p%/*}}; [ -n ""$p"" ] || p=/
 done
}}
check_path ""$WORK""
[ -d ""$WORK/payload"" ] || {{ echo 'Staged payload missing' >&2; exit 1; }}
grep -qxF {Q(transaction)} ""$WORK/owner"" || {{ echo 'Transaction ownership missing' >&2; exit 1; }}
mkdir ""$LOCK"" || {{ echo 'Another installation or recovery is pending' >&2; exit 1; }}
printf '%s\n' {Q(transaction)} > ""$LOCK/owner""
printf '%s\n' ""$$"" > ""$LOCK/pid""
done=0
stopped=0
finish() {{
 rc=$?
 trap - EXIT HUP INT TERM
 set +e
 if [ ""$done"" != 1 ]; then
");
        // Any failed move sets rollback_failed, which records recovery-needed and keeps the lock
        // so a later Restore must handle the transaction.
        sb.AppendLine("  rollback_failed=0");
        // Rollback runs in reverse package order. A package with a backup has its current folder
        // moved into failed and the backup moved back. A package with an intent file but no merged
        // folder was moved into place with no earlier folder, so a destination tagged with its id
        // is moved into failed.
        foreach (var p in plan.Packages.Reverse())
        {
            var id = p.Manifest.Id; var dest = mount + "/" + InstallPlanner.Destination(p.Manifest);
            var bak = work + "/backup/" + id; var merged = work + "/merged/" + id; var failed = work + "/failed/" + id;
            sb.AppendLine($"  if [ -d {Q(bak)} ]; then");
            sb.AppendLine($@"   if [ -e {Q(dest)} ]; then mkdir -p ""$WORK/failed""; mv {Q(dest)} {Q(failed)} || rollback_failed=1; fi");
            sb.AppendLine($"   if [ ! -e {Q(dest)} ]; then mv {Q(bak)} {Q(dest)} || rollback_failed=1; else rollback_failed=1; fi");
            sb.AppendLine($"  elif [ -f {Q(work + "/intent-" + id)} ] && [ ! -e {Q(merged)} ] && [ -d {Q(dest)} ]; then");
            sb.AppendLine($@"   if grep -qxF {Q(id)} {Q(dest + "/.ab-install-id")}; then mkdir -p ""$WORK/failed""; mv {Q(dest)} {Q(failed)} || rollback_failed=1; fi");
            sb.AppendLine("  fi");
        }
        sb.AppendLine("  if [ \"$rollback_failed\" = 0 ]; then printf 'rolled-back\\n' > \"$WORK/state\"; else printf 'recovery-needed\\n' > \"$WORK/state\"; rc=1; fi");
        sb.AppendLine(" fi");
        sb.AppendLine(@" if [ ""$stopped"" = 1 ]; then systemctl start acvs.service || { echo 'Files retained; MPC start failed' >&2; rc=1; }; fi");
        // The lock is released only when no rollback move failed; after a successful commit
        // rollback_failed is unset and the default of 0 applies.
        sb.AppendLine(@" if [ ""${rollback_failed:-0}"" = 0 ] && [ -f ""$LOCK/owner"" ] && grep -qxF " + Q(transaction) + @" ""$LOCK/owner""; then rm -f ""$LOCK/owner"" ""$LOCK/pid""; rmdir ""$LOCK""; fi");
        sb.AppendLine(" exit \"$rc\"\n}\ntrap finish EXIT\ntrap 'exit 130' HUP INT TERM");
        // Each staged payload is checked against the manifest hashes before the service is
        // stopped, and a mismatch ends the script through set -e before any folder is moved.
        foreach (var package in plan.Packages)
        {
            var payload = work + "/payload/" + package.Manifest.Id;
            // For a file app/run with hash h the line is "h  app/run", matching the two-space
            // format sha256sum -c reads, and the list ends with a newline.
            var hashList = string.Join("\n", package.Manifest.Files.Select(f => f.Value.Sha256 + "  " + f.Key)) + "\n";
            sb.AppendLine($"(cd {Q(payload)} && printf '%s' {Q(hashList)} | sha256sum -c - >/dev/null)");
        }
        sb.AppendLine($@"mkdir -p ""$WORK/backup"" ""$WORK/merged""
printf 'applying\n' > ""$WORK/state""");
        // The service must already be running; stopped=1 is set before stopping so finish starts
        // it again on any later exit.
        sb.AppendLine(@"systemctl is-active --quiet acvs.service || { echo 'MPC app is not running' >&2; exit 1; }");
        sb.AppendLine("stopped=1\nsystemctl stop acvs.service");
        foreach (var package in plan.Packages)
        {
            var id = package.Manifest.Id;
            var dest = mount + "/" + InstallPlanner.Destination(package.Manifest);
            var payload = work + "/payload/" + id;
            var merged = work + "/merged/" + id;
            // The payload must exist and contain no symlinks, and an existing destination must be
            // a directory tagged with this product id and free of symlinks, before it is copied
            // into merged with cp -a.
            sb.AppendLine($@"check_path {Q(dest)}
check_path {Q(payload)}
[ -d {Q(payload)} ]");
            sb.AppendLine($@"if [ -n ""$(find {Q(payload)} -type l -print | head -n 1)"" ]; then echo 'Payload symlink refused' >&2; exit 1; fi");
            sb.AppendLine($"mkdir -p {Q(merged)}");
            sb.AppendLine($"if [ -e {Q(dest)} ]; then");
            sb.AppendLine($@" [ -d {Q(dest)} ] && grep -qxF {Q(id)} {Q(dest + "/.ab-install-id")} || {{ echo 'Existing folder is not owned by this product' >&2; exit 1; }}");
            sb.AppendLine($@" [ -z ""$(find {Q(dest)} -type l -print | head -n 1)"" ] || {{ echo 'Existing folder contains symlinks' >&2; exit 1; }}");
            sb.AppendLine($@" cp -a {Q(dest + "/.")} {Q(merged + "/")}
fi");
            // Obsolete entries are validated in C# and removed only from the merged copy, so the
            // live folder is unchanged until the final move.
            if (obsolete != null && obsolete.TryGetValue(id, out var remove))
                foreach (var (relative, hash) in remove)
                {
                    PackageVerifier.Require(PackageVerifier.SafePath(relative) &&
                        System.Text.RegularExpressions.Regex.IsMatch(hash, "^[0-9a-f]{64}$"),
                        UiText.Get("Неверный список устаревших файлов."));
                    var retired = merged + "/" + relative;
                    sb.AppendLine($@"if [ -f {Q(retired)} ] && [ ""$(sha256sum {Q(retired)} | cut -d ' ' -f 1)"" = {Q(hash)} ]; then rm {Q(retired)}; fi");
                }
            // The payload is copied over the merged tree, so files with the same path are
            // overwritten and other old files remain.
            sb.AppendLine($"cp -a {Q(payload + "/.")} {Q(merged + "/")}");
            // Restore later checks this marker before replacing or moving aside a destination.
            sb.AppendLine($@"printf '%s\n' {Q(transaction)} > {Q(merged + "/.ab-install-transaction")}");
            // The intent file is created before any move, letting rollback tell a package that has
            // reached the move step from one that has not.
            sb.AppendLine($@"mkdir -p {Q(dest.Substring(0, dest.LastIndexOf('/')))}
touch {Q(work + "/intent-" + id)}");
            // Between these two moves the destination is briefly absent; rollback checks the
            // backup first, so it restores the old folder in that gap.
            sb.AppendLine($"if [ -d {Q(dest)} ]; then mv {Q(dest)} {Q(work + "/backup/" + id)}; fi");
            sb.AppendLine($"mv {Q(merged)} {Q(dest)}");
        }
        // done=1 is set after sync and the committed state, so finish no longer rolls back, and
        // only then is the staged payload deleted.
        sb.AppendLine("sync\nprintf 'committed\\n' > \"$WORK/state\"\ndone=1\nrm -rf \"$WORK/payload\"");
        return sb.ToString();
    }
}
