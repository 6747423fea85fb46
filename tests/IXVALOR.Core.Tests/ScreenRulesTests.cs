/*
 * Tests two things. DesktopScreenPolicy decides from release metadata and helper hashes whether an
 * installed Mac screen app is kept, upgraded or preserved, and whether a candidate is acceptable.
 * ScreenFrames reads a stream made of an "ABMPCSCREEN 1" header line followed by "F seq time
 * length" records carrying PNG bytes and "H" records with no bytes. Frame sequence numbers and
 * times are checked, as are the size of the data and of the image.
 */
using System.Text;
using IXVALOR.Tests;

namespace IXVALOR.Core.Tests;

public class ScreenRulesTests
{
    const string Hash = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    /// <summary>
    /// Builds metadata with fixed product and model fields. The helper hash defaults to Hash.
    /// </summary>
    static MacScreenMetadata Mac(string version, string build, string helper = Hash) =>
        new(DesktopScreenPolicy.Product, version, build, helper, "1", "mpc-native-model");

    [Fact]
    public void InstalledDesktopScreenIsKeptUpgradedOrPreserved()
    {
        // These cases treat 1.2.6 build 27 as the reference. An older 1.2.5 is upgraded, and the
        // reference is kept when the verified hash matches. A newer 1.3.0 is preserved. A
        // different verified hash forces an upgrade. An unverified copy of the same version with
        // another build, or an empty verified hash, throws.
        Assert.Equal(MacScreenDisposition.Upgrade, DesktopScreenPolicy.InstalledDisposition(Mac("1.2.5", "40"), "", false, Hash));
        Assert.Equal(MacScreenDisposition.Keep, DesktopScreenPolicy.InstalledDisposition(Mac("1.2.6", "27"), Hash, true, Hash));
        // Same release whose helper is not the verified one is replaced.
        Assert.Equal(MacScreenDisposition.Upgrade, DesktopScreenPolicy.InstalledDisposition(Mac("1.2.6", "27"), Hash, true, Hash.Replace('a', 'b')));
        Assert.Equal(MacScreenDisposition.PreserveNewer, DesktopScreenPolicy.InstalledDisposition(Mac("1.3.0", "1"), Hash, true, Hash));
        // A newer copy that fails verification is neither kept nor downgraded.
        Assert.Throws<InvalidDataException>(() => DesktopScreenPolicy.InstalledDisposition(Mac("1.2.6", "30"), Hash, false, Hash));
        Assert.Throws<InvalidDataException>(() => DesktopScreenPolicy.InstalledDisposition(Mac("1.2.6", "27"), Hash, true, ""));
    }

    [Fact]
    public void CandidateMustBeTheExactSignedRelease()
    {
        // Only 1.2.6 build 27 with a matching hash passes. Build 28 or another hash throws.
        DesktopScreenPolicy.ValidateCandidate(Mac("1.2.6", "27"), Hash, true);
        Assert.Throws<InvalidDataException>(() => DesktopScreenPolicy.ValidateCandidate(Mac("1.2.6", "28"), Hash, true));
        Assert.Throws<InvalidDataException>(() => DesktopScreenPolicy.ValidateCandidate(Mac("1.2.6", "27"), Hash.Replace('a', 'c'), true));
    }

    /// <summary>
    /// Strings are written as ASCII and byte arrays as they are, and the stream is rewound to 0 for
    /// reading.
    /// </summary>
    static ScreenFrames Frames(params object[] parts)
    {
        var stream = new MemoryStream();
        foreach (var part in parts) stream.Write(part as byte[] ?? Encoding.ASCII.GetBytes((string)part));
        stream.Position = 0;
        return new ScreenFrames(stream);
    }

    [Fact]
    public async Task FramesArriveInOrderWithRepeatsSkipped()
    {
        var png = Png.Header(800, 480);
        // Frames 0, 1 and 2 have times 10, 20 and 30. The zero-length H record is skipped, so the
        // second read returns frame 2. A third read hits the end of the stream.
        var frames = Frames("ABMPCSCREEN 1\n", $"F 0 10 {png.Length}\n", png, "H 1 20 0\n", $"F 2 30 {png.Length}\n", png);
        Assert.Equal(png, await frames.ReadAsync(default));
        Assert.Equal(png, await frames.ReadAsync(default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => frames.ReadAsync(default));
    }

    /// <summary>
    /// Each header is refused: the wrong magic and version, a first frame numbered 1 rather than 0,
    /// an H record first, and a declared length of 9,000,000.
    /// </summary>
    [Theory]
    [InlineData("MPCSCREEN 2\nF 0 10 45\n")]
    [InlineData("ABMPCSCREEN 1\nF 1 10 45\n")]
    [InlineData("ABMPCSCREEN 1\nH 0 10 0\n")]
    [InlineData("ABMPCSCREEN 1\nF 0 10 9000000\n")]
    public async Task FramesOutOfOrderOrOversizedAreRefused(string header) =>
        await Assert.ThrowsAsync<InvalidDataException>(() => Frames(header, Png.Header(800, 480)).ReadAsync(default));

    [Fact]
    public async Task FrameTimeGoingBackOrScreenTooLargeIsRefused()
    {
        var png = Png.Header(800, 480);
        // Time 5 after time 10 is refused. Separately, a PNG 4000 pixels wide is refused.
        var frames = Frames("ABMPCSCREEN 1\n", $"F 0 10 {png.Length}\n", png, $"F 1 5 {png.Length}\n", png);
        await frames.ReadAsync(default);
        await Assert.ThrowsAsync<InvalidDataException>(() => frames.ReadAsync(default));
        await Assert.ThrowsAsync<InvalidDataException>(() => Frames("ABMPCSCREEN 1\nF 0 1 45\n", Png.Header(4000, 480)).ReadAsync(default));
    }
}
