/*
 * Contract for a disposable package that exposes its source, product folder, plugin identity and
 * size-limited relative reads.
 */
namespace IXVALOR.Core;

public interface INativePreviewPackage : IDisposable
{
    string Source { get; }
    string ProductFolder { get; }
    NativePluginIdentity Identity { get; }
    byte[] Read(string relative, int maximum);
}
