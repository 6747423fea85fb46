/*
 * Opens an SSH session, and optionally an SFTP session, to a device whose host key must match a
 * pinned SHA-256 fingerprint. It then runs shell scripts with bounded output, reads device facts
 * through a probe script, and writes files over SFTP or falls back to shell commands. Instances
 * come only from ConnectAsync. When WriteGuard is set, it is prefixed to every shell command, and
 * each write first runs a no-op script so the guard executes before any SFTP change.
 */
using System.Net.NetworkInformation;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace IXVALOR.Core;
public sealed class RemoteDevice:IDisposable{
 /// <summary>
 /// Prepended as raw shell text to each script. When it is non-null, write methods first run ":" so
 /// that a guard failing with a non-zero exit stops the write with an IOException.
 /// </summary>
 internal string? WriteGuard{get;set;}
 public string HostPublicKey{get;}
 public SshClient Ssh{get;}
 public SftpClient? Sftp{get;}
 public DeviceProfile Profile{get;}
 RemoteDevice(SshClient ssh,SftpClient? sftp,DeviceProfile profile,string publicKey){Ssh=ssh;Sftp=sftp;Profile=profile;HostPublicKey=publicKey;}
 /// <summary>
 /// With a key file, only public-key auth is used, and the password serves as the key's passphrase;
 /// otherwise "none" auth is tried, then the password. If SFTP fails after a matching fingerprint
 /// and without cancellation, that failure is swallowed, leaving Sftp disconnected so writes go
 /// through the shell. When files is false, SFTP is created but never connected.
 /// </summary>
 public static async Task<RemoteDevice> ConnectAsync(DeviceProfile profile,string password,string? keyFile,CancellationToken token,bool files=true){
  Endpoint.Validate(profile.Host,profile.Port,profile.Username);
  string? received=null;string publicKey="";
  ConnectionInfo Info(){var methods=keyFile!=null
   ?new AuthenticationMethod[]{new PrivateKeyAuthenticationMethod(profile.Username,new PrivateKeyFile(keyFile,password))}
   :new AuthenticationMethod[]{new NoneAuthenticationMethod(profile.Username),new PasswordAuthenticationMethod(profile.Username,password)};
   return new ConnectionInfo(profile.Host,profile.Port,profile.Username,methods){Timeout=TimeSpan.FromSeconds(8),RetryAttempts=1};}
  // Trusts a key only if the "SHA256:" plus unpadded Base64 digest equals the pinned fingerprint.
  // Both clients write the same captured variables, so the last key received wins.
  void Capture(BaseClient c){c.HostKeyReceived+=(_,e)=>{publicKey=e.HostKeyName+" "+Convert.ToBase64String(e.HostKey);
    received="SHA256:"+Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(e.HostKey)).TrimEnd('=');e.CanTrust=received==profile.HostFingerprint;};}
  var ssh=new SshClient(Info());ssh.KeepAliveInterval=TimeSpan.FromSeconds(10);
  var sftp=new SftpClient(Info());sftp.KeepAliveInterval=TimeSpan.FromSeconds(10);sftp.OperationTimeout=TimeSpan.FromSeconds(30);
  Capture(ssh);Capture(sftp);
  try{
   await ssh.ConnectAsync(token);
   if(files)try{await sftp.ConnectAsync(token);}catch(SshException)when(received==profile.HostFingerprint&&!token.IsCancellationRequested)
   {sftp.Disconnect();}
   return new RemoteDevice(ssh,sftp,profile,publicKey);
  }catch{ssh.Dispose();sftp.Dispose();if(received!=null&&received!=profile.HostFingerprint)
   throw new HostTrustException(received,profile.HostFingerprint!="");throw;}
 }
 /// <summary>
 /// The whole script is single-quoted into one sh -c argument. The output limit must be 1 to
 /// 12_582_912, and it is checked on stdout plus stderr length only after the command finishes. A
 /// non-zero exit throws with at most 1200 characters of stderr, or with the exit code when stderr
 /// is empty.
 /// </summary>
 public async Task<string> RunAsync(string script,CancellationToken token,int seconds=30,int maximumOutputBytes=4_194_304){
  if(maximumOutputBytes is<=0 or>12_582_912)throw new ArgumentOutOfRangeException(nameof(maximumOutputBytes));
  using var command=Ssh.CreateCommand("sh -c "+Quote((WriteGuard??"")+script));command.CommandTimeout=TimeSpan.FromSeconds(seconds);
  await command.ExecuteAsync(token);var output=command.Result;var error=command.Error;
  PackageVerifier.Require(output.Length+error.Length<=maximumOutputBytes,UiText.Get("Ответ MPC превысил ограничение."));
  if(command.ExitStatus!=0)throw new IOException("MPC: "+(error.Length>0?error[..Math.Min(error.Length,1200)]:
   UiText.Get("операция не выполнена, код ")+command.ExitStatus));
  return output;
 }
 public async Task<(DeviceInfo Device,IReadOnlyList<DriveInfo> Drives)> ProbeAsync(CancellationToken token)
  => DeviceProbe.Parse(await RunAsync(Probe,token));
 /// <summary>
 /// Because of set -eu, the probe fails if /usr/bin/MPC is not executable or the model file is
 /// unreadable. It prints key=value lines, then sections marked by @@. Mounts and df output are cut
 /// at 262144 bytes. A UUID is printed only if it is made of letters, digits, "_" and "-";
 /// otherwise the value is left empty.
 /// </summary>
 const string Probe=@"volume_uuid() {
  uuid=''
  if command -v udevadm >/dev/null 2>&1; then
    uuid=$(udevadm info -q property -n ""$1"" 2>/dev/null | sed -n 's/^ID_FS_UUID=//p')
  fi
  if [ -z ""$uuid"" ] && command -v blkid >/dev/null 2>&1; then
    uuid=$(blkid -s UUID -o value ""$1"" 2>/dev/null || :)
  fi
  if [ -z ""$uuid"" ] && command -v blkid >/dev/null 2>&1; then
    uuid=$(blkid ""$1"" 2>/dev/null | sed -n 's/.*[[:space:]]UUID=""\([^""]*\)"".*/\1/p')
  fi
  case ""$uuid"" in ''|*[!a-zA-Z0-9_-]*) return 1;; esac
  printf '%s\n' ""$uuid""
}
set -eu
test -x /usr/bin/MPC
printf 'uid=%s\n' ""$(id -u)""
printf 'model=%s\n' ""$(tr -d '\000\r\n' </proc/device-tree/model)""
version=$(head -n 1 /tmp/com.akaipro.mpc.version 2>/dev/null || :)
[ -n ""$version"" ] || version=$(head -n 1 /usr/share/Akai/SME0/VERSION 2>/dev/null || :)
printf 'firmware=%s\n' ""$version""
printf 'arch=%s\n' ""$(uname -m)""
identity=$(tr -d '\000\r\n' </proc/device-tree/serial-number 2>/dev/null || :)
[ -n ""$identity"" ] || identity=$(hostname)
printf 'identity=%s\n' ""$identity""
printf '@@MOUNTS\n'
awk '{ bytes += length($0) + 1; if (bytes > 262144) exit; print }' /proc/mounts
printf '\n@@DF\n'
df -Pk 2>/dev/null | awk '{ bytes += length($0) + 1; if (bytes > 262144) exit; print }'
printf '\n@@IDS\n'
awk '$2 ~ /^\/media\// || $2==""/nvme"" {print $1}' /proc/mounts | while IFS= read -r disk; do
    printf '%s=%s\n' ""$disk"" ""$(volume_uuid ""$disk"" || :)""
