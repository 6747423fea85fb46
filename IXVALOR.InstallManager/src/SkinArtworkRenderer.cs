using IXVALOR.Core;
using SkiaSharp;

namespace IXVALOR.App;

/// <summary>Draws a native plug-in's front panel into a static PNG preview.</summary>
internal static class SkinArtworkRenderer
{
    /// <summary>
    /// Fills the canvas with the panel's ARGB background, then draws each layer's image into the
    /// layer's rectangle in order. A layer without an image stays a blank rectangle.
    /// </summary>
    public static byte[] Render(SkinPanel panel, IReadOnlyDictionary<string, byte[]> assets)
    {
        using var surface = SKSurface.Create(new SKImageInfo(panel.Width, panel.Height))
            ?? throw new InvalidDataException("Preview canvas unavailable");
        surface.Canvas.Clear(new SKColor(panel.Background));
        foreach (var layer in panel.Layers)
        {
            if (layer.Image is null || !assets.TryGetValue(layer.Image, out var bytes)) continue;
            using var image = SKImage.FromEncodedData(bytes) ?? throw new InvalidDataException("Unreadable preview layer");
            surface.Canvas.DrawImage(image, SKRect.Create(layer.X, layer.Y, layer.Width, layer.Height));
        }
        using var snapshot = surface.Snapshot();
        using var png = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
