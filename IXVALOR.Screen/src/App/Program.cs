/*
 * Starts an Avalonia desktop app whose main window is a connection window. Main opens a handoff
 * from the arguments before startup, and the app passes it to that window only when the first
 * argument is the manager-connection flag.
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
    internal const string StartupFailure = "Не удалось запустить окно IXVALOR Screen.";
    internal static ManagerHandoff? StartupHandoff { get; private set; }
    [STAThread]
    public static void Main(string[] args)
    {
        // Opened before the try, so the finally block can reach it.
        StartupHandoff = ManagerHandoff.Open(args);
        try
        {
            Core.Secrets.Service = "com.prinovia.mpcscreen.ssh";
            ScreenSettings.Load();
            AppBuilder.Configure<ScreenApp>().UsePlatformDetect().WithInterFont()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Runs on normal exit as well as after a thrown startup error, and a null handoff
            // skips it.
            StartupHandoff?.Report(ScreenText.Get(StartupFailure));
        }
    }
}

public class ScreenApp : Application
{
    public override void Initialize()
    {
        Name = "IXVALOR Screen";
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        // Added after FluentTheme, so styles from Theme.axaml take precedence over it.
        Styles.Add(new StyleInclude(new Uri("avares://IXVALOR.Screen/"))
        {
            Source = new Uri("avares://IXVALOR.Screen/Theme.axaml")
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new ScreenConnectWindow();
            desktop.MainWindow = window;
            // Args holds the arguments given to StartWithClassicDesktopLifetime, and an empty list
            // never matches.
            if (desktop.Args is [var command, ..] && command == "--manager-connection")
                window.OpenManagerConnection(Program.StartupHandoff);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