done";

 public async Task MakeDirectoryAsync(string path,CancellationToken token){
  if(WriteGuard!=null)await RunAsync(":",token); if(Sftp!=null&&Sftp.IsConnected)Sftp.CreateDirectory(path);else await RunAsync("mkdir "+Quote(path),token);}
 public async Task DeleteFileAsync(string path,CancellationToken token){
  if(WriteGuard!=null)await RunAsync(":",token); if(Sftp!=null&&Sftp.IsConnected)Sftp.DeleteFile(path);else await RunAsync("rm -f "+Quote(path),token);}
 public async Task UploadAsync(Stream stream,string path,CancellationToken token,IProgress<long>? progress=null){
  if(WriteGuard!=null)await RunAsync(":",token); if(Sftp!=null&&Sftp.IsConnected){
   var report=progress==null?null:new Progress<UploadFileProgressReport>(r=>progress.Report((long)r.TotalBytesUploaded));
   await Sftp.UploadFileAsync(stream,path,false,report,token);return;}
  // Fallback streams through cat with umask 077, so a newly created file gets owner-only
  // permissions; a null WriteGuard adds nothing.
  using var command=Ssh.CreateCommand("sh -c "+Quote(WriteGuard+"umask 077; cat > "+Quote(path)));
  command.CommandTimeout=TimeSpan.FromHours(12);var execution=command.ExecuteAsync(token);
  try{using(var input=command.CreateInputStream()){byte[] buffer=new byte[64*1024];long sent=0;int read;
   // Sends 64 KiB chunks and reports the cumulative byte count.
   while((read=await stream.ReadAsync(buffer,token))>0){await input.WriteAsync(buffer.AsMemory(0,read),token);sent+=read;progress?.Report(sent);}}
   // Leaving the using block closes stdin, which gives cat its end of input; only then can the
   // command finish.
   await execution;
   if(command.ExitStatus!=0)throw new IOException(UiText.Get("Не удалось передать файл по SSH: ")+command.Error);}
  finally{if(!execution.IsCompleted)command.CancelAsync(false,500);try{await execution;}catch(OperationCanceledException){}}
 }
 /// <summary>
 /// Each embedded quote becomes '\'' so the shell sees one literal word: it's becomes 'it'\''s'.
 /// </summary>
 public static string Quote(string value)=>"'"+value.Replace("'","'\\''")+"'";
 public void Dispose(){if(Sftp!=null)Sftp.Dispose();Ssh.Dispose();}
 /// <summary>
 /// Turns known exception types into user-facing text. A host-key mismatch keeps its own message,
 /// and unknown errors fall back to Message.
 /// </summary>
 public static string Explain(Exception e)=>e switch{
  HostTrustException=>e.Message,SshAuthenticationException=>UiText.Get("MPC доступен, но не принял данные SSH. Это отдельный доступ для установки, не пароль Remote Screen. Проверь Developer Mode и данные входа."),
  System.Net.Sockets.SocketException or SshConnectionException or SshOperationTimeoutException
   =>UiText.Get("Не удалось подключиться к MPC. Проверь общую сеть и Developer Mode. Гостевая Wi-Fi сеть может запрещать связь между устройствами."),
  OperationCanceledException=>UiText.Get("Операция отменена."),
  _=>e.Message};
}
public record ScreenBridgeStatus(bool Ready,string FirmwareHash,string Preload,string Environment);
