/*
 * Builds a native plug-in folder with a descriptor and a two-layer panel layout, imports it into a
 * NativePreviewCache either as a folder or as a zip, and checks the rendered preview pixel by
 * pixel. Import is given two installed products, and only one of them has the package's version.
 * Apply then attaches the cached image to that version only.
 */
using System.IO.Compression;
using System.Text;
using SkiaSharp;
using DriveInfo = IXVALOR.Core.DriveInfo;

namespace IXVALOR.InstallManager.Tests;

public class NativePreviewImportTests
{
    static readonly DriveInfo Drive = new("/dev/sda1", "/media/MPC-SSD", "ext4", "rw", 1, 2) { VolumeId = "x" };
    const string Descriptor = """{"manufacturer":"AB Visual Studio","name":"Synth One","version":"1.0.0","format":"VST2","uid":"abcd","file32":"SynthOne.so","file64":""}""";

    /// <summary>
    /// Encodes a single-colour bitmap as PNG, so each layer's pixels are known exactly.
    /// </summary>
    static byte[] Solid(int width, int height, SKColor colour)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(colour);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>A native package folder: descriptor, a TUI panel of two image layers on a grey background.</summary>
    static string Package(string root)
    {
        var skins = Directory.CreateDirectory(Path.Combine(root, "Synth One", "Plugin Skins")).FullName;
        File.WriteAllText(Path.Combine(root, "Synth One", "plugin.json"), Descriptor);
        File.WriteAllBytes(Path.Combine(skins, "top.png"), Solid(10, 10, SKColors.Red));
        File.WriteAllBytes(Path.Combine(skins, "bottom.png"), Solid(10, 10, SKColors.Blue));
        // The panel is 800x400 with layers over rows 0-200 and 300-400, leaving rows 200-300 to
        // the grey background; the checks sample y 100, 250 and 350 to hit each region.
        File.WriteAllText(Path.Combine(skins, "TUI.json"), """
            {"pageData":{"tabs":[{"initialSize":"0 0 800 400","componentDefinition":{
              "backgroundData":{"unfocussed":{"colour":"FF808080"}},
              "componentsData":[
                {"bounds":{"bounds":"0 0 800 200"},"componentData":{"type":"Image","data":{"image":"top.png"}}},
                {"bounds":{"bounds":"0 300 800 100"},"componentData":{"type":"Image","data":{"image":"bottom.png"}}}]}}]}}
            """);
        return root;
    }

    /// <summary>
    /// Each call parses the same descriptor, so products differ only in version and in whatever a
    /// with expression changes.
    /// </summary>
    static InstalledProduct Installed(string version) =>
        new(Drive, "/media/MPC-SSD/VST2 Plugins/Synth One", "Synth One", version, "plugin", null, false, null, null, null, false, [])
        { NativeIdentity = NativePluginIdentity.Parse(Encoding.UTF8.GetBytes(Descriptor)) };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ImportRendersThePanelAndApplyShowsIt(bool zipped)
    {
        var root = Package(Directory.CreateTempSubdirectory().FullName);
        if (zipped)
        {
            var archive = Directory.CreateTempSubdirectory().FullName;
            // The zip holds the package folder's contents, with Synth One at its top level, and
            // the zip's folder becomes the import root in place of the plain folder.
            ZipFile.CreateFromDirectory(root, Path.Combine(archive, "natives.zip"));
            root = archive;
        }
        var cache = new NativePreviewCache(Directory.CreateTempSubdirectory().FullName);
        var product = Installed("1.0.0");
        // Only the 1.0.0 product matches the package's version; the 2.0.0 product at another path
        // does not, hence one matched, one imported and none missing.
        var result = cache.Import(root, [product, Installed("2.0.0") with { Path = "/media/MPC-SSD/VST2 Plugins/Other" }], SkinArtworkRenderer.Render, default);
        Assert.Equal((1, 1, 0), (result.Matched, result.Imported, result.Missing));

        var shown = cache.Apply(product);
        Assert.Equal("local-native-skin", shown.PreviewKind);
        using var image = SKBitmap.Decode(shown.PreviewPng);
        Assert.Equal((800, 400), (image.Width, image.Height));
        Assert.Equal(SKColors.Red, image.GetPixel(400, 100));
        Assert.Equal(new SKColor(0x80, 0x80, 0x80), image.GetPixel(400, 250));
        Assert.Equal(SKColors.Blue, image.GetPixel(400, 350));
        // Another version of the plug-in gets no preview from this package.
        Assert.Null(cache.Apply(Installed("1.1.0")).PreviewPng);
    }
}
