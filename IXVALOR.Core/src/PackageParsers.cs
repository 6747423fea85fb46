/*
 * Turns native plug-in packages into preview data. Scan walks a folder tree breadth-first and
 * yields a package for each parsable plugin.json it finds, either directly in a directory or
 * inside a zip archive. Each package then reads resources by relative path under a byte limit.
 * NativeSkinPanel.Parse reduces the first tab of a TUI panel JSON to a canvas size, a background
 * colour, flat image layers and a lowercase SHA-256 of the input bytes. Local reads refuse reparse
 * points anywhere on the path, and an ArchivePackage keeps its zip open until Dispose.
 */
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IXVALOR.Core;

public static class NativeSkinPanel
{
  /// <summary>
  /// Parse returns null for input longer than 16 MiB, or for empty input, before any JSON is
  /// parsed.
  /// </summary>
  public const int MaximumTuiBytes = 16_777_216;

  /// <summary>
  /// Yields "" when the element is not an object, lacks the key, or holds a non-string, so callers
  /// can test Length or compare without null checks.
  /// </summary>
  private static string Text(JsonElement value, string key) =>
    value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var v)
    && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
  /// <summary>
  /// A missing property yields a default JsonElement whose ValueKind is Undefined, so chained
  /// lookups such as Property(Property(page, ...), ...) fall through without throwing.
  /// </summary>
  private static JsonElement Property(JsonElement value, string key) =>
    value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var v) ? v : default;

  /// <summary>
  /// Unparsable tokens become int.MinValue instead of being dropped, so "0 0 x 600" still counts
  /// four values and the callers' range checks reject it; success means exactly four tokens, as in
  /// "0 0 800 600".
  /// </summary>
  private static bool Bounds(string text, out int[] values)
  {
    values = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
      .Select(v => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : int.MinValue)
      .ToArray();
    return values.Length == 4;
  }

  /// <summary>Maps a TUI panel to an immutable skin state.
  /// Only the first pageData tab is materialised. Local component
  /// definitions are followed when they fill the whole canvas.</summary>
  public static SkinPanel? Parse(ReadOnlyMemory<byte> bytes)
  {
    if (bytes.Length is > MaximumTuiBytes or 0) return null;
    try
    {
      // Nesting deeper than 64 throws a JsonException, which the catch below turns into null.
      using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
      var page = Property(document.RootElement, "pageData"); var tabs = Property(page, "tabs");
      if (tabs.ValueKind != JsonValueKind.Array || tabs.GetArrayLength() == 0) return null;
      var tab = tabs[0];
      var definitions = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
      // Definitions are keyed by their "key" text. TryAdd keeps the first of any duplicate keys,
      // and entries with an empty key are ignored.
      var localDefinitions = Property(Property(page, "componentDefinitions"), "localComponentDefinitions");
      if (localDefinitions.ValueKind == JsonValueKind.Array)
      {
        // An oversized definition table rejects the whole panel rather than being truncated.
        if (localDefinitions.GetArrayLength() > 12000) return null;
        foreach (var entry in localDefinitions.EnumerateArray())
        {
          var name = Text(entry, "key"); if (name.Length > 0) definitions.TryAdd(name, Property(entry, "value"));
        }
      }
      var definition = Property(tab, "componentDefinition");
      // An inline definition is preferred. An unknown componentName gives a default element, which
      // Collect ignores, so no layers result and the panel is rejected.
      if (definition.ValueKind != JsonValueKind.Object) definition = definitions.GetValueOrDefault(Text(tab, "componentName"));
      // The canvas must start at the origin; "0 0 1200 800" gives width 1200 and height 800.
      if (!Bounds(Text(tab, "initialSize"), out var values) || values[0] != 0 || values[1] != 0) return null;
      int width = values[2], height = values[3];
      // Area is capped at 8,388,608 pixels: 4096x2048 passes, while 4096x4096 (16,777,216) is
      // rejected even though each side is in range.
      if (width is < 320 or > 4096 || height is < 160 or > 4096 || (long)width * height > 8_388_608) return null;
      var layers = new List<SkinLayer>(); uint background = 0;
      // visited lets each nested definition be expanded at most once across the whole walk, which
      // breaks cycles; nodes caps the total number of Collect calls at 256.
      var visited = new HashSet<string>(); int nodes = 0;
      // Later components with a non-zero alpha overwrite background, so the last such colour
      // visited wins. A component's own background image becomes a full-canvas layer.
      void Collect(JsonElement c, int depth)
      {
        if (depth > 8 || c.ValueKind != JsonValueKind.Object || ++nodes > 256) return;
        var bg = Property(Property(c, "backgroundData"), "unfocussed");
        // The colour is parsed as a hex uint whose top byte is treated as alpha; a colour with
        // zero alpha leaves the background unchanged.
        if (uint.TryParse(Text(bg, "colour"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var bgValue) && (bgValue >> 24) != 0) background = bgValue;
        var image = Text(bg, "image"); if (SafeImage(image)) layers.Add(new(image, 0, 0, width, height));
        var components = Property(c, "componentsData");
        if (components.ValueKind != JsonValueKind.Array) return;
        foreach (var entry in components.EnumerateArray())
        {
          var bounds = Property(entry, "bounds");
          // This reuses the captured values array. Each child must lie inside the canvas, and the
          // long additions keep X+Width from overflowing.
          if (!Bounds(Text(bounds, "bounds"), out values) || values[0] < 0 || values[1] < 0 || values[2] <= 0 || values[3] <= 0
              || values[0] + (long)values[2] > width || values[1] + (long)values[3] > height) continue;
          var part = Property(entry, "componentData"); var type = Text(part, "type");
          if (type == "Image")
          {
            // Only static, always visible, single-frame image components are flattened.
            var data = Property(part, "data"); image = Text(data, "image");
            var frames = Property(data, "numFrames"); var handles = Property(bounds, "additionalInvalidatingHandles");
            // Besides being static, an image must be at least 320 wide and 32 high to count as a
            // layer.
            if (Text(data, "imageType") is "" or "Regular" && Text(data, "handleName").Length == 0
                && (frames.ValueKind != JsonValueKind.Number || !frames.TryGetInt32(out var frameCount) || frameCount <= 1)
                && (handles.ValueKind != JsonValueKind.Array || handles.GetArrayLength() == 0)
                && Text(bounds, "whenVisible") is "" or "Always"
                && SafeImage(image) && values[2] >= 320 && values[3] >= 32)
              layers.Add(new(image, values[0], values[1], values[2], values[3]));
          }
          else if (values[0] == 0 && values[1] == 0 && values[2] == width && values[3] == height
            && definitions.TryGetValue(type, out var nested) && visited.Add(type)) Collect(nested, depth + 1);
          // Stops this level once 33 layers exist; the count check after Collect then rejects the
          // panel.
          if (layers.Count > 32) return;
        }
      }
      Collect(definition, 0);
      // At least one layer must cover a fifth of the canvas.
      if (layers.Count is > 32 or 0 || !layers.Any(l => (long)l.Width * l.Height >= (long)width * height / 5)) return null;
      // Without an explicit background colour the layers must cover the whole canvas.
      if (background >> 24 == 0 && !CoversCanvas(width, height, layers)) return null;
      // The hash covers the raw input bytes, so byte-identical files hash alike regardless of
      // layout.
      return new(width, height, background, layers, Convert.ToHexString(SHA256.HashData(bytes.Span)).ToLowerInvariant());
    }
    catch (JsonException) { }
    return null;
  }
  /// <summary>
  /// Accepts only non-empty .png paths (case-insensitive) that PackageVerifier.SafePath allows.
  /// </summary>
  public static bool SafeImage(string image) => image.Length > 0 && PackageVerifier.SafePath(image) && image.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

  /// <summary>Checks coverage per vertical background band, not by summing
  /// source-image areas. Overlap cannot make a sparse layer set look
  /// complete.</summary>
  private static bool CoversCanvas(int width, int height, IReadOnlyList<SkinLayer> layers)
  {
    // Band edges are every layer top and bottom plus 0 and height; layers at Y 0 (height 600) and
    // Y 600 (height 200) on a 800-high canvas give bands 0–600 and 600–800.
    var bands = layers.SelectMany(l => new[] { l.Y, l.Y + l.Height }).Append(0).Append(height).Distinct().Order().ToArray();
    for (int band = 0; band < bands.Length - 1; band++)
    {
      int covered = 0;
      // Only layers spanning the whole band count, taken left to right; with width 1000, layers X
      // 0 W 600 and X 500 W 500 cover 600 then 1000 and pass.
      foreach (var layer in layers.Where(l => l.Y <= bands[band] && l.Y + l.Height >= bands[band + 1]).OrderBy(l => l.X))
      {
        // A layer starting right of the covered extent leaves a horizontal gap.
        if (layer.X > covered) return false;
        covered = Math.Max(covered, layer.X + layer.Width);
      }
      if (covered < width) return false;
    }
    return true;
  }
}

