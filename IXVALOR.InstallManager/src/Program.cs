/*
 * Starts the Avalonia desktop app. Main configures InstallManagerApp with platform detection and
 * the Inter font. Initialize applies a dark Fluent theme plus the assembly's Theme.axaml, and a
 * MainWindow is created once the framework is ready.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace IXVALOR.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<InstallManagerApp>().UsePlatformDetect().WithInterFont()
            .StartWithClassicDesktopLifetime(args);
}

public class InstallManagerApp : Application
{
    public override void Initialize()
    {
        Name = "IXVALOR Install Manager";
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        var name = typeof(InstallManagerApp).Assembly.GetName().Name;
        // The avares URIs use the assembly's own name, so the style resolves whatever the assembly
        // is called.
        Styles.Add(new StyleInclude(new Uri("avares://" + name + "/"))
        {
            Source = new Uri("avares://" + name + "/Theme.axaml")
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
