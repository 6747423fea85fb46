/*
 * Holds the process-wide UI language and translates Russian source strings into English or Spanish
 * through JSON catalogs embedded in the assembly. Apply resolves a stored preference against the
 * system language, and Get and Format then look each Russian string up, falling back to the
 * Russian text when no translation exists.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace IXVALOR.Core;

public static class UiText
{
    public const string SystemLanguage = "system";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(CoreFoundation)] private static extern IntPtr CFLocaleCopyPreferredLanguages();
    [DllImport(CoreFoundation)] private static extern IntPtr CFArrayGetCount(IntPtr array);
    [DllImport(CoreFoundation)] private static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, IntPtr index);
    [DllImport(CoreFoundation)]
    private static extern byte CFStringGetCString(IntPtr value, [Out] byte[] buffer, IntPtr capacity, uint encoding);
    [DllImport(CoreFoundation)] private static extern void CFRelease(IntPtr instance);

    /// <summary>
    /// Language starts as ru, so Get returns Russian text unchanged until Apply is called.
    /// </summary>
    public static string Language { get; private set; } = "ru";

    public static bool IsPreference(string? value) =>
        value is SystemLanguage or "ru" or "en" or "es";

    /// <summary>
    /// Only the primary subtag counts: with preference "system", es-MX or es_ES gives es, pt-BR
    /// gives en, and a null system language also gives en.
    /// </summary>
    public static string ResolveLanguage(string? preference, string? systemLanguage)
    {
        if (preference is "ru" or "en" or "es") return preference;
        var system = systemLanguage?.Split('-', '_')[0].ToLowerInvariant();
        return system is "ru" or "en" or "es" ? system : "en";
    }

    public static void Apply(string? preference) =>
        Language = ResolveLanguage(preference, PreferredSystemLanguage());

    /// <summary>
    /// Spanish falls back to the English entry and then to the Russian key; any Language other than
    /// en or es returns the key.
    /// </summary>
    public static string Get(string russian) => Language switch
    {
        "en" => English.Value.GetValueOrDefault(russian, russian),
        "es" => Spanish.Value.GetValueOrDefault(russian, English.Value.GetValueOrDefault(russian, russian)),
        _ => russian
    };

    /// <summary>
    /// The resolved language's culture drives number and date formatting, and each translated
    /// template must keep the same placeholders as the Russian one.
    /// </summary>
    public static string Format(string russian, params object?[] values) =>
        string.Format(CultureInfo.GetCultureInfo(Language), Get(russian), values);

    /// <summary>
    /// Catalogs load on first use and are cached, so a missing resource, for example
    /// IXVALOR.Core.Locales.en.json, throws on the first lookup in that language.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> English =
        new(() => LoadCatalog("en"));
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Spanish =
        new(() => LoadCatalog("es"));

    private static IReadOnlyDictionary<string, string> LoadCatalog(string language)
    {
        using var stream = typeof(UiText).Assembly
            .GetManifestResourceStream("IXVALOR.Core.Locales." + language + ".json")
            ?? throw new InvalidOperationException("Missing translation catalog: " + language);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    /// <summary>
    /// On other platforms, or when macOS returns no list or the first entry does not fit the
    /// 128-byte buffer, the current UI culture name is used instead.
    /// </summary>
    private static string PreferredSystemLanguage()
    {
        if (!OperatingSystem.IsMacOS()) return CultureInfo.CurrentUICulture.Name;
        var preferences = CFLocaleCopyPreferredLanguages();
        if (preferences == IntPtr.Zero) return CultureInfo.CurrentUICulture.Name;
        try
        {
            if (CFArrayGetCount(preferences) == 0) return CultureInfo.CurrentUICulture.Name;
            var buffer = new byte[128];
            if (CFStringGetCString(CFArrayGetValueAtIndex(preferences, 0), buffer,
                new IntPtr(buffer.Length), 0x08000100) == 0) return CultureInfo.CurrentUICulture.Name;
            // The text ends at the first zero byte, which CFStringGetCString writes after the
            // string when it succeeds.
            return Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        }
        finally { CFRelease(preferences); }
    }
}
