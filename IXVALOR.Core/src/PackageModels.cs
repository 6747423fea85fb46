/*
 * Data shapes for a package manifest: identity, version, kind, compatibility limits, dependencies
 * and the hash and size expected for each file.
 */
namespace IXVALOR.Core;
public record Dependency(string Id, string MinimumVersion);
public record PackageFile(string Sha256, long Bytes);
public class PackageManifest
{
    public int Schema { get; set; } = 2;
    public string Vendor { get; set; } = "AB Visual Studio";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Kind { get; set; } = "plugin";
    public string Folder { get; set; } = "";
    public string? Preview { get; set; }
    public string MinimumFirmware { get; set; } = "3.10.1";
    public string[] Architectures { get; set; } = Array.Empty<string>();
    public Dependency[] Dependencies { get; set; } = Array.Empty<Dependency>();
    /// <summary>
    /// Keyed by string; each value gives the expected SHA-256 text and byte count.
    /// </summary>
    public Dictionary<string, PackageFile> Files { get; set; } = new();
}