/// <summary>Finds native plug-in packages in folders and zip archives
/// and reads their preview resources with size and link checks.</summary>
public static class NativePreviewPackages
{
  /// <summary>
  /// Rejects an unsafe relative path and any reparse point on the directory, its ancestors or each
  /// step of the path, then reads at most maximum bytes.
  /// </summary>
  public static byte[] ReadLocal(string directory, string relative, int maximum)
  {
    PackageVerifier.Require(PackageVerifier.SafePath(relative), "Invalid local preview path");
    var path = Path.GetFullPath(directory);
    for (var ancestor = new DirectoryInfo(path); ancestor is not null; ancestor = ancestor.Parent)
      PackageVerifier.Require(!ancestor.Attributes.HasFlag(FileAttributes.ReparsePoint), "Linked preview root refused");
    // Each '/' step is checked before the next is combined; a missing step makes GetAttributes
    // throw.
    foreach (var part in relative.Split('/')) { path = Path.Combine(path, part);
      PackageVerifier.Require(!File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint), "Linked preview resource refused"); }
    using var input = File.OpenRead(path);
    PackageVerifier.Require(input.Length <= maximum, "Preview resource too large");
    using var memory = new MemoryStream(); var buffer = new byte[64 * 1024]; int n;
    // Each read asks for at most maximum+1 minus what is held, so a file that grew after the
    // length check yields one extra byte and Require throws.
    while ((n = input.Read(buffer, 0, Math.Min(buffer.Length, maximum + 1 - (int)memory.Length))) > 0) { memory.Write(buffer, 0, n); PackageVerifier.Require(memory.Length <= maximum, "Preview resource grew during read"); }
    return memory.ToArray();
  }

  /// <summary>
  /// Lazy iterator, so its exceptions surface during enumeration. Visiting more than 6000
  /// directories or 2000 archives throws InvalidDataException with a UI message.
  /// </summary>
  public static IEnumerable<INativePreviewPackage> Scan(string root, CancellationToken token)
  {
    var pending = new Queue<(string Path, int Depth)>(); pending.Enqueue((Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), 0));
    int visited = 0, archives = 0;
    // Directory names are matched case-insensitively; names starting with '.' are also skipped
    // below.
    var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".git", "node_modules", "vendor", "toolchains", "Samples", "Sample Data", "Library Data",
      "Libraries", "data", "audio", "Waves", "Wavetables", "SoundFonts", "Presets", "datasets", "models", "fixtures", "private", "keys", "obj", "bin", "evidence", "research", "QA" };
    while (pending.TryDequeue(out var current))
    {
      token.ThrowIfCancellationRequested();
      if (++visited > 6000) throw new InvalidDataException(UiText.Get("Для поиска превью выбери более узкую папку."));
      // A linked directory, the root included, is skipped entirely.
      if (File.GetAttributes(current.Path).HasFlag(FileAttributes.ReparsePoint)) continue;
      // Native descriptors may be present without a skin directory; never require Plugin Skins.
      NativePluginIdentity? direct = null; try { direct = NativePluginIdentity.Parse(ReadLocal(current.Path, "plugin.json", 64 * 1024)); }
      catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { direct = null; }
      if (direct is not null)
      {
        yield return new DirectoryPackage(current.Path, direct);
        // A directory with Plugin Skins/TUI.json is treated as a finished product: its archives
        // and subfolders are not searched.
        if (File.Exists(Path.Combine(current.Path, "Plugin Skins/TUI.json"))) continue;
      }
      // Only .zip files are considered, and names starting with "._" are skipped; linked and
      // inaccessible files are left out.
      foreach (var file in Directory.EnumerateFiles(current.Path, "*", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true })
        .Where(static f => Path.GetExtension(f).Equals(".zip", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(f).StartsWith("._")))
      {
        if (++archives > 2000) throw new InvalidDataException(UiText.Get("Для поиска превью выбери более узкую папку."));
        var matches = new List<(string Prefix, NativePluginIdentity Identity)>();
        try
        {
          using var archive = ZipFile.OpenRead(file);
          // continue inside the try still disposes the archive through the using.
          if (archive.Entries.Count > 200_000) continue;
          // Descriptor-first scan only; whole products are never staged here.
          foreach (var entry in archive.Entries.Where(e => (e.FullName == "plugin.json" || e.FullName.EndsWith("/plugin.json", StringComparison.Ordinal)) && e.Length <= 64 * 1024).Take(32))
          {
            // At most 64 KiB+1 is requested so an entry whose real size exceeds its header makes
            // Require throw.
            using var input = entry.Open(); using var memory = new MemoryStream(); var buffer = new byte[4096]; int count;
            while ((count = input.Read(buffer, 0, Math.Min(buffer.Length, 64 * 1024 + 1 - (int)memory.Length))) > 0) { memory.Write(buffer, 0, count); PackageVerifier.Require(memory.Length <= 64 * 1024, "Native descriptor too large"); }
            // The prefix is the entry path minus "plugin.json": "Product/plugin.json" gives
            // "Product/", a root-level descriptor gives "".
            if (NativePluginIdentity.Parse(memory.ToArray()) is { } identity) matches.Add((entry.FullName[..^"plugin.json".Length], identity));
          }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { }
        // The scanning archive is closed by now; each ArchivePackage opens the file again on its
        // own.
        foreach (var (prefix, identity) in matches)
        {
          // C# forbids yield return inside a try with a catch, so the package is built here and
          // yielded afterwards; archives rejected as unsafe are skipped.
          INativePreviewPackage? package = null; try { package = new ArchivePackage(file, prefix, identity); }
          catch (InvalidDataException) { }
          if (package is not null) yield return package;
        }
      }
      // Children are enqueued up to depth 9 below the root.
      if (current.Depth < 9)
        foreach (var child in Directory.EnumerateDirectories(current.Path, "*", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true })
          .Where(c => !Path.GetFileName(c)[0].Equals('.') && !skip.Contains(Path.GetFileName(c)))) pending.Enqueue((child, current.Depth + 1));
    }
  }

  private sealed class DirectoryPackage(string path, NativePluginIdentity identity) : INativePreviewPackage
  {
    /// <summary>
    /// ProductFolder is the last path segment, which works because the root was trimmed of trailing
    /// separators.
    /// </summary>
    public string Source => path; public string ProductFolder => Path.GetFileName(path); public NativePluginIdentity Identity => identity;
    public byte[] Read(string relative, int maximum) => ReadLocal(path, relative, maximum);
    public void Dispose() { }
  }
  private sealed class ArchivePackage : INativePreviewPackage
  {
    private readonly ZipArchive archive;
    private readonly string prefix;
    private readonly Dictionary<string, ZipArchiveEntry> entries;
    public string Source { get; }
    public string ProductFolder { get; }
    public NativePluginIdentity Identity { get; }
    /// <summary>
    /// Indexes every entry by name with '/' trimmed and disposes the archive before throwing if any
    /// entry is unsafe or duplicated.
    /// </summary>
    public ArchivePackage(string source, string root, NativePluginIdentity identity)
    { Source = source; prefix = root; Identity = identity; ProductFolder = root.TrimEnd('/').Split('/')[^1]; archive = ZipFile.OpenRead(source); entries = new(StringComparer.Ordinal);
      // The upper 16 bits of ExternalAttributes hold Unix mode bits; only none (0), directory
      // (0x4000) or regular file (0x8000) pass, so entries such as symlinks are refused.
      foreach (var entry in archive.Entries) { var name = entry.FullName.TrimEnd('/'); var mode = (entry.ExternalAttributes >> 16) & 0xF000;
        if (!PackageVerifier.SafePath(name) || mode is not (0 or 0x4000 or 0x8000) || !entries.TryAdd(name, entry)) { archive.Dispose(); throw new InvalidDataException("Unsafe native archive"); } } }
    public byte[] Read(string relative, int maximum)
    { PackageVerifier.Require(PackageVerifier.SafePath(relative), "Invalid native archive path");
      // Lookup is ordinal on prefix+relative, and the header size is checked before opening.
      PackageVerifier.Require(entries.TryGetValue(prefix + relative, out var entry) && entry.Length <= maximum, "Missing or oversized native preview resource");
      using var input = entry!.Open(); using var memory = new MemoryStream(); var buffer = new byte[64 * 1024]; int count;
      while ((count = input.Read(buffer, 0, Math.Min(buffer.Length, maximum + 1 - (int)memory.Length))) > 0) { memory.Write(buffer, 0, count); PackageVerifier.Require(memory.Length <= maximum, "Native archive resource too large"); }
      return memory.ToArray(); }
    /// <summary>
    /// The archive stays open for the package's whole life, so reads fail after Dispose.
    /// </summary>
    public void Dispose() => archive.Dispose();
  }
}
