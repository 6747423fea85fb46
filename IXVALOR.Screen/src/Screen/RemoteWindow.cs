/*
 * Shows a live picture of a remote device screen and sends touch and button input back to it
 * through a ScreenSession. Start runs the session on a thread-pool task. Each received frame lands
 * in a single pending slot, and at most one UI-thread post is queued at a time, so the UI decodes
 * only the newest frame and skips stale ones. Text lines from the session either enable the
 * transport buttons, replace the status message, or are ignored. Pointer handlers map window
 * coordinates back to bitmap pixels, and the startup callback fires at most once: null on the
 * first displayed frame, otherwise a translated failure reason.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using IXVALOR.Core;

namespace IXVALOR.Screen;

public class RemoteWindow : Window
{
    private readonly ScreenSession session;
    private readonly Image image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox control = new() { IsChecked = false };
    private readonly Button settings;
    /// <summary>
    /// Used as a status key: while it is the current message, RefreshStatus fills in the frame
    /// width and height instead of translating it as plain text.
    /// </summary>
    private const string LiveStatus = "Прямой экран MPC · SSH · {0} × {1}";
    /// <summary>
    /// This and the next constant are also compared with lines the session sends, so a line must
    /// equal them exactly to become the status and the startup failure reason.
    /// </summary>
    private const string UnsupportedArchitecture =
        "Эта версия экрана поддерживает только ARMv7 MPC";
    private const string UnverifiedBuild =
        "Эта сборка MPC ещё не проверена нашим экраном";
    private string statusMessage = "Подключение к экрану MPC…";
    private PixelSize? screenSize;
    private readonly StackPanel transport = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        IsEnabled = false
    };
    /// <summary>
    /// Newest undecoded frame, exchanged atomically between the session thread and the UI thread; a
    /// newer frame overwrites one not yet taken.
    /// </summary>
    private byte[]? pending;
    /// <summary>
    /// 1 while a frame post is queued, 0 otherwise; it keeps at most one frame post in the
    /// dispatcher queue.
    /// </summary>
    private int scheduled;
    private Bitmap? bitmap;
    /// <summary>
    /// down marks a touch in progress, so a release, a lost capture or unticking the control box
    /// ends it exactly once; shift holds the SHIFT button's toggle state.
    /// </summary>
    private bool down, shift;
    private int lastX, lastY;

    public RemoteWindow(RemoteDevice remote, DeviceInfo device)
    {
        Title = $"IXVALOR Screen · {device.Model}";
        Width = 1080; Height = 830; MinWidth = 750; MinHeight = 600;
        using (var icon = Art.Open("AppIcon.ico")) Icon = new WindowIcon(icon);
        session = new(remote, Art.Bytes("ixvalor-screen-capture"),
            "94e797428ba59e21545f7d85eaac8daf3164fa877ca724df5df4433c97379224");

        settings = ScreenSettings.CreateButton(this, RefreshLanguage);
        DockPanel.SetDock(settings, Dock.Right);
        var header = new DockPanel();
        header.Children.Add(settings);
        header.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24,
            Children =
            {
                new TextBlock { Text = "IXVALOR Screen", FontSize = 24, FontWeight = FontWeight.SemiBold },
                control
            }
        });
        // Runs after settings and control exist, because it sets their content as well as the
        // status text.
        RefreshLanguage();
        var frame = new Border
        {
            Background = Brushes.Black,
            BorderBrush = new SolidColorBrush(Color.Parse("#536168")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8),
            ClipToBounds = true,
            Child = image
        };
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
            RowSpacing = 14,
            Margin = new Thickness(22),
            Children = { header, frame }
        };
        Grid.SetRow(frame, 1);
        layout.Children.Add(transport);
        Grid.SetRow(transport, 2);
        layout.Children.Add(status);
        Grid.SetRow(status, 3);
        Content = layout;
        // The numbers are the action codes passed to ControlAsync; 18 is handled as a toggle in
        // AddTransportButton.
        AddTransportButton("MAIN", 1); AddTransportButton("BROWSE", 3); AddTransportButton("SHIFT", 18);
        AddTransportButton("REC", 7); AddTransportButton("OVER DUB", 8); AddTransportButton("STOP", 6);
        AddTransportButton("PLAY", 5); AddTransportButton("PLAY START", 9);

        // A touch starts only when the control box is ticked and the press lands on the picture
        // rather than the letterbox bars; capturing the pointer keeps move and release events
        // coming when it leaves the image.
        image.PointerPressed += async (_, e) =>
        {
            if (!control.IsChecked.GetValueOrDefault() || !SourcePixel(e.GetPosition(image), out var x, out var y)) return;
            down = true; lastX = x; lastY = y; e.Pointer.Capture(image);
            await session.TouchAsync(1, x, y);
        };
        image.PointerMoved += async (_, e) =>
        {
            if (!down || !SourcePixel(e.GetPosition(image), out var x, out var y)) return;
            lastX = x; lastY = y;
            await session.TouchAsync(2, x, y);
        };
        // Release sends code 3 at the last mapped position, because the release point may lie
        // outside the picture.
        image.PointerReleased += async (_, e) =>
        {
            if (!down) return;
            down = false;
            await session.TouchAsync(3, lastX, lastY);
            e.Pointer.Capture(null);
        };
        // Ends the touch when capture is lost without a release, so the remote side is not left
        // holding a press.
        image.PointerCaptureLost += async (_, _) =>
        {
            if (!down) return;
            down = false;
            await session.TouchAsync(3, lastX, lastY);
        };
        // Unticking the box mid-drag sends the end event, so the device does not see a stuck
        // press.
        control.IsCheckedChanged += async (_, _) =>
        {
            if (!control.IsChecked.GetValueOrDefault() && down)
            {
                down = false;
                await session.TouchAsync(3, lastX, lastY);
            }
        };
        Closed += (_, _) => { session.Dispose(); bitmap?.Dispose(); };
    }

    private void RefreshLanguage()
    {
        settings.Content = UiText.Get("Настройки");
        control.Content = ScreenText.Get("Управление сенсорным экраном");
        RefreshStatus();
    }

    /// <summary>
    /// Only the live status is formatted with the frame size; every other message, including raw
    /// exception text, goes through ScreenText.Get as a lookup key.
    /// </summary>
    private void RefreshStatus()
    {
        status.Text = statusMessage == LiveStatus && screenSize is { } size
            ? ScreenText.Format(LiveStatus, size.Width, size.Height)
            : ScreenText.Get(statusMessage);
    }

    private void SetStatus(string message)
    {
        statusMessage = message;
        RefreshStatus();
    }

    /// <summary>
    /// Inverts Stretch.Uniform: the bitmap is scaled by the smaller axis ratio and centred, so the
    /// offset is subtracted and the result divided by the scale. Example: an 800×480 frame in a
    /// 1000×800 image gives scale 1.25, drawn 1000×600 with oy 100, so a click at (500,400) maps to
    /// (400,240).
    /// </summary>
    private bool SourcePixel(Point p, out int x, out int y)
    {
        x = y = 0;
        if (bitmap is null) return false;
        var source = bitmap.PixelSize;
        var scale = Math.Min(image.Bounds.Width / source.Width, image.Bounds.Height / source.Height);
        // A zero-sized image, for example before layout, gives scale 0 and no mapping.
        if (scale <= 0) return false;
        var ox = (image.Bounds.Width - source.Width * scale) / 2;
        var oy = (image.Bounds.Height - source.Height * scale) / 2;
        var fx = (p.X - ox) / scale;
        var fy = (p.Y - oy) / scale;
        if (fx < 0 || fy < 0 || fx >= source.Width || fy >= source.Height) return false;
        x = (int)fx;
        y = (int)fy;
        return true;
    }

    public async Task Start(Action<string?>? reportStartup = null)
    {
        void FinishStartup(string? reason)
        {
            // Clearing the captured callback before invoking it makes every later call a no-op, so
            // the first outcome wins.
            var report = reportStartup;
            reportStartup = null;
            report?.Invoke(reason is null ? null : ScreenText.Get(reason));
        }
        void Failed(object? sender, EventArgs e)
        {
            FinishStartup("Не удалось получить первый кадр MPC.");
        }
        // Closing the window before a frame arrives reports a failure; the handler is removed in
        // finally.
        Closed += Failed;
        try
        {
            await Task.Run(() => session.RunAsync(bytes =>
            {
                Interlocked.Exchange(ref pending, bytes);
                // Only a frame that finds no post queued schedules one; later frames just replace
                // pending.
                if (Interlocked.Exchange(ref scheduled, 1) != 0) return;
                Dispatcher.UIThread.Post(() =>
                {
                    // The flag is cleared before the frame is taken, so a frame arriving from
                    // here on schedules a new post.
                    Interlocked.Exchange(ref scheduled, 0);
                    var bytes = Interlocked.Exchange(ref pending, null);
                    // A hidden or closed window drops the frame without decoding it.
                    if (bytes is null || !IsVisible) return;
                    try
                    {
                        using var stream = new MemoryStream(bytes);
                        var decoded = new Bitmap(stream);
                        // The old bitmap is disposed only after the image already points at the
                        // new one.
                        var previous = bitmap;
                        bitmap = decoded;
                        image.Source = decoded;
                        previous?.Dispose();
                        // The status is rewritten only when the frame size changes or another
                        // message was showing, not on every frame.
                        if (statusMessage != LiveStatus || screenSize != decoded.PixelSize)
                        {
                            screenSize = decoded.PixelSize;
                            SetStatus(LiveStatus);
                        }
                        FinishStartup(null);
                    }
                    catch (Exception exception)
                    {
                        SetStatus(exception.Message);
                        FinishStartup("Не удалось декодировать первый кадр MPC.");
                        // A decode error shows its message, reports a failure reason and shuts the
                        // session down.
                        session.Dispose();
                    }
                });
            }, line => Dispatcher.UIThread.Post(() =>
            {
                // A line with this prefix only enables the transport row; the rest of the line is
                // not used here.
                if (line.StartsWith("AB_MPC_LEDS ", StringComparison.Ordinal))
                {
                    transport.IsEnabled = true;
                    return;
                }
                if (line is UnsupportedArchitecture or UnverifiedBuild) SetStatus(line);
            })));
        }
        finally
        {
            Closed -= Failed;
            // The last report prefers the architecture or build message if one was shown; if
            // startup was already reported, this post does nothing.
            Dispatcher.UIThread.Post(() => FinishStartup(
                statusMessage is UnsupportedArchitecture or UnverifiedBuild
                    ? statusMessage
                    : "Не удалось получить первый кадр MPC."));
        }
    }

    /// <summary>
    /// Each click sends the fixed code, except SHIFT, which toggles: it sends 18 when turning on
    /// and 19 when turning off, and marks the button while active.
    /// </summary>
    private void AddTransportButton(string title, byte action)
    {
        var button = new Button { Content = title };
        button.Click += async (_, _) =>
        {
            if (action == 18)
            {
                shift = !shift;
                await session.ControlAsync(shift ? (byte)18 : (byte)19);
                button.Content = shift ? "SHIFT ●" : "SHIFT";
            }
            else
            {
                await session.ControlAsync(action);
            }
        };
        transport.Children.Add(button);
    }
}
