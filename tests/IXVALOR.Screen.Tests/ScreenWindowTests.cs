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
        Assert.Equal(ScreenText.Get("Открыть экран MPC"), Ui.All<Avalonia.Controls.Button>(window).Single(b => b.Classes.Contains("primary")).Content);
    }
}
