/*
 * Builds a catalogue of products installed on a remote device's drives and finds verified updates
 * for them. InstalledInventory.ReadAsync probes the device and runs ListScript on each drive to
 * get candidate folders. It then runs DetailScript on each folder and hands the report to Parse,
 * which uses the receipt, signature and path to decide whether the product is managed. For signed
 * products it also fetches a preview image and keeps it only if it matches the signed manifest's
 * size and hash. InstalledUpdates.Find matches a managed product against verified packages, and
 * Plan turns a chosen package into an install plan after checking the drive again.
 */
using System.Text.Json;
namespace IXVALOR.Core;
public record InstalledProduct(DriveInfo Drive, string Path, string Name, string? Version, string Kind, string? ProductId, bool Managed, long? OccupiedBytes, InstallDates? Dates, PackageManifest? Manifest, bool SignedReceipt, IReadOnlyList<string> ObservedLinks) { public byte[]? PreviewPng { get; init; } public NativePluginIdentity? NativeIdentity { get; init; } public string? PreviewKind { get; init; } public string? PreviewSource { get; init; } public string? PreviewHash { get; init; } }
/// <summary>
/// An update must have the product's id and kind, install to exactly the product's current path,
/// and carry a strictly higher parsed version. Unmanaged products, or products whose installed
/// version does not parse, get null. Among matches the highest version wins: installed 1.2 with
/// candidates 1.3 and 2.0 yields 2.0.
/// </summary>
public static class InstalledUpdates{public static VerifiedPackage? Find(InstalledProduct product,IEnumerable<VerifiedPackage> packages)=>!product.Managed||!Version.TryParse(product.Version,out var installed)?null:packages.Where(p=>p.Manifest.Id==product.ProductId&&p.Manifest.Kind==product.Kind&&product.Path==product.Drive.Mount+"/"+InstallPlanner.Destination(p.Manifest)&&Version.TryParse(p.Manifest.Version,out var version)&&version>installed).OrderByDescending(p=>Version.Parse(p.Manifest.Version)).FirstOrDefault();
 /// <summary>
 /// Running Find on the candidate alone applies every match rule to it again. The drive is then
 /// looked up in currentDrives by mount, device, volume id and total size, so a different drive now
 /// at the same mount point is refused.
 /// </summary>
 public static InstallPlan Plan(DeviceInfo device,InstalledProduct product,VerifiedPackage candidate,IReadOnlyList<DriveInfo> currentDrives){PackageVerifier.Require(Find(product,[candidate])==candidate,UiText.Get("Нет подходящего проверенного обновления."));var drive=currentDrives.FirstOrDefault(d=>d.Mount==product.Drive.Mount&&d.Device==product.Drive.Device&&d.VolumeId==product.Drive.VolumeId&&d.TotalBytes==product.Drive.TotalBytes);PackageVerifier.Require(drive!=null,UiText.Get("Накопитель продукта изменился. Обнови список."));return InstallPlanner.Create(device,drive!,[candidate],null);}}
