/*
 * Runs the installer end to end against a connected test device and then inspects the drive with
 * shell commands. Each test connects, probes the device and takes the drive mounted at Mount. It
 * builds signed packages with the Packages helpers, plans them with InstallPlanner and runs
 * Installer. The folder .ixvalor/transactions/<id> on the drive is what the tests read back: its
 * state file, plan.json, backup and displaced copies. Each test uses its own product id prefix.
 */
using System.Text.Json;
using IXVALOR.Tests;
using static IXVALOR.Tests.Packages;

namespace IXVALOR.Core.Tests;

/// <summary>Install, update, restore, restart and the catalog on the MPC stand-in, one at a time.</summary>
public class InstallTests
{
    /// <summary>
    /// Connect picks this drive with Single, so probing must report exactly one drive at this mount
    /// or the test throws.
    /// </summary>
    const string Mount = "/media/MPC-SSD";

    /// <summary>
    /// Collects the text of each reported stage. Report takes a lock before adding to Seen, then
    /// calls Then outside the lock, which lets a test react to one stage, for example by
    /// cancelling.
    /// </summary>
    sealed class Stages : IProgress<InstallProgress>
    {
        public readonly List<string> Seen = [];
        public Action<InstallProgress>? Then;
        public void Report(InstallProgress value) { lock (Seen) Seen.Add(value.Stage); Then?.Invoke(value); }
    }

    /// <summary>
    /// Trims the script output so comparisons with values such as "committed" or "" ignore the
    /// trailing newline.
    /// </summary>
    static async Task<string> Shell(RemoteDevice remote, string script) => (await remote.RunAsync(script, default)).Trim();

    /// <summary>
    /// The returned RemoteDevice belongs to the caller, and every test disposes it with a using
    /// declaration.
    /// </summary>
    static async Task<(RemoteDevice, DeviceInfo, DriveInfo)> Connect()
    {
        var remote = await StandIn.ConnectAsync();
        var (device, drives) = await remote.ProbeAsync(default);
        return (remote, device, drives.Single(d => d.Mount == Mount));
    }

    /// <summary>
    /// Library packages hold a.wav "aaaa" and b.wav "bbbb". Tests read a.wav back to prove a later
    /// step left the product untouched.
    /// </summary>
    static VerifiedPackage Library(string id) => Verify(Publish(Manifest(id, "library"), ("a.wav", Text("aaaa")), ("b.wav", Text("bbbb"))));

    /// <summary>
    /// Declares a dependency on library at 1.0.0 only when one is named, sets Preview to
    /// preview.png and ships a 320×180 PNG header plus any extra files. The catalog test compares
    /// PreviewPng with that same header.
    /// </summary>
    static VerifiedPackage Plugin(string id, string version, string? library, params (string, byte[])[] more)
    {
        var manifest = Manifest(id, "plugin", version, library is null ? [] : [new Dependency(library, "1.0.0")]);
        manifest.Preview = "preview.png";
        return Verify(Publish(manifest, Packages.Plugin(manifest, [("preview.png", Png.Header(320, 180)), .. more])));
    }

