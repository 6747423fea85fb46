/*
 * Reads files bundled under this assembly's Assets folder as a raw stream, a byte copy or a
 * decoded Bitmap.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace IXVALOR.App;

internal static class Art
{
    public static Stream Open(string file) => AssetLoader.Open(new Uri("avares://" + typeof(Art).Assembly.GetName().Name + "/Assets/" + file));
    public static byte[] Bytes(string file) { using var stream=Open(file); using var copy=new MemoryStream(); stream.CopyTo(copy); return copy.ToArray(); }
    public static Bitmap Bitmap(string file) { using var stream=Open(file); return new Bitmap(stream); }
}
