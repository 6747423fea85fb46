/*
 * Headless Avalonia tests that drive MainWindow through the Ui helpers and connect to the test
 * device at 127.0.0.1. Each test starts with Ui.IsolateData. They check what the window shows and
 * what lands in devices.json and language.txt under XDG_DATA_HOME.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using IXVALOR.Tests;

namespace IXVALOR.InstallManager.Tests;

public class ConnectionTests
{
    /// <summary>
    /// Devices reads XDG_DATA_HOME each time it is used.
    /// </summary>
    static string Devices => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "AB Visual Studio/MPC Install Manager/devices.json");

    /// <summary>
    /// A missing file reads as no profiles. The file is parsed with the PackageVerifier.Json
    /// options.
    /// </summary>
    static DeviceProfile[] Saved() => File.Exists(Devices)
        ? JsonSerializer.Deserialize<DeviceProfile[]>(File.ReadAllText(Devices), PackageVerifier.Json)! : [];

    static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    static void Connect(MainWindow window, string host)
    {
        // The host box is found by its watermark text. RunJobs processes pending dispatcher work
        // after setting the text and before the click.
        Ui.All<TextBox>(window).First(t => t.Watermark == UiText.Get("MPC в той же Wi-Fi / Ethernet сети")).Text = host;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Ui.Click(Ui.Button(window, UiText.Get("Подключить MPC →")));
    }

    [AvaloniaFact]
    public void StartsOnTheConnectionPage()
    {
        Ui.IsolateData();
        var window = Open();
        Assert.True(Ui.Shows(window, "IXVALOR Install Manager"));
        Assert.True(Ui.Shows(window, UiText.Get("Найдём ваш MPC")));
        Assert.True(Ui.Shows(window, UiText.Get("Готов к подключению")));
        // The current navigation button carries the "current" class, and its content is "01   "
        // followed by the translated label.
        Assert.Contains(Ui.All<Button>(window), b => b.Classes.Contains("current") && b.Content as string == "01   " + UiText.Get("Подключение"));
    }

    [AvaloniaFact]
    public async Task ConnectTrustsTheKeyOnceSavesTheProfileAndForgets()
    {
        Ui.IsolateData();
        var window = Open();
        Connect(window, "127.0.0.1");
        // The first connection opens a trust dialog. Accepting it leads to the preparation page
        // and saves one profile: port 22, root, password not remembered, and a SHA256 fingerprint.
        await Ui.Until(() => window.OwnedWindows.Count > 0);
        var dialog = window.OwnedWindows[0];
        Assert.Equal(UiText.Get("Первое подключение"), dialog.Title);
        Ui.Click(Ui.Button(dialog, UiText.Get("Подключиться")));
        await Ui.Until(() => Ui.Shows(window, UiText.Get("Подготовьте MPC")));
        Assert.True(Ui.Shows(window, "Akai Professional MPC Key 61  ·  MPC OS 3.10.1.45"));
        var profile = Assert.Single(Saved());
        Assert.Equal(("127.0.0.1", 22, "root", false), (profile.Host, profile.Port, profile.Username, profile.RememberPassword));
        Assert.StartsWith("SHA256:", profile.HostFingerprint);
        window.Close();

        // A restart selects the saved MPC and connects with its key without asking.
        window = Open();
        Ui.Click(Ui.Button(window, UiText.Get("Подключить MPC →")));
        await Ui.Until(() => Ui.Shows(window, UiText.Get("Подготовьте MPC")));
        Assert.Empty(window.OwnedWindows);
        Assert.Equal(profile, Assert.Single(Saved()));
        window.Close();

        window = Open();
        Ui.Click(Ui.Button(window, UiText.Get("Забыть выбранный MPC")));
        await Ui.Until(() => window.OwnedWindows.Count > 0);
        Ui.Click(Ui.Button(window.OwnedWindows[0], UiText.Get("Забыть")));
        await Ui.Until(() => Saved().Length == 0);
    }

    [AvaloniaFact]
    public async Task ChangedHostKeyIsRefused()
    {
        Ui.IsolateData();
        Directory.CreateDirectory(Path.GetDirectoryName(Devices)!);
        // Saves a profile whose fingerprint does not match the device. The real fingerprint is
        // read from a direct connection to build the expected HostTrustException message.
        new ProfileStore(Devices).Save([new DeviceProfile(Guid.NewGuid(), "MPC", "127.0.0.1", 22, "root", "SHA256:not-this-device", false)]);
        var window = Open();
        Ui.Click(Ui.Button(window, UiText.Get("Подключить MPC →")));
        string fingerprint;
        using (var remote = await StandIn.ConnectAsync()) fingerprint = remote.Profile.HostFingerprint;
        await Ui.Until(() => Ui.Shows(window, new HostTrustException(fingerprint, true).Message));
        // A refused key shows no dialog, and the window stays on the connection page.
        Assert.Empty(window.OwnedWindows);
        Assert.True(Ui.Shows(window, UiText.Get("Найдём ваш MPC")));
    }

    [AvaloniaFact]
    public async Task SettingsSwitchTheLanguageAndKeepIt()
    {
        Ui.IsolateData();
        var window = Open();
        // The window starts in English. Index 3 selects Spanish, which is saved as "es" in
        // language.txt next to devices.json and used again by a new window.
        Assert.True(Ui.Shows(window, "Let’s find your MPC"));
        Ui.Click(Ui.Button(window, UiText.Get("Настройки")));
        await Ui.Until(() => window.OwnedWindows.Count > 0);
        var dialog = window.OwnedWindows[0];
        Ui.All<ComboBox>(dialog).Single().SelectedIndex = 3;
        Ui.Click(Ui.Button(dialog, UiText.Get("Применить")));
        await Ui.Until(() => Ui.Shows(window, "Busquemos tu MPC"));
        Assert.True(Ui.Shows(window, "AB VISUAL STUDIO  ·  INSTALACIÓN EN MPC"));
        Assert.Equal("es", File.ReadAllText(Path.Combine(Path.GetDirectoryName(Devices)!, "language.txt")).Trim());
        window.Close();
        Assert.True(Ui.Shows(Open(), "Busquemos tu MPC"));
    }
}