    [Fact]
    public async Task InstallsALibraryAndItsPluginWithJournalBackupAndMarkers()
    {
        var (remote, device, drive) = await Connect();
        using var _ = remote;
        // The plugin is passed before the library it depends on, yet Products is expected below
        // with the library first.
        var plan = InstallPlanner.Create(device, drive, [Plugin("ab-c3-synth", "1.0.0", "ab-c3-strings"), Library("ab-c3-strings")]);
        var stages = new Stages();
        var result = await new Installer(remote, PublisherKey).InstallAsync(plan, stages, default);

        // Folder names follow the ids in these cases, for example ab-c3-strings installs as
        // C3-STRINGS.
        Assert.Equal(["C3-STRINGS", "C3-SYNTH"], result.Products);
        Assert.Equal($"{Mount}/.ixvalor/transactions/{result.Transaction}/backup", result.RemoteBackup);
        // Seen holds the translated text, so each stage key is passed through UiText.Get before
        // the lookup.
        foreach (var stage in new[] { "Проверка пакета", "Копирование", "Проверка на MPC", "Применение установки", "Файлы установлены и проверены" })
            Assert.Contains(UiText.Get(stage), stages.Seen);
        var work = $"{Mount}/.ixvalor/transactions/{result.Transaction}";
        // A finished install leaves its transaction marked committed, and its plan.json parses
        // back to the same product names.
        Assert.Equal("committed", await Shell(remote, $"cat {work}/state"));
        Assert.Equal(result.Products, InstallJournal.Parse(await Shell(remote, $"cat {work}/plan.json"), result.Transaction, device, drive)
            .Packages.Select(p => p.Manifest.Name));
        // The trailing "|| :" keeps grep's failed match from failing the script. Empty output
        // means install.lock was removed after the install.
        Assert.Equal("", await Shell(remote, $"ls -A {Mount}/.ixvalor | grep install.lock || :"));
        // The product folder carries marker files: install id, transaction, dates, a receipt and
        // its signature. The receipt is checked against PublisherKey before its version is read.
        var synth = $"'{Mount}/VST2 Plugins/C3-SYNTH'";
        Assert.Equal("ab-c3-synth", await Shell(remote, $"cat {synth}/.ab-install-id"));
        Assert.Equal(result.Transaction, await Shell(remote, $"cat {synth}/.ab-install-transaction"));
        Assert.Equal("aaaa", await Shell(remote, $"cat '{Mount}/AB Libraries/C3-STRINGS/a.wav'"));
        // Parse is given the expected id, version and transaction. A non-null FirstInstalledUtc
        // shows that a first install records its date.
        var dates = InstallDates.Parse(await Shell(remote, $"cat {synth}/.ab-install-dates.json"), "ab-c3-synth", "1.0.0", result.Transaction);
        Assert.NotNull(dates?.FirstInstalledUtc);
        Assert.Equal("1.0.0", PackageVerifier.ReadSignedManifest(Text(await Shell(remote, $"cat {synth}/.ab-install-receipt.json")),
            await Shell(remote, $"cat {synth}/.ab-install-manifest.sig"), PublisherKey).Version);
    }

    [Fact]
    public async Task UpdateKeepsTheOldVersionAndRestoreBringsItBack()
    {
        var (remote, device, drive) = await Connect();
        using var _ = remote;
        var installer = new Installer(remote, PublisherKey);
        var first = await installer.InstallAsync(InstallPlanner.Create(device, drive,
            [Library("ab-up-strings"), Plugin("ab-up-synth", "1.0.0", null, ("old.txt", Text("retired")))]), new Stages(), default);
        // The inventory taken after the first install supplies the product, whose Dates are
        // compared with the update's dates below.
        var inventory = await new InstalledInventory(remote, PublisherKey).ReadAsync(device, default);
        var product = inventory.Single(p => p.ProductId == "ab-up-synth");
        // Planned alone, so the update declares no dependency that would have to be selected with it.
        var candidate = Plugin("ab-up-synth", "1.1.0", null);
        // Find must return the candidate instance itself, not an equal copy.
        Assert.Same(candidate, InstalledUpdates.Find(product, [candidate]));
        var update = await installer.InstallAsync(InstalledUpdates.Plan(device, product, candidate, [drive]), new Stages(), default);

        var synth = $"'{Mount}/VST2 Plugins/UP-SYNTH'";
        // The update's backup keeps the old version under the product id: a 1.0.0 receipt and
        // old.txt. Because 1.1.0 lacks old.txt, that file is gone from the live folder.
        var backup = $"{Mount}/.ixvalor/transactions/{update.Transaction}/backup/ab-up-synth";
        Assert.Contains("\"version\": \"1.0.0\"", await Shell(remote, $"cat {backup}/.ab-install-receipt.json"));
        Assert.Equal("retired", await Shell(remote, $"cat {backup}/old.txt"));
        // The test prints "gone" only when old.txt does not exist.
        Assert.Equal("gone", await Shell(remote, $"[ -e {synth}/old.txt ] || echo gone"));
        var dates = InstallDates.Parse(await Shell(remote, $"cat {synth}/.ab-install-dates.json"), "ab-up-synth", "1.1.0", update.Transaction)!;
        // An update keeps FirstInstalledUtc and moves UpdatedUtc forward.
        Assert.Equal(product.Dates!.FirstInstalledUtc, dates.FirstInstalledUtc);
        Assert.True(dates.UpdatedUtc > product.Dates.UpdatedUtc);

        // Both transactions are listed as committed. SavedComparer compares Products element by
        // element.
        var saved = await installer.FindSavedAsync(device, drive, default);
        Assert.Contains(new SavedInstallation(first.Transaction, "committed", ["UP-STRINGS", "UP-SYNTH"]), saved, new SavedComparer());
        Assert.Contains(new SavedInstallation(update.Transaction, "committed", ["UP-SYNTH"]), saved, new SavedComparer());
        // A plan with no packages is enough to restore. Restoring the update brings back 1.0.0 and
        // old.txt and marks the transaction restored. The replaced 1.1.0 copy moves under
        // displaced/<subfolder>/ab-up-synth, which the * glob matches.
        await installer.RestoreAsync(new InstallPlan(device, drive, [], 0), update.Transaction, default);
        Assert.Contains("\"version\": \"1.0.0\"", await Shell(remote, $"cat {synth}/.ab-install-receipt.json"));
        Assert.Equal("retired", await Shell(remote, $"cat {synth}/old.txt"));
        Assert.Equal("restored", await Shell(remote, $"cat {Mount}/.ixvalor/transactions/{update.Transaction}/state"));
        Assert.Contains("\"version\": \"1.1.0\"", await Shell(remote, $"cat {Mount}/.ixvalor/transactions/{update.Transaction}/displaced/*/ab-up-synth/.ab-install-receipt.json"));
    }

