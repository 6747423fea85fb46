/*
 * Declares the record that carries one native plug-in's preview data between components.
 */
namespace IXVALOR.Core;

public record NativePreviewEntry(
  NativePluginIdentity Identity, string ProductFolder, string ImageSha256, string TuiSha256,
  string Source, IReadOnlyList<SkinLayer> Layers,
  IReadOnlyDictionary<string, string> AssetHashes, string Kind);
