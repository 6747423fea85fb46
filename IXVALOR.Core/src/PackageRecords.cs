using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Renci.SshNet;
using Zeroconf;

namespace IXVALOR.Core;

public record VerifiedPackage(string Archive, PackageManifest Manifest, string ArchiveHash, long Bytes)
{
    // Preview snapshot from preview.png for UI consumers. Never loaded here: a
    // large file would block the thread that drives progress and spinners.
    public byte[]? PreviewPng { get; init; }
}

// What the user reviews and confirms before anything is erased.
public record InstallPlan(DeviceInfo Device, DriveInfo Drive, IReadOnlyList<VerifiedPackage> Packages, long RequiredBytes);

// The canonical identity of a VST3 bundle under resources/plugins, so the marker
// the tool places and the register the device keeps from previous writes refer to
// the same plugin however many times it has been installed.
public record NativePluginIdentity(
    string Manufacturer, string Name, string Version, string Format,
    string Uid, string File32, string File64)
{
    // Every field the Bugdroid reads from product.info, so a tampered bundle naming
    // a traversal path or the product folder gets no further than its own signature.
    public static NativePluginIdentity? Parse(ReadOnlyMemory<byte> bytes)
    {
        // Empty input and anything over 65,536 bytes return null before parsing, which bounds the
        // work spent on an untrusted file.
        if (bytes.Length is 0 or > 64 * 1024) return null;
        // Only JsonException is caught: malformed JSON yields null like any other rejection, while
        // other exceptions still propagate.
        try
        {
            // The document rents pooled buffers and its elements are invalid once it is disposed,
            // so every value is copied out as a string through Read first.
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            // A non-object root, a missing key and a non-string value all become "", which the
            // length check below rejects like an absent field.
            string Read(string key) =>
                root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty(key, out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString() ?? ""
                    : "";
            var info = new NativePluginIdentity(
                Manufacturer: Read("manufacturer"), Name: Read("name"),
                Version: Read("version"), Format: Read("format"),
                Uid: Read("uid"), File32: Read("file32"), File64: Read("file64"));
            // Unchecked interpolation into .MLS or WELTEZA_SYS.INI text would let a plugin
            // name forge install instructions of its own.
            if (new[] { info.Manufacturer, info.Name, info.Version, info.Format, info.Uid }
                    .Any(s => s.Length is 0 or > 160 || s.Any(char.IsControl)) ||
                !System.Version.TryParse(info.Version, out _) ||
                info.File32.Length == 0 && info.File64.Length == 0 ||
                new[] { info.File32, info.File64 }.Any(s => s.Length > 0 && !PackageVerifier.SafePath(s)))
                return null;
            // Version parses as System.Version here, so "1.2.3" passes but "1.2-beta" does not.
            return info;
        }
        catch (JsonException) { return null; }
    }

    // Stable across repacks; vendor and product are the registry's casing
    // untouched, never the generator's slugs.
    public string Key(string productFolder) => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { p = this, d = productFolder }, PackageVerifier.Json))).ToLowerInvariant();
}

// A shape on the front panel: one crop of one image, or a blank rectangle when
// Image is null (the hardware cuts areas no control uses straight out of the buttons).
public record SkinLayer(string? Image, int X, int Y, int Width, int Height);

// A front panel: its size, background colour and the layers drawn on it.
public record SkinPanel(
    int Width, int Height, uint Background,
    IReadOnlyList<SkinLayer> Layers,
    string? TuiSha256 = null);