public sealed class InstalledInventory(RemoteDevice remote,byte[] publisherKey){
 private readonly RemoteDevice _remote=remote;private readonly byte[] _publisher=publisherKey;
 /// <summary>
 /// Parse derives a product's kind from which of these roots its path falls under.
 /// </summary>
 public static readonly string[] Roots=["VST2 Plugins","AB Libraries","Expansions"];
 private static string Q(string s)=>RemoteDevice.Quote(s);
 /// <summary>
 /// Shell fragment that prints the file as single-line base64 only when it is a regular file, not a
 /// symlink and at most limit bytes. Otherwise it prints nothing, which Parse reads as an empty
 /// field.
 /// </summary>
 private static string ReadSmall(string path,int limit)=>$"if [ -f {Q(path)} ] && [ ! -L {Q(path)} ] && [ \"$(wc -c < {Q(path)})\" -le {limit} ]; then openssl base64 -A < {Q(path)}; fi";
 public static string ListScript(DriveInfo drive)
 {
  PackageVerifier.Require((drive.Mount=="/nvme"||drive.Mount.StartsWith("/media/",StringComparison.Ordinal))&&!drive.Mount.Any(char.IsControl),UiText.Get("Неверный накопитель каталога."));
  string print="printf '%s' \"$1\" | openssl base64 -A; printf '\\n'";
  // Each direct child of a root that is a directory or symlink is printed as its own base64 line,
  // so names with spaces survive the transport. Roots that are missing or are symlinks are
  // skipped.
  return VolumeGuard.ReadOnlyScript(drive)+"set -eu\n"+string.Join("\n",Roots.Select(root=>$"if [ -d {Q(drive.Mount+"/"+root)} ] && [ ! -L {Q(drive.Mount+"/"+root)} ]; then find {Q(drive.Mount+"/"+root)} -mindepth 1 -maxdepth 1 \\( -type d -o -type l \\) -exec sh -c {Q(print)} sh '{{}}' ';'; fi"));
 }
 public static string DetailScript(DriveInfo drive,string path)
 {RequireProductPath(drive,path);
  var s=new System.Text.StringBuilder(VolumeGuard.ReadOnlyScript(drive)+"set -eu\n");
  // Walks from the product path up to / and, if any component is a symlink, reports symlink=1 and
  // stops; Parse then treats the product as unmanaged.
  s.AppendLine($"p={Q(path)}; while [ \"$p\" != / ] && [ -n \"$p\" ]; do if [ -L \"$p\" ]; then printf 'symlink=1\\n'; exit 0; fi; p=${{p%/*}}; [ -n \"$p\" ] || p=/; done");
  // Under set -eu a missing directory makes the script fail here; du -sk reports the size in KiB.
  s.AppendLine($"test -d {Q(path)}");s.AppendLine($"printf 'size='; du -sk {Q(path)} | awk '{{print $1}}'");
  // Each entry prints name= followed by the file's base64 or nothing, with its own size cap, for
  // example 4 MiB for the receipt.
  foreach(var (name,relative,limit) in new[]{("id",".ab-install-id",128),("receipt",".ab-install-receipt.json",4*1024*1024),("signature",".ab-install-manifest.sig",256),("descriptor","plugin.json",64*1024),("dates",".ab-install-dates.json",4*1024),("transaction",".ab-install-transaction",128)})s.AppendLine($"printf '{name}='; {ReadSmall(path+"/"+relative,limit)}; printf '\\n'");
  string print="link=$1; printf 'link='; printf '%s' \"$link\" | openssl base64 -A; printf ':'; readlink -f \"$link\" | openssl base64 -A; printf '\\n'";
  // Symlinks up to two levels down are each reported as base64 link path, a colon, and base64
  // resolved target, at most 32 of them.
  s.AppendLine($"find {Q(path)} -mindepth 1 -maxdepth 2 -type l -exec sh -c {Q(print)} sh '{{}}' ';' | head -n 32");
  return s.ToString();
 }
 /// <summary>
 /// Accepts only a single, non-dot folder name directly under one of the roots. For mount /nvme and
 /// root Expansions the remainder starts at index 5+10+2=17, so /nvme/Expansions/Foo passes and
 /// /nvme/Expansions/Foo/Bar fails.
 /// </summary>
 public static void RequireProductPath(DriveInfo drive,string path)=>PackageVerifier.Require(!path.Any(char.IsControl)&&Roots.Any(r=>path.StartsWith(drive.Mount+"/"+r+"/",StringComparison.Ordinal)&&path[(drive.Mount.Length+r.Length+2)..] is {Length:>0} product&&!product.Contains('/')&&product is not ("."or"..")),UiText.Get("Неверный путь установленного продукта."));
 /// <summary>
 /// Report lines are split at their first '='. Field returns the first value for a name or an empty
 /// string, and Decoded turns malformed base64 into an empty array, so absent or broken fields do
 /// not throw.
 /// </summary>
 public static InstalledProduct Parse(DriveInfo drive,string path,string report,byte[] publisherKey)
 {RequireProductPath(drive,path);PackageVerifier.Require(report.Length<8*1024*1024,UiText.Get("Отчёт каталога слишком большой."));var fields=report.Split('\n').Where(l=>l.Contains('=')).Select(l=>l.Split('=',2)).ToArray();
  string Field(string name)=>fields.FirstOrDefault(p=>p[0]==name)?[1]??"";
  byte[] Decoded(string name){try{return Convert.FromBase64String(Field(name));}catch(FormatException){return [];}}string Text(string name)=>System.Text.Encoding.UTF8.GetString(Decoded(name));
  // The final branch covers Expansions, since RequireProductPath admits only the three roots.
  string? version=null;string name=System.IO.Path.GetFileName(path);var kind=path.StartsWith(drive.Mount+"/VST2 Plugins/",StringComparison.Ordinal)?"plugin":path.StartsWith(drive.Mount+"/AB Libraries/",StringComparison.Ordinal)?"library":"expansion";
  string productId=Text("id").Trim();PackageManifest? receiptManifest=null;bool signed=false;
  // With a signature, the receipt is read through ReadSignedManifest with the publisher key and
  // the product is marked signed. Without one, it is only deserialized and validated. Any of the
  // caught errors leaves the manifest null.
  try{var receipt=Decoded("receipt");if(receipt.Length>0){string signature=Text("signature");if(!string.IsNullOrEmpty(signature)){receiptManifest=PackageVerifier.ReadSignedManifest(receipt,signature,publisherKey);signed=true;}else{receiptManifest=JsonSerializer.Deserialize<PackageManifest>(receipt,PackageVerifier.Json);if(receiptManifest!=null)PackageVerifier.ValidateManifest(receiptManifest);}}}
  catch(Exception e) when(e is JsonException or ArgumentException or InvalidDataException or FormatException){receiptManifest=null;}
  // A product is managed only if every check holds: no symlink on the path, an id of the form ab-
  // followed by lowercase letters, digits or hyphens, and a receipt naming that id and kind. The
  // receipt also needs a one-segment folder whose destination equals this path, the fixed vendor,
  // a 1–120 character name and a version that parses.
  bool managed=Field("symlink")!="1"&&System.Text.RegularExpressions.Regex.IsMatch(productId,"^ab-[a-z0-9][a-z0-9-]{0,70}$")&&receiptManifest?.Id==productId&&receiptManifest.Kind==kind&&PackageVerifier.SafePath(receiptManifest.Folder)&&!receiptManifest.Folder.Contains('/')&&path==drive.Mount+"/"+InstallPlanner.Destination(receiptManifest)&&receiptManifest.Vendor=="AB Visual Studio"&&receiptManifest.Name is {Length:>0 and <=120} n&&!n.Any(char.IsControl)&&Version.TryParse(receiptManifest.Version,out _);
  // An unmanaged product loses its receipt and signed flag. Its name stays the folder name unless
  // plugin.json supplies a valid name and version; an empty or malformed descriptor raises
  // JsonException, which is ignored.
  if(managed){name=receiptManifest!.Name;version=receiptManifest.Version;}else{receiptManifest=null;signed=false;
   try{using var doc=JsonDocument.Parse(Decoded("descriptor"));if(doc.RootElement.ValueKind==JsonValueKind.Object&&doc.RootElement.TryGetProperty("name",out var nameProperty)&&nameProperty.ValueKind==JsonValueKind.String&&nameProperty.GetString() is {Length:>0 and <=120} parsedName&&!parsedName.Any(char.IsControl))name=parsedName;if(doc.RootElement.ValueKind==JsonValueKind.Object&&doc.RootElement.TryGetProperty("version",out var v)&&v.ValueKind==JsonValueKind.String&&v.GetString() is {Length:>0 and <=80} parsedVersion&&!parsedVersion.Any(char.IsControl))version=parsedVersion;}catch(JsonException){}
  }
  var links=new List<string>();
  // Only links inside this product with absolute targets are kept; line breaks that readlink
  // leaves at the end are trimmed.
  foreach(var link in fields.Where(p=>p[0]=="link")){try{var parts=link[1].Split(':',2);if(parts.Length!=2)continue;var linkPath=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));var target=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])).TrimEnd('\r','\n');if(linkPath.StartsWith(path+"/",StringComparison.Ordinal)&&target.StartsWith('/')&&!linkPath.Any(char.IsControl)&&!target.Any(char.IsControl))links.Add(linkPath+" → "+target);}catch(FormatException){}}
  // NumberStyles.None admits only digits, and the 2^53−1 KiB cap keeps the multiply from
  // overflowing. For example "2048" gives 2097152 bytes, and an empty field gives null.
  long? size=long.TryParse(Field("size"),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var kib)&&kib>=0&&kib<=9007199254740991L?kib*1024:null;
  var dates=managed?InstallDates.Parse(Text("dates"),productId,version,Text("transaction").Trim()):null;
  return new InstalledProduct(drive,path,name,version,kind,managed?productId:null,managed,size,dates,receiptManifest,signed,links){NativeIdentity=NativePluginIdentity.Parse(Decoded("descriptor"))};
 } 
 /// <summary>
 /// The probed device must still equal the one the caller expects before any drive is read.
 /// </summary>
 public async Task<IReadOnlyList<InstalledProduct>> ReadAsync(DeviceInfo expected,CancellationToken token)
 {(var device,var drives)=await _remote.ProbeAsync(token);PackageVerifier.Require(device==expected,UiText.Get("Устройство изменилось. Подключись заново."));
  // A drive listing more than 256 entries stops the whole read.
  var products=new List<InstalledProduct>();foreach(var drive in drives){var lines=(await _remote.RunAsync(ListScript(drive),token,60,4*1024*1024)).Split('\n',StringSplitOptions.RemoveEmptyEntries);PackageVerifier.Require(lines.Length<=256,UiText.Get("Слишком много продуктов. Проверка каталога остановлена."));
   foreach(var line in lines){var entries=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(line)).Split('\0',StringSplitOptions.RemoveEmptyEntries);PackageVerifier.Require(entries.Length<=256,UiText.Get("Слишком много продуктов. Проверка каталога остановлена."));foreach(var path in entries){token.ThrowIfCancellationRequested();
    // A folder name with a control character is no product path, so that entry alone is passed over.
    if(path.Any(char.IsControl))continue;
    var item=Parse(drive,path,await _remote.RunAsync(DetailScript(drive,path),token,90,12*1024*1024),_publisher);
    // The check script exits quietly when any component of the preview path is a symlink, which
    // gives empty output and so no preview. Bytes are kept only if they pass ValidatePreview and
    // match the length and lowercase hex SHA-256 recorded for that file in the signed manifest.
    // Decode or validation errors just leave the product without a preview.
    if(item.SignedReceipt&&item.Manifest?.Preview is string previewName){var previewPath=path+"/"+previewName;string check="p="+Q(previewPath)+"; while [ \"$p\" != / ] && [ -n \"$p\" ]; do [ ! -L \"$p\" ] || exit 0; p=${p%/*}; [ -n \"$p\" ] || p=/; done\n";var preview=await _remote.RunAsync(VolumeGuard.ReadOnlyScript(drive)+check+ReadSmall(previewPath,PackageVerifier.MaximumPreviewBytes),token,30,12*1024*1024);if(preview.Length>0){try{var bytes=Convert.FromBase64String(preview);PackageVerifier.ValidatePreview(bytes);if(bytes.Length==item.Manifest.Files[previewName].Bytes&&Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant()==item.Manifest.Files[previewName].Sha256)item=item with{PreviewPng=bytes,PreviewKind="signed-package",PreviewSource=previewName,PreviewHash=item.Manifest.Files[previewName].Sha256};}catch(Exception e) when(e is FormatException or InvalidDataException){}}}
    products.Add(item);}}}
  // Sorting by name ignoring case, then by path, keeps the order stable when names repeat across
  // drives.
  return products.OrderBy(p=>p.Name,StringComparer.OrdinalIgnoreCase).ThenBy(p=>p.Path,StringComparer.Ordinal).ToArray();
 }
}
