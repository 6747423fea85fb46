/*
 * Tests two parsers. NativeSkinPanel.Parse turns a skin page into a SkinPanel of static image
 * layers. NativePluginIdentity.Parse reads a plugin descriptor. Image builds one Image component,
 * and Parse wraps components and local definitions into a page with a single tab. Both parsers
 * refuse input by returning null rather than throwing.
 */
using System.Text;

namespace IXVALOR.Core.Tests;

public class NativePreviewTests
{
    /// <summary>
    /// extra is appended inside the image data object, for example numFrames or handleName.
    /// boundsExtra is appended inside the bounds object, for example whenVisible.
    /// </summary>
    static string Image(string name, string bounds, string extra = "", string boundsExtra = "") =>
        "{\"bounds\":{\"bounds\":\"" + bounds + "\"" + boundsExtra + "},\"componentData\":{\"type\":\"Image\",\"data\":{\"image\":\"" + name + "\"" + extra + "}}}";

    /// <summary>
    /// In the $$$ raw string only triple braces interpolate, so single braces stay literal JSON.
    /// size is "x y width height", and colour becomes Background.
    /// </summary>
    static SkinPanel? Parse(string size, string colour, string components, string definitions = "") => NativeSkinPanel.Parse(Encoding.UTF8.GetBytes($$$"""
        {"pageData":{"componentDefinitions":{"localComponentDefinitions":[{{{definitions}}}]},
         "tabs":[{"initialSize":"{{{size}}}","componentDefinition":{"backgroundData":{"unfocussed":{"colour":"{{{colour}}}"}},"componentsData":[{{{components}}}]}}]}}
        """));

    [Fact]
    public void PanelKeepsStaticImagesAndFollowsFullCanvasDefinitions()
    {
        // Only top.png and bottom.png survive. The animated knob (64 frames), the handle-bound
        // meter and the hover-only image are dropped. Lower covers the full 800×400 canvas, so its
        // definition is followed. Side covers only 400×400, so it is not followed.
        var panel = Parse("0 0 800 400", "FF202020", string.Join(",",
            Image("top.png", "0 0 800 200"),
            Image("knob.png", "0 200 400 100", ",\"numFrames\":64"),
            Image("meter.png", "0 200 400 100", ",\"handleName\":\"level\""),
            Image("alt.png", "0 200 400 100", "", ",\"whenVisible\":\"Hover\""),
            """{"bounds":{"bounds":"0 0 800 400"},"componentData":{"type":"Lower"}}""",
            """{"bounds":{"bounds":"0 0 400 400"},"componentData":{"type":"Side"}}"""),
            $$$"""{"key":"Lower","value":{"componentsData":[{{{Image("bottom.png", "0 300 800 100")}}}]}},{"key":"Side","value":{"componentsData":[{{{Image("side.png", "0 0 400 400")}}}]}}""");
        Assert.NotNull(panel);
        Assert.Equal((800, 400, 0xFF202020u), (panel.Width, panel.Height, panel.Background));
        Assert.Equal([new SkinLayer("top.png", 0, 0, 800, 200), new SkinLayer("bottom.png", 0, 300, 800, 100)], panel.Layers);
        // The hash is expected as 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", panel.TuiSha256);
    }

    [Fact]
    public void PanelOutsideTheSizeLimitsOrWithUncoveredTransparencyIsRefused()
    {
        // These cases are refused: a width of 300, a 4096×4096 canvas and an origin that is not
        // zero. With a transparent background, a single 800×200 layer is refused while two 800×200
        // halves are accepted. The 400×40 strip covers 16,000 pixels, less than a fifth of 320,000
        // (64,000), so it is refused too.
        Assert.Null(Parse("0 0 300 400", "FF202020", Image("top.png", "0 0 300 200")));
        Assert.Null(Parse("0 0 4096 4096", "FF202020", Image("top.png", "0 0 4096 4096")));
        Assert.Null(Parse("10 0 800 400", "FF202020", Image("top.png", "0 0 800 200")));
        // Without a background colour the layers must cover the whole canvas.
        Assert.Null(Parse("0 0 800 400", "00000000", Image("top.png", "0 0 800 200")));
        Assert.NotNull(Parse("0 0 800 400", "00000000", Image("top.png", "0 0 800 200") + "," + Image("bottom.png", "0 200 800 200")));
        // At least one layer covers a fifth of the canvas.
        Assert.Null(Parse("0 0 800 400", "FF202020", Image("strip.png", "0 0 400 40")));
    }

    /// <summary>
    /// Each case must be refused: empty input, non-JSON, both file fields empty, a non-numeric
    /// version, a newline in the name, a missing uid and a file path climbing out with "..".
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("""{"manufacturer":"AB","name":"Synth","version":"1.0","format":"VST3","uid":"x","file32":"","file64":""}""")]
    [InlineData("""{"manufacturer":"AB","name":"Synth","version":"1.0-beta","format":"VST3","uid":"x","file64":"a.so"}""")]
    [InlineData("""{"manufacturer":"AB","name":"Syn\nth","version":"1.0","format":"VST3","uid":"x","file64":"a.so"}""")]
    [InlineData("""{"manufacturer":"AB","name":"Synth","version":"1.0","format":"VST3","file64":"a.so"}""")]
    [InlineData("""{"manufacturer":"AB","name":"Synth","version":"1.0","format":"VST3","uid":"x","file64":"../a.so"}""")]
    public void NativeDescriptorIsRefused(string json) => Assert.Null(NativePluginIdentity.Parse(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void NativeDescriptorIsReadAndOversizedOneRefused()
    {
        var json = """{"manufacturer":"AB","name":"Synth","version":"1.0.2","format":"VST3","uid":"x","file64":"Synth.so"}""";
        // A missing file32 is read as "". Inflating the uid to 70,000 characters makes the same
        // descriptor refused.
        Assert.Equal(new NativePluginIdentity("AB", "Synth", "1.0.2", "VST3", "x", "", "Synth.so"), NativePluginIdentity.Parse(Encoding.UTF8.GetBytes(json)));
        Assert.Null(NativePluginIdentity.Parse(Encoding.UTF8.GetBytes(json.Replace("\"x\"", "\"" + new string('x', 70000) + "\""))));
    }
}
