// Stand-in for the publisher's signing tool: makes a package from a payload folder and the
// manifest's fields, signed with the development key whose public half the Install Manager embeds.
// Usage: Publisher --payload DIR --out FILE --id ab-... --name NAME --version 1.0.0 --kind plugin
//   --folder FOLDER [--minimum-firmware 3.10.1] [--architectures armv7,arm64]
//   [--dependency ab-id:1.0.0]... [--preview preview.png]
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IXVALOR.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace IXVALOR.Publisher;

public static class Publisher
{
    public static int Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        string Required(string name) => Option(name) ?? throw new ArgumentException("missing " + name);
        var manifest = new PackageManifest
        {
            Id = Required("--id"), Name = Required("--name"), Version = Required("--version"),
            Kind = Required("--kind"), Folder = Required("--folder"), Preview = Option("--preview"),
            MinimumFirmware = Option("--minimum-firmware") ?? "3.10.1",
            Architectures = Option("--architectures")?.Split(',') ?? [],
            Dependencies = args.Select((a, i) => a == "--dependency" && i + 1 < args.Length ? args[i + 1].Split(':') : null)
                .OfType<string[]>().Select(d => new Dependency(d[0], d[1])).ToArray()
        };
        Make(Required("--payload"), manifest, Required("--out"));
        return 0;
    }

    /// <summary>
    /// Lists every payload file with its SHA-256 and size in the manifest, signs the raw manifest
    /// bytes (Ed25519, base64 in manifest.sig) and writes manifest.json, manifest.sig and payload/.
    /// </summary>
    public static void Make(string payload, PackageManifest manifest, string output)
    {
        manifest.Files = Directory.EnumerateFiles(payload, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .ToDictionary(f => Path.GetRelativePath(payload, f).Replace('\\', '/'), f =>
            {
                using var stream = File.OpenRead(f);
                return new PackageFile(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), stream.Length);
            });
        var raw = JsonSerializer.SerializeToUtf8Bytes(manifest, PackageVerifier.Json);
        var key = Convert.FromBase64String(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "development-private-key.txt")));
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(key, 0));
        signer.BlockUpdate(raw, 0, raw.Length);
        File.Delete(output);
        using var zip = ZipFile.Open(output, ZipArchiveMode.Create);
        foreach (var (name, bytes) in new[] { ("manifest.json", raw), ("manifest.sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.GenerateSignature()))) })
            using (var entry = zip.CreateEntry(name).Open()) entry.Write(bytes);
        foreach (var name in manifest.Files.Keys) zip.CreateEntryFromFile(Path.Combine(payload, name), "payload/" + name);
    }
}
