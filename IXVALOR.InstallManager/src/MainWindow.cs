/*
 * Runs a desktop install wizard for a networked device as a single Avalonia window, and rebuilds
 * the visible page from fields on every Render call. The integer page field picks one of eight
 * views: connection, preparation, package choice, storage, review, progress, result and installed
 * products. Button handlers change fields and call Render. Long tasks go through Work, which
 * allows one operation at a time, owns the cancellation token and shows failures in the status
 * line. The install, restore and inventory calls share the connected remote, device, selected
 * drive and plan, so any change to the selection clears plan, which forces a new review before
 * installing.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using IXVALOR.Core;
using DriveInfo = IXVALOR.Core.DriveInfo;

namespace IXVALOR.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Inventory from the last successful read of the connected device. RefreshInstalled empties it
    /// before each read, so a failed read leaves it empty rather than stale.
    /// </summary>
    private IReadOnlyList<InstalledProduct> installedProducts = Array.Empty<InstalledProduct>();
    /// <summary>
    /// Null until a read completes. The installed page uses this to choose between asking for a
    /// refresh and reporting that nothing was found.
    /// </summary>
    private DateTimeOffset? inventoryReadAt;
    /// <summary>
    /// Current kind filter on the installed page, one of "plugin", "all", "library" or "expansion".
    /// It is kept in a field so the filter survives Render rebuilding the page.
    /// </summary>
    private string installedKindFilter = "plugin";
    private string installedSearch = "";
    /// <summary>
    /// Decoded thumbnails keyed by package hash or installed path. They are reused across Render
    /// calls and disposed when the window closes.
    /// </summary>
    private readonly Dictionary<string, Bitmap> previewImages = new();
    private readonly string dataPath;
    private readonly ProfileStore profiles;
    private readonly Button settingsButton = new();
    private readonly TextBlock headerCaption = Text("", 12, true);
    private readonly TextBlock sideCaption = Text("", 10, true);
    private readonly TextBlock sideProducts = Text("", 10, true);
    private string languagePreference = "system";
    /// <summary>
    /// Public key handed to every package verification, installer and inventory call, so all of
    /// them check packages against the same publisher.
    /// </summary>
    private readonly byte[] publisherKey = Art.Bytes("PublisherPublicKey.bin");
    private readonly ContentControl pageHost = new();
    private readonly StackPanel navigation = new() { Spacing = 9 };
    private readonly TextBlock status = new()
        { Foreground = Brushes.LightGray, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100 };
    private readonly Button cancel = new() { IsVisible = false };
    /// <summary>
    /// In-memory session log, capped at 200 lines by AppendLog and written out by ExportLog.
    /// </summary>
    private readonly List<string> log = [];
    /// <summary>
    /// Results of the last Inspect run, holding both verified packages and failed files with their
    /// error text. Only verified entries can be selected for a plan.
    /// </summary>
    private readonly List<PackageChoice> packages = [];
    private IReadOnlyList<DiscoveredMpc> discovered = Array.Empty<DiscoveredMpc>();
    private RemoteDevice? remote;
    private DeviceInfo? device;
    private IReadOnlyList<DriveInfo> drives = Array.Empty<DriveInfo>();
    private DriveInfo? selectedDrive;
    private InstallPlan? plan;
    private InstallResult? result;
    /// <summary>
    /// Transaction id taken from an InstallPendingException in Work. While it is set, the review
    /// page offers a recovery button.
    /// </summary>
    private string? pendingTransaction;
    private IReadOnlyList<SavedInstallation> savedInstallations = Array.Empty<SavedInstallation>();
    private DeviceProfile? selectedProfile;
    private string host = "", password = "", keyFile = "", deviceName = "";
    /// <summary>
    /// Index of the page Render shows: 0 connection, 1 preparation, 2 packages, 3 storage, 4
    /// review, 5 progress, 7 installed products, and any other value the result page (6 in
    /// practice).
    /// </summary>
    private int port = 22, page;
    /// <summary>
    /// busy is true only while Work runs an action, and Render uses it to disable navigation.
    /// canCancel is set false once a step must not be interrupted, and Work sets it true again at
    /// the start of each operation.
    /// </summary>
    private bool remember = true, enhancements, savedProject, busy, canCancel = true;
    /// <summary>
    /// Token source of the running Work operation, or null when idle. The Cancel button signals it
    /// only while canCancel holds.
    /// </summary>
    private CancellationTokenSource? operation;
    private readonly Bitmap campaign = Art.Bitmap("Campaign-01.png");
    private readonly Bitmap campaign2 = Art.Bitmap("Campaign-02.png");
    private readonly Bitmap companyMark = Art.Bitmap("CompanyMark.png");
    private readonly DispatcherTimer slideTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Image on the current progress page that ChangeSlide swaps. It is set only when CampaignPanel
    /// is built in slideshow mode.
    /// </summary>
    private Image? slideImage;
    private int slideIndex;
    private bool slidesPaused;
    /// <summary>
    /// Set only after SetupScreenAsync finishes. Until then the storage, review and update steps
    /// refuse to continue, and Render keeps navigation steps 3 to 5 disabled.
    /// </summary>
    private bool screenReady;
    private string connectedPassword = "";

    public MainWindow()
    {
        Title = "IXVALOR Install Manager";
        Width = 1180;
        Height = 820;
        MinWidth = 1050;
        MinHeight = 740;
        using (var icon = Art.Open("AppIcon.ico")) Icon = new WindowIcon(icon);
        // Per-user data folder holding the device profiles, language, session log and screen
        // handoff files. It lives under the user's Library folder on macOS and under local
        // application data elsewhere.
        dataPath = OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Application Support/AB Visual Studio/MPC Install Manager")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AB Visual Studio/MPC Install Manager");
        Directory.CreateDirectory(dataPath);
        profiles = new ProfileStore(Path.Combine(dataPath, "devices.json"));
        // The language is loaded before the first UiText.Get so every string created below already
        // uses the saved preference.
        LoadLanguage();
        deviceName = UiText.Get("Мой MPC");
        status.Text = UiText.Get("Готов к подключению");
        // A damaged profile file must not stop startup. The error is shown in the status line and
        // the window opens with no profile selected.
        try
        {
            selectedProfile = profiles.Load().FirstOrDefault();
            if (selectedProfile is not null) Select(selectedProfile);
        }
        catch (Exception e)
        {
            status.Text = e.Message;
        }

        var header = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Margin = new Thickness(26, 20, 26, 18) };
        header.Children.Add(new Image
        {
            Source = Art.Bitmap("AppIcon.png"), Width = 52, Height = 52, Margin = new Thickness(0, 0, 17, 0)
        });
        var titles = new StackPanel
        {
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "IXVALOR Install Manager", FontSize = 26, FontWeight = FontWeight.SemiBold },
                headerCaption
            }
        };
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);
        var website = Button("prinovia.com ↗", () => Browse("https://prinovia.com/"));
        settingsButton.Click += async (_, _) => await ShowSettingsAsync();
        var headerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { settingsButton, website }
        };
        Grid.SetColumn(headerActions, 2);
        header.Children.Add(headerActions);

        var body = new Grid { ColumnDefinitions = new("232,*"), Margin = new Thickness(24, 0, 24, 18), ColumnSpacing = 20 };
        var side = new StackPanel { Spacing = 18, Children = { sideCaption, navigation, sideProducts } };
        body.Children.Add(side);
        Grid.SetColumn(pageHost, 1);
        body.Children.Add(pageHost);

        var footer = new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            RowDefinitions = new("Auto,Auto"),
            Margin = new Thickness(28, 0, 28, 20),
            RowSpacing = 10
        };
        footer.Children.Add(status);
        Grid.SetColumn(cancel, 1);
        footer.Children.Add(cancel);
        Grid.SetRow(progress, 1);
        Grid.SetColumnSpan(progress, 2);
        footer.Children.Add(progress);
        // Cancellation only signals the token. The running action has to observe it, and Work then
        // reports the resulting exception.
        cancel.Click += (_, _) =>
        {
            if (canCancel) operation?.Cancel();
        };

        var root = new Grid { RowDefinitions = new("Auto,*,Auto") };
        root.Children.Add(header);
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        Content = root;

        // Closing is refused while an operation runs, so an install or restore is not abandoned
        // halfway. Otherwise the SSH connection is released.
        Closing += (_, e) =>
        {
            if (busy)
            {
                e.Cancel = true;
                status.Text = UiText.Get("Дождись завершения операции или нажми «Отмена».");
                return;
            }
            remote?.Dispose();
        };
        // Ticks every 8 seconds, but the slide changes only on the progress page while an
        // operation is running and the user has not paused the slides.
        slideTimer.Tick += (_, _) =>
        {
            if (page == 5 && busy && !slidesPaused) ChangeSlide();
        };
        slideTimer.Start();
        // Bitmaps owned by the window, including every cached preview, are released only after it
        // has closed, because controls may still show them until then.
        Closed += (_, _) =>
        {
            slideTimer.Stop();
            campaign.Dispose();
            campaign2.Dispose();
            companyMark.Dispose();
            foreach (var bitmap in previewImages.Values) bitmap.Dispose();
        };
        Render();
    }

    /// <summary>
    /// Builds the connect form fresh from the host, password, port and profile fields. Every editor
    /// writes back into those fields immediately, so the values survive the next Render.
    /// </summary>
    private Control ConnectionPage()
    {
        var known = LoadProfiles();
        // The first entry always stands for manual address entry. After it come the saved
        // profiles, then discovered devices whose host is not already saved, so a device never
        // appears twice.
        var choices = new List<DeviceChoice> { new(null, null, UiText.Get("Другой MPC — ввести адрес")) };
        choices.AddRange(known.Select(p => new DeviceChoice(p, null, p.Name + " · " + p.Host)));
        choices.AddRange(discovered.Where(d => known.All(p => p.Host != d.Host)).Select(d => new DeviceChoice(null, d, d.Name + " · " + d.Host)));
        // FindIndex returns -1 when no saved profile is selected, and Math.Max turns that into 0,
        // the manual entry. The Profile != null test stops the manual entry from matching when
        // both ids are null.
        var devices = new ComboBox { ItemsSource = choices, SelectedIndex = Math.Max(0, choices.FindIndex(c => c.Profile?.Id == selectedProfile?.Id && c.Profile != null)) };
        var address = new TextBox { Text = host, Watermark = UiText.Get("MPC в той же Wi-Fi / Ethernet сети") };
        var secret = new PasswordEntry { Text = password, PasswordChar = '●', Watermark = UiText.Get("SSH-пароль, если он задан") };
        var portBox = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = port, ShowButtonSpinner = false };
        var keep = new CheckBox { Content = UiText.Get("Запомнить пароль на этом компьютере"), IsChecked = remember };
        address.TextChanged += (_, _) =>
        {
            host = address.Text?.Trim() ?? "";
            // Typing a host other than the selected profile's host drops the profile and its
            // credentials, so a remembered password or key is not sent to a different address.
            if (selectedProfile is not null && !host.Equals(selectedProfile.Host, StringComparison.OrdinalIgnoreCase))
            {
                selectedProfile = null; password = ""; secret.Text = ""; keyFile = ""; deviceName = UiText.Get("Мой MPC");
            }
        };
        secret.TextChanged += (_, _) => password = secret.Text ?? "";
        keep.IsCheckedChanged += (_, _) => remember = keep.IsChecked == true;
        portBox.ValueChanged += (_, _) =>
        {
            port = (int)(portBox.Value ?? 22);
            if (selectedProfile is not null && port != selectedProfile.Port)
            {
                selectedProfile = null; password = ""; secret.Text = ""; keyFile = "";
            }
        };
        // Writing the editors at the end fires their change handlers. Because host and port now
        // equal the chosen profile's values, those handlers do not clear the profile that was just
        // selected.
        devices.SelectionChanged += (_, _) =>
        {
            if (devices.SelectedItem is not DeviceChoice choice) return;
            if (choice.Profile is not null) Select(choice.Profile);
            else
            {
                selectedProfile = null; password = ""; keyFile = "";
                if (choice.Discovered is not null)
                {
                    host = choice.Discovered.Host; deviceName = choice.Discovered.Name; port = 22;
                }
            }
            address.Text = host; secret.Text = password; keep.IsChecked = remember; portBox.Value = port;
        };
        var keyLabel = Text(keyFile == "" ? UiText.Get("Ключ не выбран") : Path.GetFileName(keyFile), 12, true);
        var chooseKeyButton = AsyncButton(UiText.Get("Выбрать ключ SSH…"), async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = UiText.Get("Выбрать свой закрытый ключ SSH"),
                AllowMultiple = false
            });
            if (files.Count > 0)
            {
                keyFile = files[0].TryGetLocalPath() ?? ""; keyLabel.Text = Path.GetFileName(keyFile);
            }
        });
        var advanced = new Expander
        {
            Header = UiText.Get("Дополнительно: порт и ключ SSH"),
            Content = Stack(Text(UiText.Get("Порт SSH"), 12, true), portBox, chooseKeyButton, keyLabel)
        };
        // Deletes both stored secrets of the profile, for SSH and for the screen, before removing
        // the profile itself, then rebuilds the page without a selection.
        var forget = AsyncButton(UiText.Get("Забыть выбранный MPC"), async () =>
        {
            if (selectedProfile is not null && await Dialogs.Confirm(
                    this,
                    UiText.Get("Забыть MPC?"),
                    UiText.Get("Удалится только сохранённое подключение на этом компьютере. Файлы MPC останутся на месте."),
                    UiText.Get("Забыть")))
            {
                Secrets.Delete(selectedProfile.Id, "ssh"); Secrets.Delete(selectedProfile.Id, "screen");
                profiles.Forget(selectedProfile.Id);
                selectedProfile = null; password = ""; host = ""; Render();
            }
        });
        forget.IsVisible = selectedProfile is not null;
        var left = Stack(
            Heading(UiText.Get("Найдём ваш MPC")),
            Text(UiText.Get("Включи MPC и подключи его к той же сети, что и компьютер."), 14, true),
            devices,
            AsyncButton(UiText.Get("Найти MPC в сети"), () => Work(
                UiText.Get("Ищем MPC в локальной сети…"),
                async token =>
                {
                    discovered = await Discovery.FindAsync(token);
                    status.Text = discovered.Count > 0
                        ? UiText.Format("Найдено MPC: {0}", discovered.Count)
                        : UiText.Get("MPC не найден. Проверь сеть или введи адрес вручную.");
                })),
            address,
            Text(UiText.Get("Доступ для установки · SSH"), 12, true),
            secret,
            keep,
            advanced,
            AsyncButton(UiText.Get("Подключить MPC →"), () => Work(UiText.Get("Проверяем подключение и устройство…"), Connect), true),
            forget);
        var right = Stack(Hero(225),
            Heading(UiText.Get("Всё начинается с подключения")),
            Text(UiText.Get("На MPC открой Preferences → Enhancements и включи нужные функции. Developer Mode запускает доступ для установки по сети."), 14, true),
            Text(UiText.Get("Сначала оставь SSH-пароль пустым. Если для SSH уже настроен пароль, введи его. Код из настроек Remote Screen используется штатным просмотрщиком Akai."), 13, true),
            AsyncButton(UiText.Get("Как подготовить MPC · по шагам"), async () =>
                await Dialogs.Confirm(
                    this,
                    UiText.Get("Подготовка MPC 3.10.1"),
                    UiText.Get("1. Включи MPC и подключи его к той же сети, что и компьютер. Гостевая Wi-Fi сеть может запрещать связь.\n\n" +
                               "2. Preferences → Info: проверь версию MPC OS 3.10.1. Обновление устанавливается штатным способом Akai.\n\n" +
                               "3. Preferences → Enhancements: включи Enable Enhancements и External Plugin Support.\n\n" +
                               "4. Включи Developer Panel в Enhancements. На MPC удерживай SHIFT + MENU, затем выбери Developer. Это запускает SSH. В инструкции SDK также указан путь через Preferences → Info: версия 3 раза, серийный номер 2 раза, версия прошивки 1 раз.\n\n" +
                               "5. Вернись в установщик и нажми «Найти MPC». Если устройство не найдено, его IP-адрес показан в настройках Wi-Fi/Ethernet MPC.\n\n" +
                               "IXVALOR Screen ставится на компьютер отдельно. Пароль штатного Remote Screen не является паролем установки."),
                    UiText.Get("Понятно"))));
        var layout = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 18 };
        layout.Children.Add(Panel(Scroll(left)));
        Grid.SetColumn(right, 1);
        layout.Children.Add(right);
        return layout;
    }

    /// <summary>
    /// Collects candidate package files from a folder or a file picker and passes them to Inspect.
    /// Each resulting entry becomes a card with a selection checkbox, or shows the error for a file
    /// that failed.
    /// </summary>
    private Control PackagesPage()
    {
        var folderButton = AsyncButton(UiText.Get("Выбрать папку с продуктами…"), async () =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new()
            {
                Title = UiText.Get("Папка с MPC-пакетами AB Visual Studio"),
                AllowMultiple = false
            });
            if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } path) return;
            await Work(UiText.Get("Проверяем пакеты AB…"), async token =>
            {
                // The scan descends at most 4 levels, skips reparse points and unreadable folders,
                // ignores names starting with "._", and keeps only the listed extensions. Files of
                // the other kinds are still handed to Inspect, which reports any that fail
                // verification.
                var files = Directory.EnumerateFiles(path, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    MaxRecursionDepth = 4,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                    IgnoreInaccessible = true
                }).Where(f => !Path.GetFileName(f).StartsWith("._") && new[] { ".zip", ".ixvalor", ".xpn", ".xpa", ".exe", ".dmg", ".pkg" }.Contains(Path.GetExtension(f).ToLowerInvariant()));
                // Taking 1001 items, one past the limit, detects an oversized folder without
                // listing every file. For example, 1500 matches stop at 1001 and raise the error.
                var candidates = files
                    .Take(1001)
                    .ToArray();
                if (candidates.Length > 1000)
                    throw new InvalidDataException(UiText.Get("В папке слишком много установщиков. Выбери папку с нужными продуктами."));
                await Inspect(candidates, token);
            });
        });
        var filesButton = AsyncButton(UiText.Get("Выбрать файлы…"), async () =>
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = UiText.Get("Выбрать MPC-пакеты"),
                AllowMultiple = true,
                FileTypeFilter = [new(UiText.Get("MPC-пакеты"))
                    { Patterns = ["*.ixvalor", "*.zip", "*.xpn", "*.xpa"] }]
            });
            if (picked.Count > 0) await Work(
                UiText.Get("Проверяем подписи и содержимое…"),
                token => Inspect(picked.Select(p => p.TryGetLocalPath()).OfType<string>(), token));
        });
        var chooser = new StackPanel { Spacing = 10 };
        foreach (var entry in packages)
        {
            if (entry.Package is { } p)
            {
                var check = new CheckBox
                {
                    IsChecked = entry.Selected,
                    Content = p.Manifest.Name + "  ·  " + p.Manifest.Version
                };
                // Any change to the selection discards the current plan, so the review page cannot
                // show a plan built from different packages.
                check.IsCheckedChanged += (_, _) => { entry.Selected = check.IsChecked == true; plan = null; };
                // Unknown kinds are shown as their raw manifest value instead of a translated
                // label.
                var kind = p.Manifest.Kind switch
                {
                    "plugin" => UiText.Get("Плагин"),
                    "library" => UiText.Get("Библиотека"),
                    "expansion" => UiText.Get("Экспеншен"),
                    "promo" => UiText.Get("Необязательная презентация"),
                    _ => p.Manifest.Kind
                };
                chooser.Children.Add(ProductCard(
                    ProductPreview(p.PreviewPng, p.ArchiveHash),
                    Stack(check, Text(kind + " · " + Size(p.Bytes) + UiText.Get(" · подпись AB проверена"), 12, true))));
            }
            else chooser.Children.Add(Panel(Stack(Text(entry.FileName), Text(entry.Error, 12, true))));
        }
        if (packages.Count == 0) chooser.Children.Add(Text(
            UiText.Get("Выбери папку или несколько файлов. Программа сама проверит совместимость и покажет, что можно установить."),
            15,
            true));
        var chooserButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        chooserButtons.Children.Add(folderButton);
        chooserButtons.Children.Add(filesButton);
        var next = Button(UiText.Get("Выбрать накопитель →"), () =>
        {
            // Only selected entries that passed verification count. Failed files cannot be
            // selected anyway, because their checkbox is never built.
            if (!packages.Any(p => p.Selected && p.Package is not null))
            {
                status.Text = UiText.Get("Выбери хотя бы один проверенный MPC-пакет.");
                return;
            }
            page = 3; Render();
        }, true);
        return Panel(Scroll(Stack(
            Heading(UiText.Get("Ваши продукты для MPC")),
            Text(UiText.Get("Плагины, синтезаторы, библиотеки и экспеншены"), 14, true),
            chooserButtons,
            chooser,
            Text(UiText.Get("Автоматическая установка работает с подписанными пакетами AB для MPC. Обычный Mac/Windows установщик нельзя перенести на Акай. Неизвестный архив останется без изменений."), 12, true),
            Text(UiText.Get("Загрузочная заставка MPC пока не поддерживается этой сборкой. Рекламные изображения во время установки уже встроены и работают без интернета."), 12, true),
            next)));
    }

    /// <summary>
    /// Replaces the package list with one entry per path and verifies each file on the thread pool.
    /// A failure is recorded against that file, and the loop goes on with the next one.
    /// Cancellation is the only exception that ends the loop, and it propagates to Work. The old
    /// plan is cleared because it refers to packages that are no longer listed.
    /// </summary>
    private async Task Inspect(IEnumerable<string> paths, CancellationToken token)
    {
        packages.Clear();
        plan = null;
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var package = await Task.Run(() => PackageVerifier.Verify(path, publisherKey, token), token);
                packages.Add(new(package, Path.GetFileName(path), ""));
                AppendLog(UiText.Get("Проверен пакет: ") + package.Manifest.Name + " " + package.Manifest.Version);
            }
            catch (Exception e) when (e is not OperationCanceledException) { packages.Add(new(null, Path.GetFileName(path), e.Message)); }
        }
        status.Text = UiText.Format(
            "Проверено пакетов: {0}. Неподходящих: {1}.",
            packages.Count(p => p.Package is not null),
            packages.Count(p => p.Package is null));
    }

    /// <summary>
    /// Lists the drives of the connected device and keeps the choice in selectedDrive. It also
    /// offers recovery scans and builds the plan that leads to the review page.
    /// </summary>
    private Control StoragePage()
    {
        var choices = drives.Select(d => new DriveChoice(d)).ToArray();
        // The default is kept once chosen. The first time, it is the writable drive with the most
        // free space, and it must also allow execution if any selected package is a plugin. With
        // no match it stays null and the selector shows nothing.
        selectedDrive ??= drives
            .Where(d => d.Writable && (d.Executable || !packages.Any(p => p.Selected && p.Package?.Manifest.Kind == "plugin")))
            .OrderByDescending(static d => d.FreeBytes)
            .FirstOrDefault();
        var selector = new ComboBox { ItemsSource = choices, SelectedIndex = Array.FindIndex(choices, x => x.Drive == selectedDrive) };
        TextBlock detail = Text("", 13, true);
        void Details() => detail.Text = selectedDrive is null
            ? UiText.Get("Выбери накопитель.")
            : UiText.Format("Свободно {0} из {1}\n{2} · {3} · {4}\n{5}",
                Size(selectedDrive.FreeBytes), Size(selectedDrive.TotalBytes), selectedDrive.FileSystem,
                selectedDrive.Writable ? UiText.Get("доступна запись") : UiText.Get("только чтение"),
                selectedDrive.Executable ? UiText.Get("запуск плагинов разрешён") : UiText.Get("запуск кода запрещён — только библиотеки/экспеншены"),
                selectedDrive.Mount);
        selector.SelectionChanged += (_, _) =>
        {
            selectedDrive = (selector.SelectedItem as DriveChoice)?.Drive;
            // A different drive invalidates both the plan and the recovery list, which were read
            // for the previous drive.
            plan = null; savedInstallations = Array.Empty<SavedInstallation>(); Details();
        };
        Details();
        var history = new StackPanel { Spacing = 8 };
        foreach (var old in savedInstallations)
            history.Children.Add(AsyncButton(UiText.Get("Восстановить: ") + string.Join(", ", old.Products) + " · " + old.State,
                () => Recover(old.Transaction)));
        var scanButton = AsyncButton(
            UiText.Get("Найти прежние / прерванные установки на этом диске"),
            () => Work(UiText.Get("Читаем журнал накопителя…"), async token =>
            {
                if (device is null || selectedDrive is null || remote is null) throw new InvalidDataException(UiText.Get("Выбери диск."));
                savedInstallations = await new Installer(remote, publisherKey).FindSavedAsync(device, selectedDrive, token);
                status.Text = UiText.Get("Найдено установок для восстановления: ") + savedInstallations.Count;
            }));
        var refreshButton = AsyncButton(UiText.Get("Обновить список дисков"), () => Work(UiText.Get("Проверяем накопители MPC…"), async token =>
        {
            // The device is probed again, and the refresh is refused if its identity differs from
            // the one stored at connect time.
            var (current, currentDrives) = await remote!.ProbeAsync(token);
            if (current != device)
                throw new InvalidDataException(UiText.Get("Устройство изменилось. Подключись заново."));
            drives = currentDrives;
            // The previous choice is matched again by mount, device and volume id. If that volume
            // is gone, selectedDrive becomes null and no drive is selected.
            selectedDrive = drives.FirstOrDefault(d =>
                d.Mount == selectedDrive?.Mount && d.Device == selectedDrive?.Device && d.VolumeId == selectedDrive?.VolumeId);
            plan = null;
            status.Text = UiText.Get("Накопители проверены.");
        }));
        var next = Button(UiText.Get("Проверить план установки →"), () =>
        {
            try
            {
                if (!screenReady) throw new InvalidDataException(UiText.Get("Сначала подключим экран и кнопки MPC. Затем выберем плагины и приложения."));
                if (device is null || selectedDrive is null) throw new InvalidDataException(UiText.Get("Выбери доступный диск MPC."));
                // InstallPlanner.Create decides whether the device, drive and packages fit
                // together. Its exceptions land in the status line and the page does not change.
                plan = InstallPlanner.Create(
                    device,
                    selectedDrive,
                    packages.Where(p => p.Selected && p.Package is not null).Select(p => p.Package!).ToArray(),
                    null);
                page = 4; Render();
            }
            catch (Exception e) { status.Text = e.Message; }
        }, true);
        return Panel(Scroll(Stack(
            Heading(UiText.Get("Куда установить продукты?")),
            Text(UiText.Get("Здесь только накопители подключённого MPC — не диски этого компьютера."), 14, true),
            selector,
            detail,
            scanButton,
            history,
            refreshButton,
            Text(UiText.Get("Большие библиотеки лучше хранить на подходящем SSD, SD или USB-накопителе. Перед копированием программа повторно проверит диск и место для резервной копии."), 14, true),
            Text(UiText.Get("В этой первой версии один выбранный диск используется для всей установки. Папки VST2 Plugins, Expansions и AB Libraries выбираются автоматически по типу подписанного пакета."), 12, true),
            next)));
    }

    /// <summary>
    /// Shows the plan summary and starts the install. Installing needs the project-saved
    /// confirmation, a plan and a ready screen.
    /// </summary>
    private Control ReviewPage()
    {
        if (plan is null) return Panel(Stack(
            Heading(UiText.Get("Нужно проверить план")),
            Button(UiText.Get("К выбору диска"), () => { page = 3; Render(); })));
        var summary = string.Join("\n", plan.Packages.Select(p => "• " + p.Manifest.Name + "  " + p.Manifest.Version));
        var saved = new CheckBox
        {
            Content = UiText.Get("Проект на MPC сохранён. Приложение MPC можно перезапустить."),
            IsChecked = savedProject
        };
        var apply = AsyncButton(UiText.Get("Установить на MPC"), async () =>
        {
            // This check repeats the gating done by IsEnabled, because the plan or screen state
            // may have changed since the button was drawn.
            if (!savedProject || plan is null || !screenReady) return;
            // The page is set to 5 before Work calls Render, so the progress page is on screen
            // while the install runs. If the install fails, Work sets the page back to 4.
            page = 5;
            await Work(UiText.Get("Начинаем установку…"), async token =>
            {
                // Progress is created on the UI thread, and DispatcherUpdate posts each report to
                // that thread again. So the installer can report from the thread pool without
                // touching controls directly.
                var updates = new Progress<InstallProgress>(DispatcherUpdate);
                result = await Task.Run(() => new Installer(remote!, publisherKey)
                    .InstallAsync(plan, updates, token), token);
                AppendLog(UiText.Get("Файлы установлены: ") + string.Join(", ", result.Products) + UiText.Get(". Резерв: ") + result.RemoteBackup);
                page = 6;
                status.Text = UiText.Get("Файлы установлены. Проверь загрузку и звук на MPC.");
            });
        }, true);
        apply.IsEnabled = savedProject;
        saved.IsCheckedChanged += (_, _) =>
        {
            savedProject = saved.IsChecked == true;
            apply.IsEnabled = savedProject;
        };
        // Visible only when an earlier install failed with a pending transaction that can be
        // restored.
        var recover = AsyncButton(UiText.Get("Восстановить прерванную установку"), async () => await Recover(pendingTransaction));
        recover.IsVisible = pendingTransaction is not null;
        return Panel(Scroll(Stack(
            Heading(UiText.Get("Всё готово к установке")),
            Text(plan.Device.Model + " · OS " + plan.Device.Firmware, 18),
            Text(summary, 16),
            Text(UiText.Get("Накопитель: ") + Path.GetFileName(plan.Drive.Mount)
                + UiText.Get("\nНеобходимо не менее ") + Size(plan.RequiredBytes)
                + UiText.Get(" с запасом для установки. Размер существующих пользовательских файлов проверяется дополнительно."), 14, true),
            Text(UiText.Get("Программа передаст файлы, сверит контрольные суммы, сохранит прежние версии и перезапустит только приложение MPC. Полное выключение инструмента не требуется."), 14, true),
            saved,
            apply,
            recover,
            Button(UiText.Get("Изменить выбор"), () => { page = screenReady ? 2 : 1; Render(); }))));
    }

    /// <summary>
    /// Ignores reports that arrive after the operation ended or after the user left the progress
    /// page. A fraction of 0 or less shows an indeterminate bar. Once the stage text equals the
    /// localized apply stage, cancellation is locked for the rest of the operation.
    /// </summary>
    private void DispatcherUpdate(InstallProgress p) => Dispatcher.UIThread.Post(() =>
    {
        if (!busy || page != 5) return;
        progress.IsIndeterminate = p.Fraction <= 0;
        progress.Value = p.Fraction * 100;
        status.Text = p.Stage + " · " + p.Detail;
        if (p.Stage == UiText.Get("Применение установки"))
        {
            canCancel = false;
            cancel.IsEnabled = false;
        }
    });

    private Control ProgressPage()
    {
        var visual = CampaignPanel(370, true);
        // The handler is attached after construction because it has to change this same button's
        // caption.
        var pause = Button(slidesPaused ? UiText.Get("Продолжить слайды") : UiText.Get("Пауза"), () => { });
        pause.Click += (_, _) =>
        {
            slidesPaused = !slidesPaused;
            pause.Content = slidesPaused ? UiText.Get("Продолжить слайды") : UiText.Get("Пауза");
        };
        // Both arrows call ChangeSlide, which toggles between the two images, so either arrow
        // shows the other slide.
        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Children = { Button("←", ChangeSlide), pause, Button("→", ChangeSlide) }
        };
        return Panel(Stack(
            visual,
            Heading(UiText.Get("Ваш новый звук уже близко")),
            Text("AB VISUAL STUDIO", 12, true),
            Text(UiText.Get("Текущий этап и реальный прогресс показаны внизу. Слайды не задерживают установку."), 14, true),
            controls));
    }

    private Control ResultPage() => Panel(Scroll(Stack(
        Hero(250),
        Heading(UiText.Get("Файлы установлены и проверены")),
        Text(string.Join("\n", result?.Products ?? Array.Empty<string>()), 18),
        Text(UiText.Get("Теперь открой External Plugins на MPC и проверь загрузку инструмента и звук. Наличие файлов ещё не подтверждает работу звукового движка."), 14, true),
        Text(UiText.Get("Прежние версии и пользовательские файлы сохранены:\n") + result?.RemoteBackup, 12, true),
        AsyncButton(UiText.Get("Открыть экран MPC на компьютере"), OpenScreen, true),
        AsyncButton(UiText.Get("Вернуть предыдущую версию"), async () => await Recover(result?.Transaction)),
        AsyncButton(UiText.Get("Сохранить журнал…"), ExportLog),
        Button(UiText.Get("Установить ещё продукты"), () =>
        {
            // Clears every piece of install state and returns to package choice while keeping the
            // device connection.
            packages.Clear(); plan = null; result = null; savedProject = false; pendingTransaction = null; page = 2; Render();
        }))));

    /// <summary>
    /// Restores a transaction on the current drive and returns to the storage page. It does nothing
    /// if there is no transaction, connection, device or drive. Without a current plan, it builds
    /// an empty one with zero required bytes, which only carries the device and drive.
    /// </summary>
    private async Task Recover(string? transaction)
    {
        if (transaction is null || remote is null || device is null || selectedDrive is null) return;
        var recoveryPlan = plan ?? new InstallPlan(device, selectedDrive, Array.Empty<VerifiedPackage>(), 0);
        if (!await Dialogs.Confirm(
                this,
                UiText.Get("Восстановить установку?"),
                UiText.Get("Сначала сохрани текущий проект MPC. Программа проверит устройство и диск, затем восстановит прежние файлы. Текущая версия с её пользовательскими файлами останется в архиве displaced. Если была прервана только передача, существующие продукты не изменятся."),
                UiText.Get("Проект сохранён · восстановить")))
            return;
        await Work(UiText.Get("Восстанавливаем прежние файлы…"), async token =>
        {
            await Task.Run(() => new Installer(remote, publisherKey).RestoreAsync(recoveryPlan, transaction, token), token);
            // The pending transaction and the recovery list are cleared because they describe the
            // state before this restore.
            pendingTransaction = null;
            result = null; savedInstallations = Array.Empty<SavedInstallation>(); page = 3;
            status.Text = UiText.Get("Восстановление завершено. Файлы текущей версии сохранены в архиве транзакции.");
            AppendLog(status.Text);
        });
    }


    /// <summary>
    /// Uses 1024-based units and picks the largest unit the value reaches. For example, 1,572,864
    /// bytes is exactly 1.5 MB and prints as 1.5 with the megabyte unit. Values below 1024 bytes
    /// still print as a fraction of a kilobyte, so 512 bytes prints as 0.5.
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => UiText.Format("{0:0.##} ГБ", bytes / 1024d / 1024 / 1024),
        >= 1024L * 1024 => UiText.Format("{0:0.##} МБ", bytes / 1024d / 1024),
        _ => UiText.Format("{0:0.#} КБ", bytes / 1024d)
    };

    /// <summary>Показывает превью продукта или текст-заглушку, если картинки нет.</summary>
    private Control ProductPreview(byte[]? png, string cacheKey)
    {
        Bitmap? source = null;
        if (png is not null)
            try
            {
                // Each key is decoded only once, scaled down to 384 pixels wide for the card.
                // Later Render calls reuse the cached bitmap.
                if (!previewImages.TryGetValue(cacheKey, out source))
                    using (var input = new MemoryStream(png))
                    {
                        source = Bitmap.DecodeToWidth(input, 384, BitmapInterpolationMode.HighQuality);
                        previewImages[cacheKey] = source;
                    }
            }
            catch (Exception e) when (e is ArgumentException or InvalidDataException or NotSupportedException or NullReferenceException)
            {
                // Invalid preview is ignored after package verification; the product remains installable.
            }
        Control image = source is null
            ? new TextBlock
            {
                Text = UiText.Get("Превью пока недоступно"), FontSize = 12, Foreground = Brushes.Gray,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new(14)
            }
            : new Image { Source = source, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
        var frame = new Border
        {
            Width = 184, Height = 116,
            Background = new SolidColorBrush(Color.Parse("#0C1114")),
            BorderBrush = new SolidColorBrush(Color.Parse("#4A5559")), BorderThickness = new(1), CornerRadius = new(8),
            Padding = new(5), Child = image
        };
        if (source is not null)
        {
            ToolTip.SetTip(frame, UiText.Get("Нажми, чтобы открыть превью"));
            // Clicking decodes the full-size image again instead of reusing the thumbnail. The
            // bitmap is disposed when the handler returns, after the modal preview closes. png is
            // non-null here because source is set only when png was given.
            frame.PointerPressed += async (_, _) =>
            {
                using var input = new MemoryStream(png!);
                using var picture = new Bitmap(input);
                var window = new Window
                {
                    Title = UiText.Get("Превью продукта"), Width = 920, Height = 640,
                    MinWidth = 400, MinHeight = 280, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Icon = Icon,
                    Content = new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#0C1114")), Padding = new(16),
                        Child = new Image { Source = picture, Stretch = Avalonia.Media.Stretch.Uniform }
                    }
                };
                await window.ShowDialog(this);
            };
        }
        return frame;
    }

    private static Control ProductCard(Control preview, Control details)
    {
        var row = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 18 };
        row.Children.Add(preview);
        Grid.SetColumn(details, 1);
        row.Children.Add(details);
        return Panel(row);
    }

    /// <summary>
    /// Switches to the installed page. When connected, the page is drawn by the Render calls inside
    /// Work during the refresh. Otherwise it is drawn directly and shows a connect prompt.
    /// </summary>
    private async Task ShowInstalled()
    {
        page = 7;
        if (remote is null || device is null)
        {
            Render();
            return;
        }
        await RefreshInstalled();
    }

    private async Task RefreshInstalled()
    {
        await Work(UiText.Get("Читаем установленные продукты MPC…"), async token =>
        {
            if (remote is null || device is null) return;
            // Clearing before the read means a failed read leaves an empty list, with no read
            // time, instead of the previous device's products.
            installedProducts = Array.Empty<InstalledProduct>();
            inventoryReadAt = null;
            installedProducts = await new InstalledInventory(remote, publisherKey).ReadAsync(device, token);
            inventoryReadAt = DateTimeOffset.UtcNow;
            // The remembered local preview folders are rescanned so native artwork is applied to
            // the newly read products.
            await ApplyLocalPreviews(token, true);
            status.Text = UiText.Format("Найдено установленных продуктов: {0}.", installedProducts.Count);
        });
    }

    /// <summary>
    /// Shows the inventory with filters. The card list is rebuilt in place by ShowProducts rather
    /// than by Render, so typing in the search box keeps its focus and text.
    /// </summary>
    private Control InstalledPage()
    {
        if (remote is null || device is null) return Panel(Stack(
            Heading(UiText.Get("Установленные продукты")),
            Text(UiText.Get("Подключи MPC, чтобы увидеть установленные продукты и их накопители."), 14, true),
            Button(UiText.Get("Подключение"), () => { page = 0; Render(); }, true)));
        var list = new StackPanel { Spacing = 12 };
        var count = Text("", 12, true);
        count.Name = "InstalledResultCount";
        // Lists where a declared dependency is installed, using only managed library entries with
        // the same id, for example "id: path1; path2".
        string Library(Dependency dep)
        {
            var locations = installedProducts.Where(p => p.Managed && p.ProductId == dep.Id && p.Kind == "library").ToArray();
            return dep.Id + ": " + (locations.Length == 0
                ? UiText.Get("расположение не подтверждено")
                : string.Join("; ", locations.Select(p => p.Path)));
        }
        void ShowProducts()
        {
            list.Children.Clear();
            var filtered = installedProducts.Where(p =>
                (installedKindFilter == "all" || p.Kind == installedKindFilter)
                && p.Name.Contains(installedSearch, StringComparison.OrdinalIgnoreCase)).ToArray();
            count.Text = UiText.Format(
                "Показано: {0} из {1} продуктов.",
                filtered.Length,
                installedProducts.Count);
            foreach (var item in filtered)
            {
                // A selected package counts as this product only when id, version and kind are
                // equal and the installed path equals the drive mount plus the planner's
                // destination for that manifest.
                var matching = packages.Select(p => p.Package).OfType<VerifiedPackage>().FirstOrDefault(p =>
                    p.Manifest.Id == item.ProductId && p.Manifest.Version == item.Version && p.Manifest.Kind == item.Kind && item.Path == item.Drive.Mount + "/" + InstallPlanner.Destination(p.Manifest));
                // Signed artwork from the matching package replaces the installed preview, unless
                // the installed preview already comes from a signed package.
                var previewFromPackage = item.PreviewKind != "signed-package" && matching?.PreviewPng is not null;
                var artwork = previewFromPackage ? matching!.PreviewPng : item.PreviewPng;
                // The cache key includes the preview hash when the preview is read from the
                // device, so changed artwork is decoded again instead of reusing a stale bitmap.
                var artworkKey = previewFromPackage ? matching!.ArchiveHash : item.PreviewPng is null ? item.Path : item.Path + ":" + item.PreviewHash;
                var available = InstalledUpdates.Find(item, packages.Select(p => p.Package).OfType<VerifiedPackage>());
                var title = Text(item.Name, 18); title.FontWeight = FontWeight.SemiBold;
                var text = new StackPanel { Spacing = 5 };
                text.Children.Add(Text(UiText.Get("Версия: ") + (item.Version ?? UiText.Get("неизвестно")) + " · " + (item.Managed ? UiText.Get("Под управлением AB Install Manager") : UiText.Get("Старая / сторонняя установка — не управляется")), 12, true));
                text.Children.Add(Text(UiText.Get("Установлено: ") + FormatDate(item.Dates?.FirstInstalledUtc) + UiText.Get(" · Обновлено: ") + FormatDate(item.Dates?.UpdatedUtc), 12, true));
                text.Children.Add(Text(UiText.Get("Занято на диске: ") + (item.OccupiedBytes is { } occupied ? Size(occupied) : UiText.Get("неизвестно")), 12, true));
                text.Children.Add(Text(UiText.Get("Папка установки: ") + item.Path, 12, true));
                var libraries = item.Manifest?.Dependencies.Select(Library).ToArray() ?? Array.Empty<string>();
                text.Children.Add(Text(UiText.Get("Библиотеки по манифесту: ") + (libraries.Length == 0 ? UiText.Get("не объявлены") : string.Join("\n", libraries)), 12, true));
                text.Children.Add(Text(UiText.Get("Связанные папки (ссылки): ") + (item.ObservedLinks.Count == 0 ? UiText.Get("не обнаружены") : string.Join("\n", item.ObservedLinks)), 12, true));
                if (item.Dates is not null)
                    text.Children.Add(Text(UiText.Get("Даты записаны менеджером по часам компьютера (UTC)."), 11, true));
                // The last argument mutes the text only when no update is available, so an
                // available update stands out.
                var update = Text(available is not null
                    ? UiText.Get("Доступно локальное обновление: ") + available.Manifest.Version
                    : item.Managed
                        ? UiText.Get("Более новый проверенный локальный пакет не выбран.")
                        : UiText.Get("Обновление требует отдельной проверки старой установки."), 12, available is null);
                if (artwork is not null) text.Children.Add(Text(item.PreviewKind == "local-native-skin" && !previewFromPackage
                    ? UiText.Get("Оформление из локального native-пакета · статичное превью")
                    : UiText.Get("Подписанное превью пакета"), 11, true));
                var details = Stack(title, text, update);
                if (available is not null)
                    details.Children.Add(AsyncButton(UiText.Get("Обновить сейчас"), () => PrepareLocalUpdate(item, available), true));
                list.Children.Add(ProductCard(ProductPreview(artwork, artworkKey), details));
            }
            // The no-match message is shown only when products exist. An empty inventory gets its
            // own message after ShowProducts.
            if (filtered.Length == 0 && installedProducts.Count > 0)
                list.Children.Add(Text(UiText.Get("По этому фильтру продукты не найдены."), 14, true));
        }
        var kinds = new[]
        {
            new InstalledKind("plugin", UiText.Get("Плагины")),
            new InstalledKind("all", UiText.Get("Все продукты")),
            new InstalledKind("library", UiText.Get("Библиотеки")),
            new InstalledKind("expansion", UiText.Get("Экспеншены"))
        };
        var typeFilter = new ComboBox
        {
            Name = "InstalledKindFilter",
            ItemsSource = kinds,
            SelectedIndex = Array.FindIndex(kinds, k => k.Kind == installedKindFilter),
            MinWidth = 200
        };
        var search = new TextBox
        {
            Name = "InstalledNameSearch",
            Text = installedSearch,
            Watermark = UiText.Get("Поиск по названию…")
        };
        typeFilter.SelectionChanged += (_, _) =>
        {
            // A missing selection falls back to plugins, the same default as the field.
            installedKindFilter = (typeFilter.SelectedItem as InstalledKind)?.Kind ?? "plugin";
            ShowProducts();
        };
        search.TextChanged += (_, _) =>
        {
            installedSearch = search.Text ?? "";
            ShowProducts();
        };
        var filters = new Grid
        {
            ColumnDefinitions = new("Auto,*"),
            ColumnSpacing = 12
        };
        filters.Children.Add(typeFilter);
        Grid.SetColumn(search, 1);
        filters.Children.Add(search);
        ShowProducts();
        if (installedProducts.Count == 0) list.Children.Add(Text(inventoryReadAt is null
            ? UiText.Get("Обнови список, чтобы прочитать каталог MPC.")
            : UiText.Get("В известных папках этого MPC продукты не найдены."), 14, true));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(AsyncButton(UiText.Get("Обновить список"), RefreshInstalled));
        actions.Children.Add(Button(UiText.Get("Выбрать пакеты обновлений…"), () => { page = 2; Render(); }));
        // The read time is converted to local time and formatted as a short date and time in the
        // interface language's culture.
        string read = inventoryReadAt is { } value ? UiText.Get("Каталог прочитан: ") + value.ToLocalTime().ToString("g", CultureInfo.GetCultureInfo(UiText.Language)) : "";
        return Panel(Scroll(Stack(
            Heading(UiText.Get("Установленные продукты")),
            Text(device.Model + " · " + read, 12, true),
            Text(UiText.Get("Публичный каталог обновлений пока не подключён. Статус сравнивается только с выбранными и проверенными пакетами на этом компьютере."), 13, true),
            actions,
            LocalPreviewControls(),
            filters,
            count,
            list)));
    }

    /// <summary>
    /// Always prints UTC in a fixed format, regardless of the interface language, for example
    /// "2000-01-02 03:04:05 UTC".
    /// </summary>
    private static string FormatDate(DateTimeOffset? value) =>
        value?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? UiText.Get("неизвестно");

    /// <summary>
    /// Prepares an update of one installed product from a selected package. It probes the device
    /// again, verifies the archive from disk again and builds a plan aimed at the product's own
    /// drive, then opens the review page.
    /// </summary>
    private async Task PrepareLocalUpdate(InstalledProduct item, VerifiedPackage candidate)
    {
        if (!screenReady)
        {
            page = 1;
            status.Text = UiText.Get("Сначала подключим экран и кнопки MPC. Затем выберем плагины и приложения.");
            Render();
            return;
        }
        await Work(UiText.Get("Проверяем локальное обновление…"), async token =>
        {
            var (current, currentDrives) = await remote!.ProbeAsync(token);
            PackageVerifier.Require(current == device, UiText.Get("Устройство изменилось. Подключись заново."));
            var verified = await Task.Run(() => PackageVerifier.Verify(candidate.Archive, publisherKey, token), token);
            // The hash is compared with the one from the earlier verification, so a file replaced
            // after it was picked is rejected.
            PackageVerifier.Require(verified.ArchiveHash == candidate.ArchiveHash, UiText.Get("Пакет изменился после выбора. Выбери его заново."));
            plan = InstalledUpdates.Plan(device!, item, verified, currentDrives);
            drives = currentDrives;
            selectedDrive = plan.Drive;
            // The project confirmation is cleared so the review page asks for it again before this
            // update.
            savedProject = false;
            result = null;
            // Only the package being updated stays selected, so later steps do not install the
            // other choices.
            foreach (var choice in packages)
                choice.Selected = choice.Package?.ArchiveHash == verified.ArchiveHash;
            page = 4;
            status.Text = UiText.Get("Проверь обновление. Исходный накопитель сохранён; установка начнётся после подтверждения проекта.");
        });
    }

    private void ChangeSlide()
    {
        // Toggles the index between 0 and 1, since there are exactly two campaign images.
        slideIndex = 1 - slideIndex;
        if (slideImage is not null)
            slideImage.Source = slideIndex == 0 ? campaign : campaign2;
    }

    private IReadOnlyList<DeviceProfile> LoadProfiles()
    {
        try
        {
            return profiles.Load();
        }
        catch (Exception e)
        {
            status.Text = UiText.Get("Не удалось прочитать список MPC: ") + e.Message;
            return Array.Empty<DeviceProfile>();
        }
    }

    /// <summary>
    /// Copies a profile into the connection fields. The stored SSH password is read only when the
    /// profile remembers it. Any failure reading the secret store leaves the password empty instead
    /// of failing the selection.
    /// </summary>
    private void Select(DeviceProfile p)
    {
        selectedProfile = p;
        host = p.Host;
        port = p.Port;
        deviceName = p.Name;
        remember = p.RememberPassword;
        keyFile = p.KeyPath ?? "";
        try
        {
            password = p.RememberPassword ? Secrets.Get(p.Id, "ssh") ?? "" : "";
        }
        catch
        {
            password = "";
        }
    }

    /// <summary>
    /// Rebuilds the navigation and the current page from the fields and refreshes localized chrome
    /// text. Every state change ends with a call here, and Work calls it at start and end so the
    /// enabled state follows busy.
    /// </summary>
    private void Render()
    {
        settingsButton.Content = UiText.Get("Настройки");
        settingsButton.IsEnabled = !busy;
        headerCaption.Text = UiText.Get("AB VISUAL STUDIO  ·  УСТАНОВКА НА MPC");
        sideCaption.Text = UiText.Get("ВАШ MPC. ВАШИ ИНСТРУМЕНТЫ.");
        sideProducts.Text = UiText.Get("ПЛАГИНЫ  ·  СИНТЕЗАТОРЫ\nБИБЛИОТЕКИ  ·  ЭКСПЕНШЕНЫ");
        cancel.Content = UiText.Get("Отмена");
        navigation.Children.Clear();
        string[] steps =
        {
            UiText.Get("Подключение"), UiText.Get("Экран MPC"), UiText.Get("Выбор продуктов"),
            UiText.Get("Накопитель"), UiText.Get("Установка")
        };
        for (var i = 0; i < steps.Length; i++)
        {
            var target = i;
            var step = Button($"{i + 1:00}   {steps[i]}", () => { page = target; Render(); });
            step.Classes.Add("step");
            // Pages past 4 count as the last step, so the result page highlights step 5. The
            // installed page, 7, highlights no wizard step.
            if (page != 7 && Math.Min(page, 4) == i) step.Classes.Add("current");
            // A step is reachable only when it is at or before the current step. Steps 3 to 5 also
            // need the screen to be ready. For example, on page 3 with screenReady false, only
            // steps 1 and 2 are enabled.
            step.IsEnabled = !busy && i <= Math.Min(page, 4) && (i < 2 || screenReady);
            navigation.Children.Add(step);
        }
        var installed = AsyncButton(UiText.Get("Установленные продукты"), ShowInstalled);
        installed.Classes.Add("step");
        if (page == 7) installed.Classes.Add("current");
        installed.IsEnabled = !busy;
        navigation.Children.Add(installed);
        pageHost.Content = page switch
        {
            0 => ConnectionPage(),
            1 => PreparationPage(),
            2 => PackagesPage(),
            3 => StoragePage(),
            4 => ReviewPage(),
            5 => ProgressPage(),
            7 => InstalledPage(),
            _ => ResultPage()
        };
        // During an install, page 5 stays enabled so the slide buttons keep working, while other
        // pages are locked.
        pageHost.IsEnabled = !busy || page == 5;
        cancel.IsVisible = busy;
        cancel.IsEnabled = canCancel;
    }

    /// <summary>
    /// Runs one cancellable operation at a time and silently ignores calls while another is
    /// running. Exceptions, cancellation included, are turned into a status message and a log line.
    /// The finally block always resets busy, disposes the token source and re-renders, even on
    /// failure.
    /// </summary>
    private async Task Work(string label, Func<CancellationToken, Task> action)
    {
        if (busy) return;
        busy = true;
        canCancel = true;
        operation = new CancellationTokenSource();
        status.Text = label;
        progress.IsIndeterminate = true;
        Render();
        try
        {
            await action(operation.Token);
        }
        catch (Exception e)
        {
            // Keeps the transaction id of an install that stopped midway, so the review page can
            // offer recovery.
            if (e is InstallPendingException pending) pendingTransaction = pending.Transaction;
            var message = RemoteDevice.Explain(e);
            status.Text = message;
            AppendLog(message);
            // A failed install leaves the progress page and returns to review.
            if (page == 5) page = 4;
        }
        finally
        {
            busy = false;
            operation?.Dispose();
            operation = null;
            progress.IsIndeterminate = false;
            Render();
        }
    }

    /// <summary>
    /// Appends a timestamped line, drops the oldest once there are more than 200 lines, and
    /// rewrites the whole session file each time.
    /// </summary>
    private void AppendLog(string line)
    {
        log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
        if (log.Count > 200) log.RemoveAt(0);
        try
        {
            File.WriteAllLines(Path.Combine(dataPath, "last-session.log"), log);
        }
        catch
        {
            // The session log is optional.
        }
    }

    private void Browse(string url)
    {
        try
        {
            // Shell execution lets the operating system open the address in the default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            status.Text = e.Message;
        }
    }

    private async Task OpenScreen()
    {
        try
        {
            await DesktopCompanion.OpenAsync();
            status.Text = UiText.Get("Запрос открытия IXVALOR Screen отправлен на этом компьютере.");
        }
        catch (Exception e)
        {
            status.Text = e.Message;
        }
    }

    private async Task ExportLog()
    {
        // A cancelled save dialog returns null, and nothing is written.
        var file = await StorageProvider.SaveFilePickerAsync(new()
        {
            Title = UiText.Get("Сохранить журнал установки"),
            SuggestedFileName = "IXVALOR-Install-Manager.log"
        });
        if (file is null) return;
        await using var output = await file.OpenWriteAsync();
        using var writer = new StreamWriter(output);
        await writer.WriteAsync(string.Join(Environment.NewLine, log));
    }

    /// <summary>
    /// Line height scales with font size, for example 14 gives 21. A muted block gets the "muted"
    /// style class.
    /// </summary>
    private static TextBlock Text(string text, double size = 14, bool muted = false)
    {
        var block = new TextBlock
        {
            Text = text, FontSize = size, TextWrapping = Avalonia.Media.TextWrapping.Wrap, LineHeight = size * 1.5
        };
        if (muted) block.Classes.Add("muted");
        return block;
    }

    private static TextBlock Heading(string text)
    {
        var block = Text(text, 27);
        block.FontWeight = FontWeight.SemiBold;
        return block;
    }

    private static Button Button(string text, Action action, bool primary = false)
    {
        var button = new Button { Content = text };
        if (primary) button.Classes.Add("primary");
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The handler awaits the action, so exceptions not caught by the action surface on the UI
    /// thread. Actions that use Work are already covered by its handler.
    /// </summary>
    private static Button AsyncButton(string text, Func<Task> action, bool primary = false)
    {
        var button = new Button { Content = text };
        if (primary) button.Classes.Add("primary");
        button.Click += async (_, _) => await action();
        return button;
    }

    private static StackPanel Stack(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 14 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static Border Panel(Control content) => new()
    {
        Background = new SolidColorBrush(Color.Parse("#1C2428")),
        BorderBrush = new SolidColorBrush(Color.Parse("#465155")),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(24),
        Child = content
    };

    /// <summary>
    /// Horizontal scrolling is disabled, so wrapped text is measured to the available width instead
    /// of growing sideways.
    /// </summary>
    private static ScrollViewer Scroll(Control content) => new()
    {
        Content = content,
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
    };

    /// <summary>
    /// Lays out art, logo and text on a fixed 1672 by 941 stage and scales it with a Viewbox to the
    /// requested height. For example, 370 scales by about 0.393, so the panel is about 657 wide. In
    /// slideshow mode the image is stored so ChangeSlide can swap it.
    /// </summary>
    private Control CampaignPanel(double height, bool slideshow = false)
    {
        var image = new Image
        {
            Source = slideshow && slideIndex != 0 ? campaign2 : campaign,
            Stretch = Avalonia.Media.Stretch.Uniform, Width = 1672, Height = 941
        };
        if (slideshow) slideImage = image;
        var stage = new Grid { Width = 1672, Height = 941 };
        stage.Children.Add(image);
        var overlay = new Canvas { Width = 1672, Height = 941, IsHitTestVisible = false };
        var mark = new Image { Source = companyMark, Width = 200, Height = 200 };
        Canvas.SetLeft(mark, 64);
        Canvas.SetTop(mark, 90);
        overlay.Children.Add(mark);
        var name = new TextBlock
        {
            Text = "AB VISUAL\nSTUDIO", FontSize = 65, FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White, LineHeight = 77
        };
        Canvas.SetLeft(name, 64);
        Canvas.SetTop(name, 340);
        overlay.Children.Add(name);
        var site = new TextBlock
        {
            Text = "prinovia.com", FontSize = 38,
            Foreground = new SolidColorBrush(Color.Parse("#D8E5E8"))
        };
        Canvas.SetLeft(site, 64);
        Canvas.SetTop(site, 810);
        overlay.Children.Add(site);
        stage.Children.Add(overlay);
        return new Border
        {
            CornerRadius = new CornerRadius(11),
            ClipToBounds = true,
            Child = new Viewbox { Stretch = Avalonia.Media.Stretch.Uniform, Height = height, Child = stage }
        };
    }

    private Control Hero(double height = 210) => CampaignPanel(height);

    /// <summary>
    /// Preview data is scoped to the data folder, the selected profile and the device identity.
    /// Without a profile or device there is no cache, and the preview features do nothing.
    /// </summary>
    private NativePreviewCache? PreviewCache() =>
        selectedProfile is null || device is null
            ? null
            : new NativePreviewCache(NativePreviewCache.Scope(dataPath, selectedProfile.Id, device.Identity));

    private async Task ApplyLocalPreviews(CancellationToken token, bool rescan)
    {
        var cache = PreviewCache();
        if (cache is null) return;
        // With rescan, each remembered folder that still exists is imported again, one at a time
        // on the thread pool, before the cache artwork is applied to every product.
        if (rescan)
            foreach (var root in cache.Roots().Where(Directory.Exists))
                await Task.Run(() => cache.Import(root, installedProducts, SkinArtworkRenderer.Render, token), token);
        installedProducts = installedProducts.Select(cache.Apply).ToArray();
    }

    private async Task ChoosePreviewRoot()
    {
        var cache = PreviewCache();
        if (cache is null) return;
        var folders = await StorageProvider.OpenFolderPickerAsync(new()
        {
            Title = UiText.Get("Папка с native-пакетами плагинов"),
            AllowMultiple = false
        });
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } root) return;
        await Work(UiText.Get("Ищем реальные панели в локальных пакетах…"), async token =>
        {
            var imported = await Task.Run(() => cache.Import(root, installedProducts, SkinArtworkRenderer.Render, token), token);
            // The folder is remembered only after its import succeeds, so a failed import does not
            // add it to later rescans.
            cache.Remember(root);
            installedProducts = installedProducts.Select(cache.Apply).ToArray();
            status.Text = UiText.Format("Локальных превью добавлено: {0}. Точных совпадений пакетов: {1}.", imported.Imported, imported.Matched);
        });
    }

    private Control LocalPreviewControls()
    {
        var roots = PreviewCache()?.Roots() ?? Array.Empty<string>();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                AsyncButton(UiText.Get("Выбрать папку с native-пакетами…"), ChoosePreviewRoot),
                AsyncButton(UiText.Get("Обновить локальные превью"), () => Work(
                    UiText.Get("Проверяем выбранные папки превью…"),
                    async token =>
                    {
                        await ApplyLocalPreviews(token, true);
                        status.Text = UiText.Get("Локальные превью проверены.");
                    }))
            }
        };
        var note = Text(roots.Count == 0
            ? UiText.Get("Выбери папку с локальными native-пакетами. Установленные старые плагины получат превью только при точном совпадении ID и версии.")
            : UiText.Format("Сохранённых папок этого MPC: {0}.", roots.Count), 11, true);
        // The tooltip lists the full paths of the remembered folders.
        if (roots.Count > 0) ToolTip.SetTip(note, string.Join("\n", roots));
        return Stack(buttons, note);
    }

    private Control PreparationPage()
    {
        var ready = new CheckBox
        {
            Content = UiText.Get("Я включил Enable Enhancements и External Plugin Support"),
            IsChecked = enhancements
        };
        // Disabled until the user confirms the enhancement switches, because the code cannot read
        // those switches remotely.
        var next = AsyncButton(UiText.Get("Установить и включить экран →"), SetupScreenAsync, true);
        next.IsEnabled = enhancements;
        ready.IsCheckedChanged += (_, _) =>
        {
            enhancements = ready.IsChecked == true;
            next.IsEnabled = enhancements;
        };
        var screen = DesktopCompanion.Find();
        return Panel(Scroll(Stack(
            Heading(UiText.Get("Подготовьте MPC")),
            Text(device?.Model + "  ·  MPC OS " + device?.Firmware, 18),
            Text(UiText.Get("● Сеть и доступ SSH проверены")),
            Text(UiText.Get("1. На MPC: Menu → Preferences → Enhancements."), 16),
            Text(UiText.Get("2. Включи Enable Enhancements и External Plugin Support."), 16),
            Text(UiText.Get("Эти переключатели не читаются удалённо. Ниже — твоё подтверждение, а не автоматическая проверка."), 13, true),
            ready,
            Text(UiText.Get("Сначала подключим экран и кнопки MPC. Затем выберем плагины и приложения."), 15),
            Text(screen is null ? UiText.Get("Экран на этом компьютере пока не найден.") : UiText.Get("Экран найден: ") + screen, 12, true),
            Button(UiText.Get("Инструкция Akai ↗"), () => Browse("https://cdn.inmusicbrands.com/Software/MPC/MOPN4PCOPEN/MPC%203.10.1%20-%20Release%20Notes.pdf")),
            Text(UiText.Get("Прошивку и штатные активации выполняет владелец на MPC. Программа не меняет настройки без твоего действия."), 12, true),
            Button(UiText.Get("Накопители и восстановление прежних установок"), () => { page = 3; Render(); }),
            next)));
    }

    /// <summary>
    /// Sets up the remote control bridge and opens the desktop screen, then moves on to package
    /// choice. Connection, device and profile are required, and the work runs inside Work.
    /// </summary>
    private async Task SetupScreenAsync()
    {
        if (remote is null || device is null || selectedProfile is null) return;
        try
        {
            await Work(UiText.Get("Подключаем IXVALOR Screen…"), async token =>
            {
                // The remote and profile are captured before the confirmation dialog, so a
                // reconnect during the dialog can be detected and stops the setup.
                var activeRemote = remote;
                var activeProfile = selectedProfile;
                var bridge = new ScreenBridge(activeRemote!);
                var check = await bridge.InspectAsync(token);
                if (!check.Ready && !await Dialogs.Confirm(
                        this,
                        UiText.Get("Подключить экран MPC?"),
                        UiText.Get("Сохрани проект на MPC. Менеджер установит мост управления и перезапустит приложение MPC. После проверки откроется IXVALOR Screen."),
                        UiText.Get("Проект сохранён · продолжить")))
                    return;
                PackageVerifier.Require(ReferenceEquals(activeRemote, remote) && activeProfile == selectedProfile, "MPC connection changed during Screen setup.");
                try
                {
                    await DesktopCompanion.EnsureInstalledAsync(token);
                    if (!check.Ready)
                    {
                        // Once the bridge install starts, cancellation is locked so the device is
                        // not left with a partly installed bridge.
                        canCancel = false;
                        cancel.IsEnabled = false;
                        await bridge.InstallAsync(Art.Bytes("ScreenControls-armv7.so"), token);
                    }
                    await OpenConnectedScreenAsync(token);
                    // The companion upgrade is committed only after the screen has acknowledged
                    // the connection. Any failure rolls it back before the error reaches Work.
                    DesktopCompanion.CompleteUpgrade();
                    screenReady = true;
                    AppendLog(UiText.Get("Экран и мост управления готовы."));
                    page = 2;
                    status.Text = UiText.Get("Экран открыт. Теперь выбери продукты.");
                }
                catch
                {
                    DesktopCompanion.RestoreUpgrade();
                    throw;
                }
            });
        }
        catch (Exception e)
        {
            DesktopCompanion.RestoreUpgrade();
            status.Text = RemoteDevice.Explain(e);
        }
    }

    /// <summary>
    /// Passes the connection details to the desktop screen app through a single-use file and waits
    /// for its acknowledgement. The file holds the profile, the host key and the connected
    /// password. It is created under a unique name and deleted together with its acknowledgement
    /// when the method ends, whether it succeeds or fails.
    /// </summary>
    private async Task OpenConnectedScreenAsync(CancellationToken token)
    {
        var screen = DesktopCompanion.Find() ?? throw new IOException(UiText.Get("Экран на этом компьютере пока не найден."));
        var root = Path.Combine(dataPath, "screen-handoff");
        Directory.CreateDirectory(root);
        // On Unix systems the folder, and below the file, are limited to the owning user.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Removes handoff files older than one hour that an earlier run left behind.
        foreach (var old in Directory.EnumerateFiles(root, "connection-*.json"))
            if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddHours(-1)) File.Delete(old);

        var path = Path.Combine(root, "connection-" + Guid.NewGuid().ToString("N") + ".json");
        var request = new { Version = 1, Profile = selectedProfile, HostPublicKey = remote!.HostPublicKey, Password = connectedPassword };
        try
        {
            // CreateNew fails rather than overwrite an existing file with the same name.
            await using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                await JsonSerializer.SerializeAsync(stream, request, PackageVerifier.Json, token);
            }
            if (OperatingSystem.IsMacOS())
            {
                var launch = new System.Diagnostics.ProcessStartInfo("/usr/bin/open");
                // The -n flag starts a new instance. The arguments after --args go to the app, and
                // the exit code of open only shows whether the launch succeeded.
                foreach (var argument in new[] { "-n", screen, "--args", "--manager-connection", path })
                    launch.ArgumentList.Add(argument);
                using var opener = System.Diagnostics.Process.Start(launch)
                    ?? throw new IOException("Could not open IXVALOR Screen.");
                await opener.WaitForExitAsync(token);
                if (opener.ExitCode != 0) throw new IOException("IXVALOR Screen launch failed.");
            }
            else
            {
                var launch = new System.Diagnostics.ProcessStartInfo(Path.Combine(screen, "IXVALOR.Screen.exe")) { UseShellExecute = false };
                launch.ArgumentList.Add("--manager-connection");
                launch.ArgumentList.Add(path);
                using var opener = System.Diagnostics.Process.Start(launch)
                    ?? throw new IOException("Could not open IXVALOR Screen.");
            }
            // Polls for the acknowledgement file up to 120 times at 250 ms intervals, about 30
            // seconds in all. A "connected" status returns. Any other status throws its error
            // text, or a generic one.
            for (var attempt = 0; attempt < 120; attempt++)
            {
                if (File.Exists(path + ".ack"))
                {
                    using var ack = JsonDocument.Parse(await File.ReadAllTextAsync(path + ".ack", token));
                    if (ack.RootElement.GetProperty("status").GetString() == "connected")
                        return;
                    throw new IOException(ack.RootElement.TryGetProperty("error", out var message)
                        ? message.GetString()
                        : "IXVALOR Screen connection failed.");
                }
                await Task.Delay(250, token);
            }
            throw new IOException(UiText.Get("IXVALOR Screen не принял подключение. Обнови экран и повтори."));
        }
        finally
        {
            try { if (File.Exists(path)) File.Delete(path); }
            finally { if (File.Exists(path + ".ack")) File.Delete(path + ".ack"); }
        }
    }

    private string LanguagePath => Path.Combine(dataPath, "language.txt");

    /// <summary>
    /// Reads the saved preference and ignores values UiText does not accept. Read failures keep the
    /// default "system", which is applied either way.
    /// </summary>
    private void LoadLanguage()
    {
        try
        {
            if (File.Exists(LanguagePath))
            {
                var saved = File.ReadAllText(LanguagePath).Trim();
                if (UiText.IsPreference(saved)) languagePreference = saved;
            }
        }
        catch (IOException)
        {
            // A user can change language later; startup must not fail.
        }
        catch (UnauthorizedAccessException)
        {
            // Keep the conservative default if the preference cannot be read.
        }
        UiText.Apply(languagePreference);
    }

    private async Task ShowSettingsAsync()
    {
        var options = new[]
        {
            new LanguageOption("system", UiText.Get("Язык системы")),
            new LanguageOption("ru", "Русский"),
            new LanguageOption("en", "English"),
            new LanguageOption("es", "Español")
        };
        var selector = new ComboBox
        {
            ItemsSource = options,
            SelectedIndex = Array.FindIndex(options, option => option.Code == languagePreference),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var title = UiText.Get("Настройки");
        var dialog = new Window
        {
            Title = title, Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = Icon
        };
        var cancelButton = Button(UiText.Get("Отмена"), () => dialog.Close());
        // The dialog result is the chosen code, or null on cancel, and null leaves everything
        // unchanged.
        var apply = Button(UiText.Get("Применить"), () => dialog.Close(selector.SelectedItem is LanguageOption option ? option.Code : null), true);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children = { cancelButton, apply }
        };
        dialog.Content = Stack(Heading(title), Text(UiText.Get("Язык интерфейса"), 14), selector, actions);
        ((StackPanel)dialog.Content!).Margin = new Thickness(26);

        var chosen = await dialog.ShowDialog<string?>(this);
        if (chosen is null || chosen == languagePreference) return;
        // The new value is written to a temporary file and moved over the old one, so the
        // preference file is replaced in one step. The finally block removes the temporary file if
        // the move did not happen.
        var temporaryPath = LanguagePath + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporaryPath, chosen + Environment.NewLine);
            File.Move(temporaryPath, LanguagePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            status.Text = UiText.Get("Не удалось сохранить язык.") + " " + e.Message;
            return;
        }
        finally
        {
            if (File.Exists(temporaryPath))
                try { File.Delete(temporaryPath); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        languagePreference = chosen;
        UiText.Apply(chosen);
        // The status line is rebuilt in the new language, and Render then re-localizes the
        // navigation and the current page.
        status.Text = device is null
            ? UiText.Get("Готов к подключению")
            : UiText.Format("Подключён {0} · MPC OS {1}", device.Model, device.Firmware);
        Render();
    }

    /// <summary>
    /// ToString supplies the text the ComboBox shows. One of Profile or Discovered is set, or
    /// neither for manual entry.
    /// </summary>
    private sealed record DeviceChoice(DeviceProfile? Profile, DiscoveredMpc? Discovered, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record DriveChoice(DriveInfo Drive)
    {
        public override string ToString() =>
            Path.GetFileName(Drive.Mount) + " · " + Size(Drive.FreeBytes) + UiText.Get(" свободно")
            + (Drive.Writable ? "" : UiText.Get(" · только чтение"));
    }

    private sealed record InstalledKind(string Kind, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// A mutable class, because the Selected flag is toggled by the checkbox and by
    /// PrepareLocalUpdate after creation.
    /// </summary>
    private sealed class PackageChoice
    {
        public VerifiedPackage? Package;
        public string FileName;
        public string Error;
        public bool Selected;

        public PackageChoice(VerifiedPackage? package, string fileName, string error)
        {
            Package = package;
            FileName = fileName;
            Error = error;
            // Verified packages start selected, except optional promo packages. Failed files can
            // never be selected.
            Selected = package is not null && package.Manifest.Kind != "promo";
        }
    }

    private sealed record LanguageOption(string Code, string Label)
    {
        public override string ToString() => Label;
    }
}
