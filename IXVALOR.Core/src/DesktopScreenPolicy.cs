/*
 * Checks a bundled desktop companion package against one exact version and build, and decides what
 * to do with a copy that is already installed. Parse normalizes version strings and Build reads
 * the build number. Integrity combines the bundle id, the sequencer contract fields, a
 * 64-hex-digit helper checksum matched against the computed one, and the caller's signature
 * result. ValidateCandidate throws through PackageVerifier.Require unless the candidate is exactly
 * the required release and passes Integrity. InstalledDisposition turns an installed copy into
 * Upgrade, Keep or PreserveNewer.
 */
using System.Linq;

namespace IXVALOR.Core;

public enum MacScreenDisposition { Missing, Upgrade, Keep, Downgrade, PreserveNewer }

/// <summary>Strict Mac Screen release policy.</summary>
public static class DesktopScreenPolicy
{
    public const string Product = "com.prinovia.mpcscreen";
    public const string RequiredMacVersion = "1.2.6";
    public const int RequiredMacBuild = 27;
    static readonly Version Minimum = new(RequiredMacVersion);

    static Version? Parse(string value)
    {
        // A version without a third component is rejected, so "1.2" gives null.
        if (!Version.TryParse(value, out var version) || version.Build < 0) return null;
        return version.Revision == 0 ? new Version(version.Major, version.Minor, version.Build) : version;
    }
    /// <summary>
    /// A non-numeric build becomes -1, which Integrity rejects and which never equals or exceeds
    /// RequiredMacBuild.
    /// </summary>
    static int Build(MacScreenMetadata metadata) => int.TryParse(metadata.Build, out var build) ? build : -1;
    /// <summary>
    /// Exactly 64 hex digits of either case, the length of a hex SHA-256.
    /// </summary>
    static bool Hash(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    static bool Integrity(MacScreenMetadata metadata, string actualHelperHash, bool signatureValid) =>
        metadata.BundleId == Product && Build(metadata) >= 0 && metadata.SequencerProtocol == "1" &&
        metadata.SequencerSource == "mpc-native-model" && Hash(metadata.HelperSha256) && Hash(actualHelperHash) &&
        Same(metadata.HelperSha256, actualHelperHash) && signatureValid;

    /// <summary>Whether the reported version is at least the required one.</summary>
    public static bool NeedsRuntimeInspection(MacScreenMetadata metadata)
    {
        var version = Parse(metadata.Version);
        // An unparseable version gives false.
        return version is not null && version >= Minimum;
    }

    /// <summary>Rejects any non-exact embedded identity or native sequencer contract.</summary>
    public static void ValidateCandidate(MacScreenMetadata metadata, string actualHelperHash, bool signatureValid)
    {
        // Version and build must both match exactly, so 1.2.6 build 28 is rejected here.
        PackageVerifier.Require(Parse(metadata.Version) == Minimum && Build(metadata) == RequiredMacBuild,
            "Bundled Mac Screen must be 1.2.6 build 27.");
        PackageVerifier.Require(Integrity(metadata, actualHelperHash, signatureValid),
            "Bundled Mac Screen signature, native sequencer metadata or helper checksum is invalid.");
    }

    /// <summary>Rejects an absent expected checksum because no foreign presence may be trusted as Keep.</summary>
    public static MacScreenDisposition InstalledDisposition(MacScreenMetadata metadata, string actualHelperHash,
        bool signatureValid, string expectedHelperHash)
    {
        // Checked first, so a malformed expected checksum throws even when the installed copy
        // would only be upgraded.
        PackageVerifier.Require(Hash(expectedHelperHash), "Verified Mac Screen helper checksum is missing.");
        var version = Parse(metadata.Version);
        // A missing, unparseable or older version is upgraded without any integrity check.
        if (version is null || version < Minimum) return MacScreenDisposition.Upgrade;
        var build = Build(metadata);
        // Newer means a higher version, or the same version with a build above 27.
        var newer = version > Minimum || build > RequiredMacBuild;
        // At the same version the helper must also match the expected checksum; a higher version
        // only needs Integrity.
        var verified = Integrity(metadata, actualHelperHash, signatureValid) &&
            (version > Minimum || Same(actualHelperHash, expectedHelperHash));
        if (newer)
        {
            // A newer copy that fails verification throws instead of being replaced or downgraded.
            PackageVerifier.Require(verified, "Newer installed Mac Screen failed verification; it was preserved without downgrade.");
            return MacScreenDisposition.PreserveNewer;
        }
        // Example: 1.2.6 build 27 that verifies gives Keep, while build 26 or a failed check gives
        // Upgrade.
        return build == RequiredMacBuild && verified ? MacScreenDisposition.Keep : MacScreenDisposition.Upgrade;
    }
}