    /// <summary>
    /// Equals treats both arguments as non-null. Hashing only Transaction is consistent with
    /// Equals, because equal values share a transaction.
    /// </summary>
    sealed class SavedComparer : IEqualityComparer<SavedInstallation>
    {
        public bool Equals(SavedInstallation? a, SavedInstallation? b) =>
            a!.Transaction == b!.Transaction && a.State == b.State && a.Products.SequenceEqual(b.Products);
        public int GetHashCode(SavedInstallation value) => value.Transaction.GetHashCode();
    }

    [Fact]
    public async Task InterruptedTransferIsDiscardedWithoutTouchingProducts()
    {
        var (remote, device, drive) = await Connect();
        using var _ = remote;
        var installer = new Installer(remote, PublisherKey);
        // Installs version 1 of the library first, so the cancelled 2.0.0 install has an existing
        // product it must leave alone.
        await installer.InstallAsync(InstallPlanner.Create(device, drive, [Library("ab-cut-strings")]), new Stages(), default);
        using var cancel = new CancellationTokenSource();
        // Cancels the token when the on-device check stage is reported, so the install stops after
        // copying has begun. The thrown InstallPendingException carries the transaction id.
        var stages = new Stages { Then = p => { if (p.Stage == UiText.Get("Проверка на MPC")) cancel.Cancel(); } };
        var pending = await Assert.ThrowsAsync<InstallPendingException>(() =>
            installer.InstallAsync(InstallPlanner.Create(device, drive, [Verify(Publish(Manifest("ab-cut-strings", "library", "2.0.0"), ("a.wav", Text("new"))))]), stages, cancel.Token));

        // A transaction cut off before its journal was written is passed over, not fatal to the list.
        await Shell(remote, $"mkdir -p {Mount}/.ixvalor/transactions/{Guid.NewGuid():N}");
        // The empty transaction folder created above has no journal. Listing still succeeds, and
        // exactly one entry matches the interrupted transaction.
        var saved = Assert.Single(await installer.FindSavedAsync(device, drive, default), s => s.Transaction == pending.Transaction);
        // An interrupted install is listed in the staging state with the one product it was
        // writing.
        Assert.Equal(("staging", "CUT-STRINGS"), (saved.State, Assert.Single(saved.Products)));
        // Restoring a staged transaction marks it discarded, and the original a.wav still reads
        // "aaaa".
        await installer.RestoreAsync(new InstallPlan(device, drive, [], 0), pending.Transaction, default);
        Assert.Equal("discarded", await Shell(remote, $"cat {Mount}/.ixvalor/transactions/{pending.Transaction}/state"));
        Assert.Equal("aaaa", await Shell(remote, $"cat '{Mount}/AB Libraries/CUT-STRINGS/a.wav'"));
    }

    [Fact]
    public async Task RestartSeesANewApplicationProcess()
    {
        var (remote, _, _) = await Connect();
        using var __ = remote;
        // systemd gives each start of a unit a new InvocationID, so a changed value after
        // RestartAsync shows the service was started again.
        var before = await Shell(remote, "systemctl show -p InvocationID --value acvs.service");
        await new Installer(remote, PublisherKey).RestartAsync(default);
        Assert.NotEqual(before, await Shell(remote, "systemctl show -p InvocationID --value acvs.service"));
    }

