/*
 * Tests PackageVerifier through the Packages helpers: Publish writes a signed package file and
 * Verify checks it into a VerifiedPackage. The damage cases edit a published library ZIP in place
 * with Tamper. Each expects an InvalidDataException whose message starts with the translated
 * refusal and ends with the named file.
 */
using System.IO.Compression;
using IXVALOR.Tests;
using static IXVALOR.Tests.Packages;

namespace IXVALOR.Core.Tests;

public class PackageVerifierTests
{
    [Fact]
    public void PublishedPackageVerifiesWithManifestSizeAndPreview()
    {
        // Files counts four entries: the plugin's descriptor and binary added by Plugin, the
        // preview and the wave. Bytes is the sum of their sizes. The folder SYNTH comes from the
        // id ab-synth.
        var manifest = Manifest("ab-synth", "plugin", "1.2.0", new Dependency("ab-strings", "1.0.0"));
        manifest.Preview = "preview.png";
        var preview = Png.Header(640, 360);
        var path = Publish(manifest, Plugin(manifest, ("preview.png", preview), ("Sounds/a b.wav", Text("wave"))));
        var package = Verify(path);
        Assert.Equal(("ab-synth", "1.2.0", "plugin", "SYNTH"), (package.Manifest.Id, package.Manifest.Version, package.Manifest.Kind, package.Manifest.Folder));
        Assert.Equal(new Dependency("ab-strings", "1.0.0"), Assert.Single(package.Manifest.Dependencies));
        Assert.Equal(package.Manifest.Files.Values.Sum(f => f.Bytes), package.Bytes);
        Assert.Equal(4, package.Manifest.Files.Count);
        Assert.Equal(preview, package.PreviewPng);
        // A signature that is not base64 is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PackageVerifier.ReadSignedManifest(Text("{}"), "not base64", PublisherKey));
    }

    /// <summary>
    /// Payload files are stored under payload/ in the archive, which is why the damage cases name
    /// payload/Strings/a.wav.
    /// </summary>
    static string Library() => Publish(Manifest("ab-strings", "library"), ("Strings/a.wav", Text("aaaa")), ("Strings/b.wav", Text("bbbb")));

    /// <summary>Rewrites a published package's archive, as a damaged or forged download would be.</summary>
    static string Tamper(string path, Action<ZipArchive> change)
    {
        // The archive is disposed before returning, so the changes are written to disk before
        // Verify opens the file.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update)) change(zip);
        return path;
    }

    static string Read(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Deletes the entry and creates it again, so the new entry holds exactly the given bytes.
    /// </summary>
    static void Replace(ZipArchive zip, string name, byte[] bytes)
    {
        zip.GetEntry(name)!.Delete();
        using var stream = zip.CreateEntry(name).Open();
        stream.Write(bytes);
    }

    /// <summary>
    /// The cases are: an edited manifest that breaks the signature, an extra payload file, a 5-byte
    /// file where 4 were signed, same-size content with a different checksum, a path escaping with
    /// "..", a case-changed duplicate of an existing entry, and entry attributes marking a link or
    /// special file.
    /// </summary>
    public static TheoryData<string, Action<ZipArchive>> Damage => new()
    {
        { "Подпись издателя не совпала. Установка запрещена.", zip => Replace(zip, "manifest.json", Text(Read(zip, "manifest.json").Replace("STRINGS", "STRINGZ"))) },
        { "В пакете есть неподписанные файлы.", zip => zip.CreateEntry("payload/extra.txt").Open().Dispose() },
        { "Размер файла не совпал: Strings/a.wav", zip => Replace(zip, "payload/Strings/a.wav", Text("aaaaa")) },
        { "Контрольная сумма не совпала: Strings/a.wav", zip => Replace(zip, "payload/Strings/a.wav", Text("zzzz")) },
        { "Небезопасное или повторяющееся имя в ZIP: ../evil", zip => zip.CreateEntry("../evil").Open().Dispose() },
        { "Небезопасное или повторяющееся имя в ZIP: PAYLOAD/Strings/a.wav", zip => zip.CreateEntry("PAYLOAD/Strings/a.wav").Open().Dispose() },
        { "Ссылки и специальные файлы в пакете запрещены.", zip => zip.GetEntry("payload/Strings/b.wav")!.ExternalAttributes = unchecked((int)0xA1FF0000) },
    };

    [Theory, MemberData(nameof(Damage))]
    public void DamagedPackageIsRefused(string refusal, Action<ZipArchive> change)
    {
        // The text before ':' is translated and must start the message. The text after it, with
        // its leading space, must end the message. For example "Размер файла не совпал:
        // Strings/a.wav" must end with " Strings/a.wav". Without a colon the end check is
        // EndsWith(""), which always passes.
        var error = Assert.Throws<InvalidDataException>(() => Verify(Tamper(Library(), change)));
        Assert.StartsWith(UiText.Get(refusal.Split(':')[0]), error.Message);
        Assert.EndsWith(refusal.Contains(':') ? refusal.Split(':')[1] : "", error.Message);
    }

    [Fact]
    public void PluginNeedsABinaryForEachArchitectureAndItsOwnDescriptor()
    {
        var manifest = Manifest("ab-synth", "plugin");
        manifest.Architectures = ["armv7", "arm64"];
        // Declaring armv7 and arm64 while the package lacks a binary for each of them is refused.
        var error = Assert.Throws<InvalidDataException>(() => Verify(Publish(manifest, Plugin(manifest))));
        Assert.Equal(UiText.Get("В пакете нет бинарника каждой заявленной архитектуры."), error.Message);

        manifest = Manifest("ab-synth", "plugin");
        var files = Plugin(manifest);
        // files[0] is the descriptor and files[1] the binary. Replacing the descriptor's
        // manufacturer, or swapping in an arm64 ELF binary, each gets its own refusal.
        files[0].Item2 = Text("""{"manufacturer":"Someone Else","name":"SYNTH"}""");
        error = Assert.Throws<InvalidDataException>(() => Verify(Publish(manifest, files)));
        Assert.Equal(UiText.Get("Неправильный производитель plugin.json."), error.Message);

        files = Plugin(manifest);
        files[1].Item2 = Elf("arm64");
        error = Assert.Throws<InvalidDataException>(() => Verify(Publish(manifest, files)));
        Assert.Equal(UiText.Get("Архитектура бинарника не соответствует пакету."), error.Message);
    }
}
