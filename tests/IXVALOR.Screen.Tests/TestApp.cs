/*
 * Supplies the headless Avalonia app for this assembly's tests, with the data folder isolated once
 * at start-up; tests run one at a time because they share that folder and the UI thread.
 */
using Avalonia;
using Avalonia.Headless;
using IXVALOR.Tests;

[assembly: AvaloniaTestApplication(typeof(IXVALOR.Screen.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVALOR.Screen.Tests;

public class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Ui.IsolateData();
        return AppBuilder.Configure<ScreenApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
