/*
 * Builds package payloads, publishes them as .ixvalor files in temporary folders and verifies them
 * against the publisher key copied beside the test binaries. A test usually chains Manifest,
 * optionally Plugin for the payload, then Publish and Verify, and hands the result to the Core's
 * planner or installer.
 */
using System.Text;
using IXVALOR.Core;

namespace IXVALOR.Tests;

/// <summary>Packages made the way the publisher makes them (stubs/Publisher).</summary>
static class Packages
{
    /// <summary>
    /// Read once, when the class is first used; every helper fails at that point if the key file is
    /// absent beside the binaries.
    /// </summary>
    public static readonly byte[] PublisherKey = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "PublisherPublicKey.bin"));

    /// <summary>The first 20 bytes of a Linux shared object for the MPC's architecture.</summary>
    public static byte[] Elf(string architecture) => architecture == "armv7"
        ? [0x7F, 0x45, 0x4C, 0x46, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 3, 0, 40, 0, 1, 0]
        : [0x7F, 0x45, 0x4C, 0x46, 2, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 3, 0, 183, 0, 1, 0];

    public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Name and Folder drop the id's first three characters and upper-case the rest, so ab-m8-kit
    /// gives M8-KIT; only the plugin kind declares an architecture, armv7.
    /// </summary>
    public static PackageManifest Manifest(string id, string kind, string version = "1.0.0", params Dependency[] dependencies) => new()
    {
        Id = id, Name = id[3..].ToUpperInvariant(), Version = version, Kind = kind, Folder = id[3..].ToUpperInvariant(),
        Architectures = kind == "plugin" ? ["armv7"] : [], Dependencies = dependencies
    };

    /// <summary>A plugin's payload: plugin.json naming it, an ARMv7 binary and a preview.</summary>
    public static (string, byte[])[] Plugin(PackageManifest manifest, params (string, byte[])[] more) =>
        [("plugin.json", Text($$"""{"manufacturer":"AB Visual Studio","name":"{{manifest.Name}}","version":"{{manifest.Version}}","format":"VST2","uid":"abcd","file32":"{{manifest.Folder}}.so","file64":""}""")),
         (manifest.Folder + ".so", Elf("armv7")), .. more];

    public static string Publish(PackageManifest manifest, params (string Name, byte[] Bytes)[] files)
    {
        // Each package gets its own temp folder, and its payload subfolder is what Make packs.
        var folder = Directory.CreateTempSubdirectory("ixvalor-package-").FullName;
        var payload = Path.Combine(folder, "payload");
        foreach (var (name, bytes) in files)
        {
            // File names may include subfolders, which are created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(payload, name))!);
            File.WriteAllBytes(Path.Combine(payload, name), bytes);
        }
        // The output is named id-version.ixvalor, for example ab-m8-kit-1.0.0.ixvalor.
        var output = Path.Combine(folder, manifest.Id + "-" + manifest.Version + ".ixvalor");
        IXVALOR.Publisher.Publisher.Make(payload, manifest, output);
        return output;
    }

    public static VerifiedPackage Verify(string path) => PackageVerifier.Verify(path, PublisherKey);
}
