/*
 * Checks the connect window of the screen app as it first appears, and that the settings dialog
 * switches the interface language, writes it to language.txt in the app's data folder and
 * re-applies it to the open window.
 */
using Avalonia.Headless.XUnit;
using IXVALOR.Tests;

namespace IXVALOR.Screen.Tests;

public class ScreenWindowTests
{
    [AvaloniaFact]
    public void StartsOnTheConnectWindow()
    {
        var window = new ScreenConnectWindow();
        window.Show();
        Assert.True(Ui.Shows(window, "IXVALOR Screen"));
        Assert.True(Ui.Shows(window, ScreenText.Get("MPC и компьютер должны быть в одной сети.")));
        // Exactly one visible button carries the primary class, and it must be the open-screen
        // action.
        Assert.Equal(ScreenText.Get("Открыть экран MPC"), Ui.All<Avalonia.Controls.Button>(window).Single(b => b.Classes.Contains("primary")).Content);
    }

    [AvaloniaFact]
    public async Task SettingsSwitchTheLanguage()
    {
        var window = new ScreenConnectWindow();
        window.Show();
        Ui.Click(Ui.Button(window, UiText.Get("Настройки")));
        await Ui.Until(() => window.OwnedWindows.Count > 0);
        var dialog = window.OwnedWindows[0];
        // Index 1 must be the language that the checks below expect as Russian text and the code
        // ru.
        Ui.All<Avalonia.Controls.ComboBox>(dialog).Single().SelectedIndex = 1;
        Ui.Click(Ui.Button(dialog, UiText.Get("Применить")));
        await Ui.Until(() => Ui.Shows(window, "Удалённый экран на вашем компьютере"));
        Assert.Equal("ru", File.ReadAllText(Path.Combine(ScreenSettings.DataDirectory, "language.txt")).Trim());
        // The button is found by its literal Russian text, so this also proves its caption changed
        // without reopening the window.
        Assert.Equal("Открыть экран MPC", Ui.Button(window, "Открыть экран MPC").Content);
    }
}
