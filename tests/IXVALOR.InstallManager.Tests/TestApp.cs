/*
 * Supplies the headless Avalonia app for this assembly's tests, with a data folder isolated at
 * start-up and the UI culture fixed to en-US. Tests run one at a time because they change process
 * environment variables and share the UI thread.
 */
using Avalonia;
using Avalonia.Headless;
using IXVALOR.Tests;

[assembly: AvaloniaTestApplication(typeof(IXVALOR.InstallManager.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVALOR.InstallManager.Tests;

public class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Ui.IsolateData();
        // "System language" resolves to English here, whatever the machine's locale.
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new("en-US");
        return AppBuilder.Configure<InstallManagerApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
