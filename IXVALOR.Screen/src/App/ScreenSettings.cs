/*
 * Keeps the interface language preference. Load reads a code from a text file in the per-user
 * local data folder, keeps it only if UiText.IsPreference accepts it, and applies it. Until Load
 * runs, the cached preference stays "system" and nothing has been applied. CreateButton opens a
 * modal selector and runs the caller's refresh only after a different language has been saved and
 * applied. ScreenText adds English and Spanish texts for Russian source strings and passes any
 * string it lacks on to UiText.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace IXVALOR.App;

internal static class ScreenSettings
{
    /// <summary>
    /// Fixed subfolder of LocalApplicationData; Save creates it when needed, and Load just finds no
    /// file if it is absent.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PrinoVia","MPC Screen");
    /// <summary>
    /// Cached language code. It changes only in Load after validation or in the apply handler after
    /// a successful save, and ShowAsync compares choices against it.
    /// </summary>
    static string preference="system";
    static string LanguagePath => Path.Combine(DataDirectory,"language.txt");

    public static void Load()
    {
        // Trim strips the newline that Save appends. Unrecognised contents and IO or access errors
        // are ignored, so startup keeps the current preference.
        try { if (File.Exists(LanguagePath)) { var value=File.ReadAllText(LanguagePath).Trim(); if (IXVALOR.Core.UiText.IsPreference(value)) preference=value; } }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        // Runs even when the file is missing or invalid, so the default "system" is applied too.
        IXVALOR.Core.UiText.Apply(preference);
    }

    public static Button CreateButton(Window owner,Action refresh)
    {
        var button=new Button{VerticalAlignment=VerticalAlignment.Center};
        // Refresh runs only on a true result; cancel, an unchanged choice or no selection all
        // yield false.
        button.Click+=async(_, _)=>{ if(await ShowAsync(owner)) refresh(); };
        return button;
    }

    static Task<bool> ShowAsync(Window owner)
    {
        // Only the "system" label goes through UiText; the language names are fixed literals.
        LanguageOption[] options={new("system",IXVALOR.Core.UiText.Get("Язык системы")),new("ru","Русский"),new("en","English"),new("es","Español")};
        string fieldLabel=IXVALOR.Core.UiText.Get("Язык интерфейса");
        // If preference matches no code, FindIndex returns -1 and nothing is selected; pressing
        // apply then closes with false.
        var selector=new ComboBox{ItemsSource=options,SelectedIndex=Array.FindIndex(options,option=>option.Code==preference),HorizontalAlignment=HorizontalAlignment.Stretch};
        // The visible label is a separate TextBlock, so the combo box gets its accessible name set
        // directly.
        AutomationProperties.SetName(selector,fieldLabel);
        string title=IXVALOR.Core.UiText.Get("Настройки");
        var dialog=new Window{Width=420,SizeToContent=SizeToContent.Height,CanResize=false,Title=title,WindowStartupLocation=WindowStartupLocation.CenterOwner,Icon=owner.Icon};
        var cancel=new Button{Content=IXVALOR.Core.UiText.Get("Отмена")};
        var apply=new Button{Content=IXVALOR.Core.UiText.Get("Применить")};apply.Classes.Add("primary");
        // Hidden until a save fails; the dialog then stays open with the message so the user can
        // retry or cancel.
        var error=new TextBlock{IsVisible=false,TextWrapping=TextWrapping.Wrap};
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Spacing=10,Children={cancel,apply}};
        dialog.Content=new StackPanel{Margin=new Thickness(26),Spacing=16,Children={
            new TextBlock{Text=title,FontSize=22,FontWeight=FontWeight.SemiBold},
            new TextBlock{Text=fieldLabel},
            selector,
            error,
            actions}};
        cancel.Click+=(_,_)=>dialog.Close(false);
        apply.Click+=(_,_)=>
        {
            LanguageOption? selected=selector.SelectedItem as LanguageOption;
            // Closing with false when the choice is unchanged avoids rewriting the file and a
            // needless refresh.
            if (selected is null || selected.Code==preference) { dialog.Close(false); return; }
            // Only IO and access errors are caught and shown; any other exception escapes the
            // click handler.
            try { Save(selected.Code); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                error.Text=ScreenText.Format("Не удалось сохранить язык. {0}",ex.Message); error.IsVisible=true; return;
            }
            // The preference is updated and applied only after the write succeeded, so the cached
            // value and the file agree.
            preference=selected.Code; IXVALOR.Core.UiText.Apply(preference); dialog.Close(true);
        };
        return dialog.ShowDialog<bool>(owner);
    }

    static void Save(string language)
    {
        Directory.CreateDirectory(DataDirectory);
        // Unique temp name beside the target, for example "language.txt.<32 hex digits>.tmp".
        // Because it is in the same folder, the move below replaces language.txt (overwrite true)
        // instead of rewriting it in place.
        string temp=LanguagePath+"."+Guid.NewGuid().ToString("N")+".tmp";
        try { File.WriteAllText(temp,language+Environment.NewLine); File.Move(temp,LanguagePath,true); }
        finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// ToString returns Label, so the combo box, which has no item template, shows the label while
    /// Code is what gets saved.
    /// </summary>
    sealed record LanguageOption(string Code,string Label)
    {
        public override string ToString()=>Label;
    }
}

internal static class ScreenText
{
    /// <summary>
    /// Keys are Russian source strings and values are (English, Spanish) pairs. The ordinal
    /// comparer needs an exact match, so a key differing even in punctuation misses and falls
    /// through to UiText.Get.
    /// </summary>
    static readonly Dictionary<string,(string English,string Spanish)> Catalog=new(StringComparer.Ordinal)
    {
        ["Адрес MPC: имя или IP"]=("MPC hostname or IP address","Nombre de host o dirección IP del MPC"),
        ["SSH-пароль, если задан"]=("SSH password, if configured","Contraseña SSH, si está configurada"),
        ["Запомнить пароль"]=("Remember password","Recordar contraseña"),
        ["MPC и компьютер должны быть в одной сети."]=("Your MPC and computer must be on the same network.","El MPC y el equipo deben estar en la misma red."),
        ["Открыть экран MPC"]=("Open MPC screen","Abrir pantalla del MPC"),
        ["Найти MPC в сети"]=("Find MPC on the network","Buscar MPC en la red"),
        ["Ищем MPC…"]=("Searching for MPC…","Buscando MPC…"),
        ["MPC не найден. Введи адрес вручную."]=("No MPC found. Enter its address manually.","No se encontró ningún MPC. Introduce su dirección manualmente."),
        ["Выбери MPC из списка."]=("Select an MPC from the list.","Selecciona un MPC de la lista."),
        ["Выбрать свой ключ SSH…"]=("Select an SSH key…","Seleccionar una clave SSH…"),
        ["Закрытый ключ SSH"]=("SSH private key","Clave privada SSH"),
        ["Дополнительно: порт и ключ"]=("Advanced: port and key","Opciones avanzadas: puerto y clave"),
        ["Удалённый экран на вашем компьютере"]=("Remote MPC screen on your computer","Pantalla remota del MPC en tu equipo"),
        ["Этот клиент использует SSH. Пароль штатного Remote Screen — отдельный доступ. Захват этой версии рассчитан на проверенные ARMv7-сборки MPC 3.10.0/3.10.1."]=("This client uses SSH. Akai’s Remote Screen has a separate password. Capture supports verified ARMv7 builds of MPC 3.10.0 and 3.10.1.","Este cliente utiliza SSH. La función Remote Screen de Akai tiene una contraseña independiente. La captura es compatible con las compilaciones ARMv7 verificadas de MPC 3.10.0 y 3.10.1."),
        ["Первое подключение"]=("First connection","Primera conexión"),
        ["{0}\n\nКлюч устройства:\n{1}"]=("{0}\n\nDevice key:\n{1}","{0}\n\nClave del dispositivo:\n{1}"),
        ["Подключиться"]=("Connect","Conectar"),
        ["Подключение к экрану MPC…"]=("Connecting to the MPC screen…","Conectando a la pantalla del MPC…"),
        ["Управление сенсорным экраном"]=("Touchscreen control","Control de la pantalla táctil"),
        ["Прямой экран MPC · SSH · {0} × {1}"]=("Live MPC screen · SSH · {0} × {1}","Pantalla del MPC en directo · SSH · {0} × {1}"),
        ["Эта версия экрана поддерживает только ARMv7 MPC"]=("This version of IXVALOR Screen supports ARMv7 MPC devices only.","Esta versión de IXVALOR Screen solo admite dispositivos MPC con ARMv7."),
        ["Эта сборка MPC ещё не проверена нашим экраном"]=("This MPC build has yet to be verified with IXVALOR Screen.","Esta compilación de MPC aún está pendiente de verificación con IXVALOR Screen."),
        ["Помощник экрана повреждён."]=("The screen capture helper is damaged.","El asistente de captura de pantalla está dañado."),
        ["Экран MPC недоступен для этой сборки. Проверь сообщение и совместимость."]=("The MPC screen is unavailable for this build. Check the message and confirm compatibility.","La pantalla del MPC no está disponible para esta compilación. Revisa el mensaje y confirma la compatibilidad."),
        ["Некорректный заголовок экрана."]=("Invalid screen stream header.","Encabezado no válido en la transmisión de pantalla."),
        ["Оборван заголовок экрана."]=("Incomplete screen stream header.","Encabezado incompleto en la transmisión de pantalla."),
        ["Поток экрана закрыт."]=("The screen stream has closed.","Se cerró la transmisión de pantalla."),
        ["Неизвестный протокол экрана."]=("Unrecognized screen protocol.","Protocolo de pantalla desconocido."),
        ["Повреждённый пакет экрана."]=("Corrupted screen packet.","Paquete de pantalla dañado."),
        ["Неверная последовательность или размер кадра."]=("Invalid frame sequence or size.","Secuencia o tamaño de fotograma no válidos."),
        ["Повтор кадра без изображения."]=("A repeated frame was received before the first image.","Se recibió un fotograma repetido antes de la primera imagen."),
        ["Пустой PNG экрана."]=("Empty screen PNG.","Imagen PNG de pantalla vacía."),
        ["Оборван PNG экрана."]=("Incomplete screen PNG.","Imagen PNG de pantalla incompleta."),
        ["Некорректный PNG экрана."]=("Invalid screen PNG.","Imagen PNG de pantalla no válida."),
        ["Недопустимое разрешение экрана."]=("Unsupported screen resolution.","Resolución de pantalla incompatible."),
        ["Не удалось принять подключение из установщика MPC."]=("Could not accept the connection from MPC Install Manager.","No se pudo aceptar la conexión del instalador de MPC."),
        ["Ключ MPC из установщика отличается от сохранённого в IXVALOR Screen. Проверь устройство и адрес."]=("The MPC key from the installer differs from the key saved in IXVALOR Screen. Check the device and address.","La clave del MPC enviada por el instalador difiere de la guardada en IXVALOR Screen. Comprueba el dispositivo y su dirección."),
        ["Не удалось открыть подключение из установщика MPC. Проверь сеть и данные SSH."]=("Could not open the MPC Install Manager connection. Check the network and SSH credentials.","No se pudo abrir la conexión del instalador de MPC. Comprueba la red y los datos de acceso SSH."),
        ["Не удалось запустить окно IXVALOR Screen."]=("Could not open the IXVALOR Screen window.","No se pudo abrir la ventana de IXVALOR Screen."),
        ["Не удалось получить первый кадр MPC."]=("Could not receive the first frame from the MPC.","No se pudo recibir el primer fotograma del MPC."),
        ["Не удалось декодировать первый кадр MPC."]=("Could not decode the first frame from the MPC.","No se pudo decodificar el primer fotograma del MPC."),
        ["Не удалось сохранить язык. {0}"]=("Could not save the language preference. {0}","No se pudo guardar la preferencia de idioma. {0}"),
    };

    /// <summary>
    /// A catalog hit is chosen by UiText.Language: "en" gives English, "es" gives Spanish, and any
    /// other value returns the Russian key unchanged. For example, with "es", "Подключиться"
    /// becomes "Conectar". Strings not in the catalog go to UiText.Get.
    /// </summary>
    public static string Get(string russian)
        => Catalog.TryGetValue(russian,out var text)
            ? IXVALOR.Core.UiText.Language switch { "en"=>text.English,"es"=>text.Spanish,_=>russian }
            : IXVALOR.Core.UiText.Get(russian);

    /// <summary>
    /// Translates the pattern through Get, then formats the arguments with the culture named by
    /// UiText.Language; GetCultureInfo throws if that name is not a known culture. With "en", the
    /// save error pattern and a message m give "Could not save the language preference. " followed
    /// by m.
    /// </summary>
    public static string Format(string russian,params object[] values)
        => string.Format(System.Globalization.CultureInfo.GetCultureInfo(IXVALOR.Core.UiText.Language),Get(russian),values);
}
