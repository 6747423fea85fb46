using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using IXVALOR.Tests;
using static IXVALOR.Tests.Packages;

namespace IXVALOR.InstallManager.Tests;

/// <summary>The Install Manager's jobs on the MPC stand-in, pressed through the window.</summary>
public class DeviceJobsTests
{
    /// <summary>A window connected to the stand-in through its saved, trusted profile: page 1.</summary>
    public static async Task<MainWindow> Connected()
    {
        // A fresh XDG_DATA_HOME must be set before the devices.json path below is built from it,
        // so each caller gets a devices.json of its own.
        Ui.IsolateData();
        // This connection is only needed to learn the profile with the fingerprint it trusted; it
        // is disposed as soon as that profile is saved.
        using (var remote = await StandIn.ConnectAsync())
            new ProfileStore(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "AB Visual Studio/MPC Install Manager/devices.json"))
                .Save([remote.Profile]);
        // The window is created after the save, so the saved profile is already on disk when it
        // starts.
        var window = new MainWindow();
        window.Show();
        Ui.Click(Ui.Button(window, UiText.Get("Подключить MPC →")));
        // Returns only once the next page's heading shows, meaning the connect button's work
        // succeeded.
        await Ui.Until(() => Ui.Shows(window, UiText.Get("Подготовьте MPC")));
        return window;
    }

    /// <summary>Installs a package on the stand-in through the Core, as an earlier session would have.</summary>
    static async Task Install(PackageManifest manifest, params (string, byte[])[] files)
    {
        using var remote = await StandIn.ConnectAsync();
        // The package goes to the first drive the probe reports, which is the drive the drives
        // page is later expected to preselect.
        var (device, drives) = await remote.ProbeAsync(default);
        // Publishes, verifies with the publisher key and installs in one chain; progress reports
        // are discarded and the default token never cancels.
        await new Installer(remote, PublisherKey).InstallAsync(InstallPlanner.Create(device, drives[0],
            [Verify(Publish(manifest, files))]), new Progress<InstallProgress>(), default);
    }

    static bool Status(MainWindow window, string text) => Ui.Shows(window, text);

    [AvaloniaFact]
    public async Task FindsTheAdvertisedMpc()
    {
        Ui.IsolateData();
        var window = new MainWindow();
        window.Show();
        Ui.Click(Ui.Button(window, UiText.Get("Найти MPC в сети")));
        // Discovery must report exactly one device, and the first combo box must list it by model
        // name and loopback address.
        await Ui.Until(() => Status(window, UiText.Format("Найдено MPC: {0}", 1)));
        Assert.Contains("MPC Key 61 · 127.0.0.1", Ui.All<ComboBox>(window).First().Items.Select(i => i!.ToString()));
    }

    [AvaloniaFact]
    public async Task ScreenSetupEndsInTheFirmwareRefusal()
    {
        var window = await Connected();
        // This page shows a single visible check box, which is ticked before install is pressed.
        Ui.All<CheckBox>(window).Single().IsChecked = true;
        Ui.Click(Ui.Button(window, UiText.Get("Установить и включить экран →")));
        // The flow must end in the firmware refusal message and still leave the preparation page
        // showing, as checked next.
        await Ui.Until(() => Status(window, "This MPC firmware has not been verified for Screen controls."));
        Assert.True(Ui.Shows(window, UiText.Get("Подготовьте MPC")));
    }

    [AvaloniaFact]
    public async Task DrivesPageFindsASavedInstallAndRestoresIt()
    {
        var window = await Connected();
        // Installed after the window connected and through another connection, so the drives page
        // can only learn of it by scanning the disk.
        await Install(Manifest("ab-m8-kit", "expansion"), ("Kit.xpm", Text("kit")));
        Ui.Click(Ui.Button(window, UiText.Get("Накопители и восстановление прежних установок")));
        Assert.True(Ui.Shows(window, UiText.Get("Куда установить продукты?")));
        Assert.StartsWith("MPC-SSD · ", Ui.All<ComboBox>(window).Single().SelectedItem!.ToString());
        Ui.Click(Ui.Button(window, UiText.Get("Найти прежние / прерванные установки на этом диске")));
        // The restore button's caption is the localized prefix followed by the product folder and
        // its state.
        var restore = UiText.Get("Восстановить: ") + "M8-KIT · committed";
        await Ui.Until(() => Ui.All<Button>(window).Any(b => b.Content as string == restore));
        Ui.Click(Ui.Button(window, restore));
        // Restoring opens an owned confirmation dialog, answered with the saved-project choice.
        await Ui.Until(() => window.OwnedWindows.Count > 0);
        Ui.Click(Ui.Button(window.OwnedWindows[0], UiText.Get("Проект сохранён · восстановить")));
        await Ui.Until(() => Status(window, UiText.Get("Восстановление завершено. Файлы текущей версии сохранены в архиве транзакции.")));
        // Refreshing the drive list after a restore must still complete with its status line.
        Ui.Click(Ui.Button(window, UiText.Get("Обновить список дисков")));
        await Ui.Until(() => Status(window, UiText.Get("Накопители проверены.")));
    }

    [AvaloniaFact]
    public async Task InstalledPageListsAndFiltersProducts()
    {
        var window = await Connected();
        await Install(Manifest("ab-m10-strings", "library"), ("a.wav", Text("a")));
        Ui.Click(Ui.Button(window, UiText.Get("Установленные продукты")));
        await Ui.Until(() => Ui.All<TextBlock>(window).Any(t => t.Name == "InstalledResultCount"));
        var kinds = Ui.All<ComboBox>(window).Single(c => c.Name == "InstalledKindFilter");
        // Matches the library kind of the product installed above.
        kinds.SelectedIndex = 2; // libraries
        // Partial lower-case text must be enough for the name search to find M10-STRINGS.
        Ui.All<TextBox>(window).Single(t => t.Name == "InstalledNameSearch").Text = "m10-str";
        await Ui.Until(() => Ui.Shows(window, "M10-STRINGS"));
        // The total depends on whatever else is on the device, so 99 is formatted in and then
        // replaced with a digits pattern; only the shown count of 1 is fixed.
        Assert.Matches(UiText.Format("Показано: {0} из {1} продуктов.", 1, 99).Replace("99", @"\d+"),
            Ui.All<TextBlock>(window).Single(t => t.Name == "InstalledResultCount").Text!);
        Assert.True(Ui.Shows(window, UiText.Get("Версия: ") + "1.0.0 · " + UiText.Get("Под управлением AB Install Manager")));
        Assert.True(Ui.Shows(window, UiText.Get("Более новый проверенный локальный пакет не выбран.")));
    }

    [AvaloniaFact]
    public void LinkThatCannotOpenShowsItsFailure()
    {
        Ui.IsolateData();
        var window = new MainWindow();
        window.Show();
        // While PATH points nowhere the link cannot launch an external opener; the finally block
        // restores PATH even if Click throws.
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try { Ui.Click(Ui.Button(window, "prinovia.com ↗")); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // After the failed open, the ready status line is no longer shown.
        Assert.False(Ui.Shows(window, UiText.Get("Готов к подключению")));
    }
}