    [Fact]
    public async Task CatalogListsManagedProductsWithPreviewAndHandPlacedFolders()
    {
        var (remote, device, drive) = await Connect();
        using var _ = remote;
        await new Installer(remote, PublisherKey).InstallAsync(InstallPlanner.Create(device, drive,
            [Library("ab-cat-strings"), Plugin("ab-cat-synth", "1.0.0", "ab-cat-strings")]), new Stages(), default);
        // The doubled braces in the interpolated string produce literal JSON braces for printf.
        await Shell(remote, $"mkdir -p '{Mount}/Expansions/Hand Made' && printf '{{\"name\":\"Hand Kit\",\"version\":\"2.1\"}}' > '{Mount}/Expansions/Hand Made/plugin.json'");
        // This plugin.json holds an array instead of an object, so it has no name field to read.
        await Shell(remote, $"mkdir -p '{Mount}/Expansions/Listed Kit' && printf '[1]' > '{Mount}/Expansions/Listed Kit/plugin.json'");

        var products = await new InstalledInventory(remote, PublisherKey).ReadAsync(device, default);
        var synth = products.Single(p => p.ProductId == "ab-cat-synth");
        // Products installed by the installer are managed, have a signed receipt, report a size
        // above zero and keep their first-install date.
        Assert.True(synth.Managed && synth.SignedReceipt);
        Assert.Equal(("CAT-SYNTH", "1.0.0", "plugin", $"{Mount}/VST2 Plugins/CAT-SYNTH"), (synth.Name, synth.Version, synth.Kind, synth.Path));
        Assert.True(synth.OccupiedBytes > 0);
        Assert.NotNull(synth.Dates?.FirstInstalledUtc);
        Assert.Equal(Png.Header(320, 180), synth.PreviewPng);
        // The preview comes from the signed package, and the dependency is read from the stored
        // manifest.
        Assert.Equal("signed-package", synth.PreviewKind);
        Assert.Equal("ab-cat-strings", Assert.Single(synth.Manifest!.Dependencies).Id);
        var hand = products.Single(p => p.Path == $"{Mount}/Expansions/Hand Made");
        // A hand-placed folder under Expansions is listed as an unmanaged expansion. It takes its
        // name and version from plugin.json and has no product id or dates.
        Assert.Equal((false, "Hand Kit", "2.1", "expansion", (string?)null), (hand.Managed, hand.Name, hand.Version, hand.Kind, hand.ProductId));
        Assert.Null(hand.Dates);
        // When plugin.json is not an object, the folder name is used as the product name.
        Assert.Equal("Listed Kit", products.Single(p => p.Path == $"{Mount}/Expansions/Listed Kit").Name);
    }

    [Fact]
    public async Task InstallIsRefusedOnAnotherDriveAForeignFolderOrAHeldLock()
    {
        // Checks three refusals in turn: a plan for a drive whose VolumeId no longer matches, an
        // existing folder without installer markers, and a held install lock. Each refusal throws
        // a different exception type.
        var (remote, device, drive) = await Connect();
        using var _ = remote;
        var installer = new Installer(remote, PublisherKey);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(
            InstallPlanner.Create(device, drive with { VolumeId = "another-disk" }, [Library("ab-no-strings")]), new Stages(), default));
        Assert.Equal(UiText.Get("Выбранный накопитель отключён или заменён."), error.Message);

        // Creates NO-STRINGS by hand with no marker files, so the installer does not recognise it
        // as one of its own.
        await Shell(remote, $"mkdir -p '{Mount}/AB Libraries/NO-STRINGS'");
        var pending = await Assert.ThrowsAsync<InstallPendingException>(() => installer.InstallAsync(
            InstallPlanner.Create(device, drive, [Library("ab-no-strings")]), new Stages(), default));
        Assert.Contains("Existing product is not managed by this installer", pending.Message);

        // The lock is created here as a directory. The finally block removes it so later installs
        // on this drive are not refused.
        await Shell(remote, $"mkdir {Mount}/.ixvalor/install.lock");
        try
        {
            var locked = await Assert.ThrowsAsync<IOException>(() => installer.InstallAsync(
                InstallPlanner.Create(device, drive, [Library("ab-lock-strings")]), new Stages(), default));
            Assert.Contains("Previous installation needs recovery", locked.Message);
        }
        finally { await Shell(remote, $"rmdir {Mount}/.ixvalor/install.lock"); }
    }
}
