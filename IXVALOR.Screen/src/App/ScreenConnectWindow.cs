/*
 * Builds the form for reaching an MPC over SSH: saved device profiles fill the device list at
 * startup, and a network search adds discovered hosts that are not already saved. Choosing an
 * entry fills in the host, port, key and, when the profile allows it, a stored password. Changing
 * the host or port away from the chosen profile clears the profile, key and password. Status text
 * is kept untranslated so that a language change can translate it again. Closing the window closes
 * the viewer and disposes the connection.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using IXVALOR.Core;

namespace IXVALOR.App;

public partial class ScreenConnectWindow : Window
{
    readonly TextBox host;
    readonly PasswordEntry password;
    readonly NumericUpDown port;
    readonly CheckBox remember;
    readonly ComboBox devices;
    readonly TextBlock status, subtitle, description;
    readonly ProfileStore profiles;
    readonly Button connect, search, keyButton;
    readonly Button settings;
    readonly Expander advanced;
    /// <summary>
    /// Shown at start, and again after a language change if the last status was an error.
    /// </summary>
    const string InitialStatus = "MPC и компьютер должны быть в одной сети.";
    string statusMessage = InitialStatus;
    bool statusIsError;
    /// <summary>
    /// The saved profile that the form fields currently match. It is null for manual entry or for a
    /// device that was only discovered.
    /// </summary>
    DeviceProfile? selected;
    string? key;
    RemoteDevice? connection;
    RemoteWindow? viewer;

    /// <summary>
    /// The ComboBox shows items through ToString, so this returns Label. Profile is null for
    /// entries that come only from discovery.
    /// </summary>
    sealed record Choice(string Label, DeviceProfile? Profile, string Host) { public override string ToString() => Label; }

    public ScreenConnectWindow()
    {
        host = new TextBox();
        password = new PasswordEntry { PasswordChar = '●' };
        // Starts at 22, the standard SSH port. Both port handlers also treat a null Value as 22.
        port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 22, ShowButtonSpinner = false };
        remember = new CheckBox { IsChecked = true };
        devices = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        subtitle = new TextBlock { Foreground = Brushes.LightGray };
        description = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.Gray };
        connect = new Button();
        search = new Button();
        keyButton = new Button();
        advanced = new Expander();
        Title = "IXVALOR Screen";
        Width = 620; Height = 730;
        MinHeight = 650;
        MinWidth = 540;
        using (var icon = Art.Open("AppIcon.ico")) Icon = new WindowIcon(icon);
        profiles = new ProfileStore(System.IO.Path.Combine(ScreenSettings.DataDirectory, "devices.json"));
        settings = ScreenSettings.CreateButton(this, RefreshLanguage);
        DockPanel.SetDock(settings, Dock.Right);
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Children =
        {
            new Image { Source = Art.Bitmap("AppIcon.png"), Width = 58, Height = 58 },
            new TextBlock { Text = "IXVALOR Screen", FontSize = 27, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }
        } };
        var header = new DockPanel { Children = { settings, brand } };
        search.Click += async (_, _) =>
        {
            // The button stays disabled while the search runs, and the finally block turns it back
            // on even if the search fails.
            search.IsEnabled = false;
            try
            {
                SetStatus("Ищем MPC…");
                var found = await Discovery.FindAsync(CancellationToken.None);
                var known = profiles.Load();
                devices.ItemsSource = known.Select(p => new Choice($"{p.Name} · {p.Host}", p, p.Host))
                    .Concat(found.Where(f => !known.Any(p => p.Host == f.Host))
                    .Select(f => new Choice($"{f.Name} · {f.Host}", null, f.Host))).ToArray();
                // The message depends only on the discovery count, so saved profiles may still be
                // listed when nothing was found.
                SetStatus(found.Count == 0 ? "MPC не найден. Введи адрес вручную." : "Выбери MPC из списка.");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally { search.IsEnabled = true; }
        };
        port.ValueChanged += (_, _) =>
        {
            // If the profile uses port 2222 and the user enters 22, the form no longer matches the
            // profile, so its key and password are dropped.
            if (selected is not null && (int)(port.Value ?? 22) != selected.Port)
            {
                selected = null;
                key = null;
                password.Text = "";
                RefreshKeyLabel();
            }
        };
        host.TextChanged += (_, _) =>
        {
            // The host is trimmed and compared without case, so "MPC.local " still matches a
            // profile host of "mpc.local".
            if (selected is not null && !string.Equals(host.Text?.Trim(), selected.Host, StringComparison.OrdinalIgnoreCase))
            {
                selected = null;
                key = null;
                password.Text = "";
                RefreshKeyLabel();
            }
        };
        devices.SelectionChanged += (_, _) =>
        {
            if (devices.SelectedItem is not Choice c) return;
            // selected is assigned before host.Text and port.Value are set. The change handlers
            // those setters fire then find matching values and do not clear the profile.
            selected = c.Profile;
            host.Text = c.Host;
            key = selected?.KeyPath;
            port.Value = selected?.Port ?? 22;
            try
            {
                // A missing secret, or any error reading it, leaves the password empty.
                password.Text = selected?.RememberPassword == true ? Secrets.Get(selected.Id, "ssh") ?? "" : "";
            }
            catch
            {
                password.Text = "";
            }
            RefreshKeyLabel();
        };
        keyButton.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new() { Title = ScreenText.Get("Закрытый ключ SSH"), AllowMultiple = false });
            if (files.Count > 0)
            {
                // TryGetLocalPath can return null, and then the key button falls back to its
                // default label.
                key = files[0].TryGetLocalPath();
                RefreshKeyLabel();
            }
        };
        advanced.Content = new StackPanel { Spacing = 10, Children = { port, keyButton } };
        connect.Classes.Add("primary");
        connect.Click += async (_, _) => await Connect();
        Content = new ScrollViewer { Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(30),
            Spacing = 17,
            Children = { header, subtitle, devices, search, host, password, remember, advanced, connect, status, description }
        } };
        // Runs after every control exists, because it writes text into each one.
        RefreshLanguage();
        try
        {
            var known = profiles.Load();
            devices.ItemsSource = known.Select(p => new Choice($"{p.Name} · {p.Host}", p, p.Host)).ToArray();
            // Selecting the first profile fires SelectionChanged, which fills in the fields.
            if (known.Count > 0) devices.SelectedIndex = 0;
        }
        catch (Exception ex) { SetStatus(ex.Message, true); }
        Closing += (_, _) =>
        {
            viewer?.Close();
            connection?.Dispose();
        };
    }

    void RefreshLanguage()
    {
        settings.Content = UiText.Get("Настройки");
        host.Watermark = ScreenText.Get("Адрес MPC: имя или IP");
        password.Watermark = ScreenText.Get("SSH-пароль, если задан");
        remember.Content = ScreenText.Get("Запомнить пароль");
        connect.Content = ScreenText.Get("Открыть экран MPC");
        search.Content = ScreenText.Get("Найти MPC в сети");
        subtitle.Text = ScreenText.Get("Удалённый экран на вашем компьютере");
        description.Text = ScreenText.Get("Этот клиент использует SSH. Пароль штатного Remote Screen — отдельный доступ. Захват этой версии рассчитан на проверенные ARMv7-сборки MPC 3.10.0/3.10.1.");
        advanced.Header = ScreenText.Get("Дополнительно: порт и ключ");
        RefreshKeyLabel();
        // On a language change an error message is replaced by the initial hint, and any other
        // message is translated again.
        SetStatus(statusIsError ? InitialStatus : statusMessage, false);
    }

    /// <summary>
    /// Only the key's file name is shown, not its full path.
    /// </summary>
    void RefreshKeyLabel() => keyButton.Content = key is null ? ScreenText.Get("Выбрать свой ключ SSH…") : System.IO.Path.GetFileName(key);

    void SetStatus(string message, bool isError = false)
    {
        statusMessage = message;
        statusIsError = isError;
        // The stored message is the lookup text passed to ScreenText.Get.
        status.Text = ScreenText.Get(message);
    }

    internal void OpenManagerConnection(ManagerHandoff handoff)
    {
        // A null handoff, or one that gives no connection, is reported both in the status line and
        // back through the handoff.
        ManagerConnection? request = handoff?.Consume();
        if (request is null)
        {
            SetStatus("Не удалось принять подключение из установщика MPC.", true);
            handoff?.Report(ScreenText.Get("Не удалось принять подключение из установщика MPC."));
            return;
        }
        // The connection attempt waits for the Opened event, so it starts once the window is
        // shown.
        Opened += async (_, _) => await Connect(request, handoff);
    }
}
