/*
 * Caches rendered skin previews for natively installed plugin products and attaches them to those
 * products later. Import scans a root for preview packages and matches each one to an installed
 * plugin by identity and product folder. It then loads the skin panel and its layer images,
 * renders them through the caller's function, and stores the PNG beside a JSON entry that records
 * the hashes. Apply reads both files back and attaches the image only when the entry matches the
 * product and the PNG's SHA-256 equals the recorded hash. Roots and Remember keep a short list of
 * scan roots, and Atomic performs every write.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace IXVALOR.Core;
public record NativePreviewImportResult(int Matched,int Imported,int Missing,IReadOnlyList<string> Products);
public sealed class NativePreviewCache
{
string directory;
public NativePreviewCache(string directory)=>this.directory=directory;
/// <summary>
/// The path ends in the profile as 32 hex digits, then the lowercase hex SHA-256 of the UTF-8
/// device identity, so the identity text itself never appears in the path.
/// </summary>
public static string Scope(string dataDirectory,Guid profile,string deviceIdentity)
{PackageVerifier.Require(profile!=Guid.Empty&&!string.IsNullOrEmpty(deviceIdentity),"Preview cache requires a device profile");return Path.Combine(dataDirectory,"native-previews",profile.ToString("N"),Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceIdentity))).ToLowerInvariant());}
public IReadOnlyList<string> Roots(){
// Any read or parse failure yields an empty list; entries that are not fully qualified paths are
// dropped before the first 16 are kept.
try{return(JsonSerializer.Deserialize<string[]>(NativePreviewPackages.ReadLocal(directory,"roots.json",65536),PackageVerifier.Json)??[]).Where(Path.IsPathFullyQualified).Take(16).ToArray();}catch(Exception ex)when(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException||ex is JsonException||ex is ArgumentException){return Array.Empty<string>();}}
public void Remember(string root){
root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));Directory.CreateDirectory(directory);
// The root is moved to the end, so a 17th distinct root drops the oldest one.
var roots=Roots().Where(p=>p!=root).Append(root).TakeLast(16).ToArray();Atomic("roots.json",JsonSerializer.SerializeToUtf8Bytes(roots,PackageVerifier.Json));
}
static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
public InstalledProduct Apply(InstalledProduct product){
// Since && binds tighter than ||, this returns early for a preview of another kind, a missing
// native identity, or a version that differs from the identity's.
if(product.PreviewPng!=null&&product.PreviewKind!="local-native-skin"||product.NativeIdentity==null||product.Version!=null&&product.Version!=product.NativeIdentity.Version)return product;
try{
var stem=product.NativeIdentity.Key(Path.GetFileName(product.Path));
var entry=JsonSerializer.Deserialize<NativePreviewEntry>(NativePreviewPackages.ReadLocal(directory,stem+".json",131072),PackageVerifier.Json);
// The entry must name the same identity and folder and carry a 64-digit lowercase hex hash, or the
// product is left unchanged.
if(entry?.Identity!=product.NativeIdentity||entry.ProductFolder!=Path.GetFileName(product.Path)||!Regex.IsMatch(entry.ImageSha256,"^[a-f0-9]{64}$")||entry.Kind!="local-native-skin")return product;
var png=NativePreviewPackages.ReadLocal(directory,stem+".png",PackageVerifier.MaximumPreviewBytes);PackageVerifier.ValidatePreview(png);
// On a hash mismatch the cached files are ignored and the product is returned unchanged.
return Hash(png)==entry.ImageSha256?product with{PreviewPng=png,PreviewKind="local-native-skin",PreviewSource=entry.Source,PreviewHash=entry.ImageSha256}:product;
}catch(Exception ex)when(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException||ex is JsonException||ex is ArgumentException){return product;}
}
public NativePreviewImportResult Import(string root,IReadOnlyList<InstalledProduct> installed,Func<SkinPanel,IReadOnlyDictionary<string,byte[]>,byte[]> render,CancellationToken token){
var products=installed.Where(p=>p.Kind=="plugin"&&p.NativeIdentity!=null&&(p.Version==null||p.Version==p.NativeIdentity.Version)).ToArray();
var imported=new HashSet<string>();var seen=new HashSet<string>();
Directory.CreateDirectory(directory);
foreach(var package in NativePreviewPackages.Scan(root,token)){
using(package){
if(!products.Any(p=>p.NativeIdentity==package.Identity&&Path.GetFileName(p.Path)==package.ProductFolder))continue;
// The key is counted as seen even when the import fails, and a later package with the same key is
// tried only while the key is not yet imported.
var key=package.Identity.Key(package.ProductFolder);seen.Add(key);if(imported.Contains(key))continue;
try{
var panel=NativeSkinPanel.Parse(package.Read("Plugin Skins/TUI.json",NativeSkinPanel.MaximumTuiBytes));if(panel==null)continue;
var assets=new Dictionary<string,byte[]>(StringComparer.Ordinal);
// Bytes 16–23 of a PNG hold the big-endian IHDR width and height. If a full-panel layer's image
// has exactly the panel's size, the panel is reduced to that single layer.
foreach(var layer in panel.Layers.Where(l=>l.X==0&&l.Y==0&&l.Width==panel.Width&&l.Height==panel.Height))
try{
var bytes=package.Read("Plugin Skins/"+layer.Image,PackageVerifier.MaximumPreviewBytes);PackageVerifier.ValidatePreview(bytes);
if(BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16,4))!=panel.Width||BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20,4))!=panel.Height)continue;
panel=panel with{Layers=[layer]};assets.Add(layer.Image,bytes);break;
}catch(Exception ex)when(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException){}
var bounded=assets.Values.Sum(b=>(long)b.Length);
// The remaining layers are read in order, and the running total is capped at 32 MiB; cancellation
// is checked before each read.
foreach(var layer in panel.Layers){if(layer.Image is null||assets.ContainsKey(layer.Image))continue;token.ThrowIfCancellationRequested();var bytes=package.Read("Plugin Skins/"+layer.Image,PackageVerifier.MaximumPreviewBytes);PackageVerifier.ValidatePreview(bytes);bounded+=bytes.Length;PackageVerifier.Require(bounded<=32L*1024*1024,"Native preview assets exceed memory bound");assets.Add(layer.Image,bytes);}
var image=render(panel,assets);PackageVerifier.ValidatePreview(image);
var entry=new NativePreviewEntry(package.Identity,package.ProductFolder,Hash(image),panel.TuiSha256,package.Source,panel.Layers,assets.ToDictionary(p=>p.Key,p=>Hash(p.Value)),"local-native-skin");
// The PNG is written before the JSON. Apply needs both files, so an entry never points at an image
// that was not yet stored.
Atomic(key+".png",image);Atomic(key+".json",JsonSerializer.SerializeToUtf8Bytes(entry,PackageVerifier.Json));imported.Add(key);
}catch(Exception ex)when(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException||ex is ArgumentException||ex is NotSupportedException){}
}
}
// Missing counts distinct product keys minus imported ones; for example, 3 keys with 2 imported
// gives 1.
return new(seen.Count,imported.Count,products.Select(p=>p.NativeIdentity!.Key(Path.GetFileName(p.Path))).Distinct().Count()-imported.Count,products.Where(p=>imported.Contains(p.NativeIdentity!.Key(Path.GetFileName(p.Path)))).Select(p=>p.Name).Distinct().ToArray());
}
/// <summary>
/// Refuses to replace a reparse point. It writes to a random temp name and then moves it over the
/// target, and the finally block removes the temp file if the move never happened.
/// </summary>
void Atomic(string name,byte[] bytes){var target=Path.Combine(directory,name);if(File.Exists(target))PackageVerifier.Require((File.GetAttributes(target)&FileAttributes.ReparsePoint)==0,"Linked cache file refused");var temp=target+"."+Guid.NewGuid().ToString("N");try{File.WriteAllBytes(temp,bytes);File.Move(temp,target,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
}
