using System.Buffers.Binary;

namespace IXVALOR.Tests;

static class Png
{
    /// <summary>A PNG signature, IHDR of the given size and IEND: what the header checks read.</summary>
    public static byte[] Header(int width, int height)
    {
        var png = new byte[45];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        "IEND"u8.CopyTo(png.AsSpan(37));
        return png;
    }
}
