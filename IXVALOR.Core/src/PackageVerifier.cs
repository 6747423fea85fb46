/*
 * Checks signed ZIP packages before install. The whole archive is hashed, and every entry name and
 * type is checked. The Ed25519 signature of manifest.json is verified against a 32-byte publisher
 * key before the JSON is parsed. Each payload file is then matched to the manifest by size and
 * SHA-256. For plugins, ELF headers are checked against the declared architectures.
 * ValidateManifest holds the rules shared by Verify and ReadSignedManifest. Json is the serializer
 * setup that ProfileStore also uses.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace IXVALOR.Core;

public static class PackageVerifier
{
    /// <summary>
    /// Caps both the preview file size and its pixel count, width × height.
    /// </summary>
    public const int MaximumPreviewBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The attribute lets nullable analysis treat the condition as true after the call, which is
    /// why callers can use values checked here without null warnings.
    /// </summary>
    public static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message)
    { if (!condition) throw new InvalidDataException(message); }

    /// <summary>
    /// Accepts only relative, forward-slash paths of 1 to 999 characters with no colon or control
    /// character. No segment may be empty, "." or "..", or end in a space or dot. The text before a
    /// segment's first dot must not be a listed device name. "a/b.txt" passes, while "a//b", "../x"
    /// and "nul.txt" fail.
    /// </summary>
    public static bool SafePath(string path) =>
        path.Length is > 0 and < 1000 && !path.StartsWith('/') && !path.Contains('\\') && !path.Contains(':')
        && !path.Any(char.IsControl) && path.Split('/').All(x => x.Length > 0 && x is not "." and not ".." && !x.EndsWith(' ') && !x.EndsWith('.')
            && !new[] { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2" }.Contains(x.Split('.')[0].ToUpperInvariant()));

    /// <summary>
    /// Parser, overflow and JSON value-type errors become InvalidDataException so callers handle one
    /// type.
    /// Cancellation and I/O errors pass through unchanged.
    /// </summary>
    public static VerifiedPackage Verify(string path, byte[] key, CancellationToken token = default)
    {
        // Cancels before the file is opened at all.
        token.ThrowIfCancellationRequested();
        try { return VerifyInner(path, key, token); }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or OverflowException or InvalidOperationException)
        { throw new InvalidDataException(UiText.Get("Пакет повреждён: ") + ex.Message, ex); }
    }

    /// <summary>
    /// Reads in 128 KiB chunks and checks cancellation after each one. It returns lowercase hex,
    /// which is the form ValidateManifest requires for Sha256.
    /// </summary>
    static string Hash(Stream stream, CancellationToken token)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        for (int n; (n = stream.Read(buffer, 0, buffer.Length)) > 0;) { token.ThrowIfCancellationRequested(); sha.AppendData(buffer, 0, n); }
        token.ThrowIfCancellationRequested();
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    static VerifiedPackage VerifyInner(string path, byte[] key, CancellationToken token)
    {
        // Loads a whole entry into memory, so each caller bounds the entry size first.
        static byte[] Read(ZipArchiveEntry e) { using var s = e.Open(); using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); }
        Require(key.Length == 32, UiText.Get("Не настроен ключ издателя AB."));
        using var fs = File.OpenRead(path);
        Require(fs.Length <= 64L * 1024 * 1024 * 1024, UiText.Get("Размер пакета превышает 64 ГБ."));
        // Hashes the raw archive, then rewinds, because ZipArchive reads from the same stream.
        var archiveHash = Hash(fs, token);
        fs.Position = 0;
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
        // At least manifest.json and manifest.sig must be present. The cap of 200000 equals the
        // manifest limit of 199998 files plus those two.
        Require(zip.Entries.Count > 1 && zip.Entries.Count <= 200000, UiText.Get("Слишком много файлов в пакете."));
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            // The trailing slash is removed so directory entries pass the same path rules. Names
            // are compared case-insensitively after NFC normalization, so "A.txt" and "a.txt"
            // collide.
            var n = e.FullName.TrimEnd('/');
            Require(SafePath(n) && names.Add(n.Normalize(System.Text.NormalizationForm.FormC)), UiText.Get("Небезопасное или повторяющееся имя в ZIP: ") + n);
            // The upper 16 bits of the external attributes hold the Unix mode. The 0xF000 mask
            // gives the file type: 0 is none set, 0x4000 is a directory and 0x8000 a regular file.
            // Symlinks and device nodes fail.
            int mode = (e.ExternalAttributes >> 16) & 0xF000;
            Require(mode is 0 or 0x4000 or 0x8000, UiText.Get("Ссылки и специальные файлы в пакете запрещены."));
        }
        var me = zip.GetEntry("manifest.json"); var se = zip.GetEntry("manifest.sig");
        Require(me != null && se != null, UiText.Get("Нужен подписанный MPC-пакет AB: manifest.json и manifest.sig."));
        Require(me.Length <= 4 * 1024 * 1024 && se.Length <= 256, UiText.Get("Повреждённый заголовок пакета."));
        var raw = Read(me); var sig = Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(Read(se)).Trim());
        // The signature covers the exact manifest bytes, so it is checked before any JSON is
        // parsed.
        var ed = new Ed25519Signer(); ed.Init(false, new Ed25519PublicKeyParameters(key, 0)); ed.BlockUpdate(raw, 0, raw.Length);
        Require(ed.VerifySignature(sig), UiText.Get("Подпись издателя не совпала. Установка запрещена."));
        var manifest = JsonSerializer.Deserialize<PackageManifest>(raw, Json) ?? throw new InvalidDataException(UiText.Get("Нет описания пакета."));
        ValidateManifest(manifest);
        // Directory entries are left out. The count check below then allows only manifest.json,
        // manifest.sig and the listed files, so any extra file fails.
        var all = zip.Entries.Where(e => !e.FullName.EndsWith('/')).ToDictionary(e => e.FullName, StringComparer.Ordinal);
        Require(all.Count == manifest.Files.Count + 2, UiText.Get("В пакете есть неподписанные файлы."));
        var architectures = new HashSet<string>(); long total = 0;
        foreach (var (p, f) in manifest.Files)
        {
            Require(all.TryGetValue("payload/" + p, out var e), UiText.Get("В пакете нет файла: ") + p);
            // The declared size must equal the entry's uncompressed length, and no single file may
            // exceed 16 GiB.
            Require(e.Length == f.Bytes && f.Bytes>=0 && f.Bytes<=16L*1024*1024*1024, UiText.Get("Размер файла не совпал: ") + p);
            total = checked(total + e.Length);
            Require(total <= 64L * 1024 * 1024 * 1024, UiText.Get("Распакованный пакет превышает 64 ГБ."));
            using var c = e.Open();
            // Hashes the decompressed content, which is what the manifest signs.
            Require(Hash(c, token) == f.Sha256, UiText.Get("Контрольная сумма не совпала: ") + p);
            if (p.EndsWith(".so", StringComparison.Ordinal))
            {
                // The entry is opened again because hashing used up the first stream. Twenty bytes
                // reach the ELF machine field.
                using var s = e.Open(); var header = new byte[20]; Require(s.ReadAtLeast(header, 20, false) == 20, UiText.Get("Обрезанный ELF."));
                // The bytes checked are the ELF magic, byte 5 = 1 (little-endian) and type 3
                // (shared object).
                Require(header[..4].SequenceEqual(new byte[] { 0x7F, 0x45, 0x4C, 0x46 }) && header[5] == 1 && header[16] == 3, UiText.Get("Это не Linux-плагин MPC."));
                // Class 1 with machine 40 (ARM) is armv7, and class 2 with machine 183 (AArch64)
                // is arm64. "unknown" never passes the next check, since ValidateManifest allows
                // only those two names.
                string arch = header[4]==1 && header[18]==40 ? "armv7" : header[4]==2 && header[18]==183 ? "arm64" : "unknown";
                architectures.Add(arch);
                Require(manifest.Architectures.Contains(arch), UiText.Get("Архитектура бинарника не соответствует пакету."));
            }
        }
        if (manifest.Kind == "plugin")
        {
            // A plugin must declare at least one architecture and ship a .so for each declared
            // one.
            Require(manifest.Architectures.Length > 0 && manifest.Architectures.All(architectures.Contains), UiText.Get("В пакете нет бинарника каждой заявленной архитектуры."));
            Require(all.TryGetValue("payload/plugin.json", out var p) && p.Length < 1024 * 1024, UiText.Get("Нет штатного plugin.json."));
            using var doc = JsonDocument.Parse(Read(p));
            // GetString throws InvalidOperationException on a non-string value. Verify turns that
            // into InvalidDataException.
            Require(doc.RootElement.TryGetProperty("manufacturer", out var m) && m.GetString() == "AB Visual Studio", UiText.Get("Неправильный производитель plugin.json."));
            Require(doc.RootElement.TryGetProperty("name", out var nm) && nm.GetString() == manifest.Name, UiText.Get("Имя plugin.json не совпадает с пакетом."));
            Require(manifest.Files.Keys.Any(x=>x.EndsWith(".so")), UiText.Get("Нет MPC-бинарника плагина."));
        }
        byte[]? preview=null;
        if (manifest.Preview is string pp)
        {
            // The entry is known to exist and be size-checked, because ValidateManifest requires
            // the preview to be a listed file.
            preview=Read(all["payload/"+pp]);
            ValidatePreview(preview);
        }
        // The total is the summed uncompressed size of the payload files.
        return new VerifiedPackage(path, manifest, archiveHash, total) { PreviewPng=preview };
    }

    /// <summary>
    /// Needs the PNG signature and a first chunk of length 13 named IHDR. Width and height are the
    /// big-endian words at offsets 16 and 20.
    /// </summary>
    public static void ValidatePreview(ReadOnlySpan<byte> png)
    {
        Require(png.Length is >=45 and <=MaximumPreviewBytes && png[..8].SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}) && BinaryPrimitives.ReadUInt32BigEndian(png.Slice(8,4))==13 && png.Slice(12,4).SequenceEqual("IHDR"u8), UiText.Get("Некорректное PNG-превью пакета."));
        uint w=BinaryPrimitives.ReadUInt32BigEndian(png.Slice(16,4)),h=BinaryPrimitives.ReadUInt32BigEndian(png.Slice(20,4));
        // Each side is 1 to 4096 pixels, and the area is at most 8 Mi pixels. 4096×2048 passes
        // exactly, while 4096×4096 fails.
        Require(w>0&&w<=4096&&h>0&&h<=4096&&(long)w*h<=MaximumPreviewBytes,UiText.Get("Превью пакета слишком большое."));
    }

    /// <summary>
    /// Runs the same signature and manifest checks on bytes taken out of an archive elsewhere. Only
    /// JSON and Base64 format errors are wrapped here.
    /// </summary>
    public static PackageManifest ReadSignedManifest(byte[] raw,string signature,byte[] key)
    {
        Require(raw.Length<=4*1024*1024&&signature.Length<=256&&key.Length==32,UiText.Get("Повреждённый заголовок пакета."));
        try{
        var ed=new Ed25519Signer();ed.Init(false,new Ed25519PublicKeyParameters(key,0));ed.BlockUpdate(raw,0,raw.Length);
        Require(ed.VerifySignature(Convert.FromBase64String(signature.Trim())),UiText.Get("Подпись издателя не совпала. Установка запрещена."));
        var manifest=JsonSerializer.Deserialize<PackageManifest>(raw,Json)??throw new InvalidDataException(UiText.Get("Нет описания пакета."));
        ValidateManifest(manifest);return manifest;
        }catch(Exception ex) when(ex is JsonException or FormatException){throw new InvalidDataException(UiText.Get("Пакет повреждён: ")+ex.Message,ex);}
    }

    public static void ValidateManifest(PackageManifest m)
    {
        // Deserialization can leave properties null, so they are checked before any rule uses
        // them.
        Require(m.Id != null && m.Name != null && m.Version != null && m.Folder != null && m.MinimumFirmware != null && m.Architectures != null && m.Dependencies != null && m.Files != null, UiText.Get("Нет описания пакета."));
        Require(m.Schema == 2 && m.Vendor == "AB Visual Studio", UiText.Get("Неизвестный формат или издатель пакета."));
        // An Id needs "ab-", a lowercase letter or digit, then up to 70 lowercase letters, digits
        // or hyphens. "ab-synth-1" passes.
        Require(System.Text.RegularExpressions.Regex.IsMatch(m.Id, "^ab-[a-z0-9][a-z0-9-]{0,70}$") && Version.TryParse(m.Version, out _), UiText.Get("Некорректный ID или версия."));
        // The folder must be a single safe segment, because Destination appends it under a fixed
        // top-level folder.
        Require(m.Name.Length is > 0 and <= 120 && SafePath(m.Folder) && !m.Folder.Contains('/'), UiText.Get("Некорректная папка продукта."));
        Require(new[] { "plugin", "library", "expansion", "promo" }.Contains(m.Kind), UiText.Get("Неподдерживаемый тип пакета."));
        Require(Version.TryParse(m.MinimumFirmware, out _) && m.Architectures.All(a => a is "armv7" or "arm64"), UiText.Get("Некорректная совместимость пакета."));
        var files = m.Files ?? new();
        Require(files.Count > 0 && files.Count <= 199998, UiText.Get("Пустой или слишком большой пакет."));
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (p, f) in files)
            Require(p != null && f != null && f.Sha256!=null && SafePath(p) && !p.Split('/').Any(x => x.StartsWith(".ab-", StringComparison.Ordinal)) && seenFiles.Add(p.Normalize(System.Text.NormalizationForm.FormC)) && System.Text.RegularExpressions.Regex.IsMatch(f.Sha256, "^[0-9a-f]{64}$") && f.Bytes>=0, UiText.Get("Некорректный список файлов."));
        // The preview must be a listed .png whose declared size is within ValidatePreview's
        // limits.
        if (m.Preview is string pv) Require(SafePath(pv) && pv.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && files.TryGetValue(pv, out var pf) && pf.Bytes >= 45 && pf.Bytes <= MaximumPreviewBytes, UiText.Get("Некорректное PNG-превью пакета."));
        foreach (var d in m.Dependencies) Require(d != null && d.Id != null && d.MinimumVersion != null && System.Text.RegularExpressions.Regex.IsMatch(d.Id, "^ab-[a-z0-9][a-z0-9-]{0,70}$") && Version.TryParse(d.MinimumVersion, out _), UiText.Get("Некорректная зависимость."));
    }

    /// <summary>
    /// Reads camelCase or any casing and writes indented output. ProfileStore uses it for the
    /// device list too.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}
