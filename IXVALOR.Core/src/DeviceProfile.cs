namespace IXVALOR.Core;

/// <summary>
/// Record value equality compares every field, including HostFingerprint and KeyPath.
/// </summary>
public record DeviceProfile(Guid Id, string Name, string Host, int Port, string Username,
    string HostFingerprint, bool RememberPassword, string? KeyPath = null);

/// <summary>Exact package-independent facts derived from a canonically verified Mac Screen.</summary>
public sealed record MacScreenMetadata(string BundleId, string Version, string Build,
    string HelperSha256, string SequencerProtocol, string SequencerSource);

public record DiscoveredMpc(string Name, string Host);
