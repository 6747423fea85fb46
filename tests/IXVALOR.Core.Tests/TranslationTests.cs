/*
 * Collects every literal key passed to UiText.Get or UiText.Format in the IXVALOR.* source
 * folders. It then checks that each embedded locale catalog has a translation for every key with
 * the same placeholders and newline count.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IXVALOR.Core.Tests;

public class TranslationTests
{
    /// <summary>
    /// Matches a regular C# string literal without line breaks. Group 1 holds its contents with the
    /// escapes still in place.
    /// </summary>
    const string Literal = "\"((?:[^\"\\\\\\n]|\\\\.)*)\"";

    /// <summary>Every literal (joined with +) passed to UiText.Get or UiText.Format in the three parts.</summary>
    static IEnumerable<string> Keys()
    {
        // Climbs from the test output folder to the folder holding IXVALOR.slnx.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "IXVALOR.slnx"))) root = root.Parent!;
        var call = new Regex(@"UiText\.(?:Get|Format)\(\s*(" + Literal + @"(?:\s*\+\s*" + Literal + ")*)");
        // Literals joined with + inside a call are each unescaped through JSON and concatenated
        // into one key. Keys found in several places are kept once.
        return root.EnumerateDirectories("IXVALOR.*").SelectMany(part => part.EnumerateFiles("*.cs", SearchOption.AllDirectories))
            .SelectMany(file => call.Matches(File.ReadAllText(file.FullName)))
            .Select(match => string.Concat(Regex.Matches(match.Groups[1].Value, Literal)
                .Select(part => JsonSerializer.Deserialize<string>("\"" + part.Groups[1].Value + "\"")))).Distinct();
    }

    /// <summary>
    /// Lists placeholders such as {0} or {1:N0}, sorted. A translation may reorder them but must
    /// keep the same set: "{1} of {0:N0}" gives "{0:N0},{1}".
    /// </summary>
    static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+(?::[^}]*)?\}").Select(m => m.Value).Order());

    [Theory]
    [InlineData("en")]
    [InlineData("es")]
    public void CatalogTranslatesEveryTextKeepingItsPlaceholders(string language)
    {
        using var stream = typeof(UiText).Assembly.GetManifestResourceStream("IXVALOR.Core.Locales." + language + ".json")!;
        var catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        var keys = Keys().ToArray();
        // Requiring over 300 keys makes the test fail if the scan finds far fewer keys than
        // expected, instead of passing with nothing to check.
        Assert.True(keys.Length > 300);
        Assert.Empty(keys.Where(key => !catalog.ContainsKey(key)));
        Assert.Empty(keys.Where(key => Placeholders(key) != Placeholders(catalog[key]) || key.Count(c => c == '\n') != catalog[key].Count(c => c == '\n')));
    }
}
