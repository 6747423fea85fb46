using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using IXVALOR.Tests;

namespace IXVALOR.Screen.Tests;

public class HandoffTests
{
    static string Folder => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "AB Visual Studio/MPC Install Manager/screen-handoff");

    /// <summary>Writes a request the way the Install Manager's OpenConnectedScreenAsync writes it.</summary>
    static async Task<string> Request(DeviceProfile profile, string publicKey, int version = 1)
    {
        Directory.CreateDirectory(Folder);
        // An N-format Guid keeps each request file name unique within the shared folder.
        var path = Path.Combine(Folder, "connection-" + Guid.NewGuid().ToString("N") + ".json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(
            new { Version = version, Profile = profile, HostPublicKey = publicKey, Password = "" }, PackageVerifier.Json));
        return path;
    }

    static async Task<(DeviceProfile, string)> Trusted()
    {
        // The connection is disposed on return; only its profile and host key are kept.
        using var remote = await StandIn.ConnectAsync(files: false);
        return (remote.Profile, remote.HostPublicKey);
    }

    /// <summary>Reads the ack as the Install Manager does: connected, or the failure's text.</summary>
    static async Task<string?> Ack(string request)
    {
        // Waits until the screen app writes the .ack beside the request file.
        await Ui.Until(() => File.Exists(request + ".ack"));
        using var ack = JsonDocument.Parse(await File.ReadAllTextAsync(request + ".ack"));
        // Null means the status was connected; any other status returns the error property, which
        // must then exist.
        return ack.RootElement.GetProperty("status").GetString() == "connected" ? null : ack.RootElement.GetProperty("error").GetString();
    }

    static ScreenConnectWindow Start(string request)
    {
        var window = new ScreenConnectWindow();
        // Open gets the arguments as a command line would carry them, the flag then the path, and
        // must return a hand-off here.
        window.OpenManagerConnection(ManagerHandoff.Open([ManagerHandoff.Argument, request])!);
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public async Task HandedConnectionOpensTheScreenAndAcknowledgesItsOutcome()
    {
        var (profile, key) = await Trusted();
        var request = await Request(profile, key);
        var window = Start(request);
        // The stand-in's capture helper is a placeholder that the session refuses before any frame.
        Assert.Equal(ScreenText.Get("Не удалось получить первый кадр MPC."), await Ack(request));
        // After acknowledging, the window also shows its own failure text.
        await Ui.Until(() => Ui.Shows(window, ScreenText.Get("Помощник экрана повреждён.")));
        // The request file stays on disk after this failed outcome.
        Assert.True(File.Exists(request));
        window.Close();
    }

    [AvaloniaFact]
    public async Task HandoffIsRefusedOutsideItsFolderOrSchemaOrWithAnotherKey()
    {
        var (profile, key) = await Trusted();
        Assert.Null(ManagerHandoff.Open([ManagerHandoff.Argument, Path.Combine(Folder, "request.json")]));
        // Writes a real request in the folder, then copies it under the same name into an
        // unrelated temp folder, which Open must refuse.
        var foreign = Path.Combine(Directory.CreateTempSubdirectory().FullName, Path.GetFileName(await Request(profile, key)));
        File.Copy(Path.Combine(Folder, Path.GetFileName(foreign)), foreign);
        Assert.Null(ManagerHandoff.Open([ManagerHandoff.Argument, foreign]));
        // Version 2 still opens, but Consume yields null, so the schema is checked when the
        // request is consumed.
        Assert.Null(ManagerHandoff.Open([ManagerHandoff.Argument, await Request(profile, key, version: 2)])!.Consume());
        // A fingerprint of SHA256:other in the profile disagrees with the key sent beside it,
        // which is also refused at Consume.
        Assert.Null(ManagerHandoff.Open([ManagerHandoff.Argument, await Request(profile with { HostFingerprint = "SHA256:other" }, key)])!.Consume());

        var saved = new ProfileStore(Path.Combine(ScreenSettings.DataDirectory, "devices.json"));
        // A profile already saved by the screen app with a different fingerprint makes the handed
        // key count as changed; the finally block empties the store again.
        saved.Save([profile with { Id = Guid.NewGuid(), HostFingerprint = "SHA256:trusted-before" }]);
        try
        {
            var request = await Request(profile, key);
            var window = Start(request);
            Assert.Equal(ScreenText.Get("Ключ MPC из установщика отличается от сохранённого в IXVALOR Screen. Проверь устройство и адрес."), await Ack(request));
            window.Close();
        }
        finally { saved.Save([]); }
    }

    [AvaloniaFact]
    public async Task ConnectTrustsTheKeyAndOpensTheRemoteScreen()
    {
        var window = new ScreenConnectWindow();
        window.Show();
        Ui.All<TextBox>(window).First(t => t.Watermark == ScreenText.Get("Адрес MPC: имя или IP")).Text = "127.0.0.1";
        // Runs the pending UI jobs so the typed address reaches the window before the button is
        // pressed.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Ui.Click(Ui.Button(window, ScreenText.Get("Открыть экран MPC")));
        await Ui.Until(() => window.OwnedWindows.Count > 0);
        // First contact with an unknown key opens an owned trust dialog.
        Assert.Equal(ScreenText.Get("Первое подключение"), window.OwnedWindows[0].Title);
        Ui.Click(Ui.Button(window.OwnedWindows[0], ScreenText.Get("Подключиться")));
        await Ui.Until(() => Ui.Shows(window, ScreenText.Get("Помощник экрана повреждён.")));
        // Accepting the key saves exactly one profile, with the root user and no remembered
        // password.
        var profile = Assert.Single(new ProfileStore(Path.Combine(ScreenSettings.DataDirectory, "devices.json")).Load());
        Assert.Equal(("Akai Professional MPC Key 61", "127.0.0.1", "root", false), (profile.Name, profile.Host, profile.Username, profile.RememberPassword));
        window.Close();
        // The data folder is isolated only once per run, so saved profiles are cleared for later
        // tests.
        new ProfileStore(Path.Combine(ScreenSettings.DataDirectory, "devices.json")).Save([]);
    }
}
