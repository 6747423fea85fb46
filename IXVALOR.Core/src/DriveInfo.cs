/*
 * Mounted-drive record whose comma-separated option string yields the writable and executable
 * flags.
 */
namespace IXVALOR.Core;

public record DriveInfo(
    string Device, string Mount, string FileSystem, string Options,
    long FreeBytes, long TotalBytes)
{
    public string VolumeId { get; init; } = "";
    /// <summary>
    /// Only exact tokens count, so "rw,ro" is read-only while "rox" is not.
    /// </summary>
    public bool Writable =>
        !Options.Split(',').Contains("ro");
    public bool Executable =>
        !Options.Split(',').Contains("noexec");
}
