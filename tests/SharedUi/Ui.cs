using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace IXVALOR.Tests;

/// <summary>Finds and presses controls of a headless window the way a user does.</summary>
static class Ui
{
    /// <summary>Each test run keeps its profiles, language and hand-offs in a folder of its own.</summary>
    public static void IsolateData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ixvalor-data-").FullName);

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);

    public static Button Button(Control root, string text) => All<Button>(root).First(b => b.Content as string == text);

    public static bool Shows(Control root, string text) => All<TextBlock>(root).Any(t => t.Text == text);

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>Lets the UI thread run until the condition holds (device work runs in between).</summary>
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (DateTime.UtcNow > end) throw new TimeoutException("The window did not get there in time.");
        }
    }
}
