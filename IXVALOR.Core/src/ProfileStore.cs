/*
 * Keeps the list of saved MPC SSH profiles. Endpoint checks host, port and username and finds the
 * stored host-key fingerprint for an address. ProfileStore loads and saves the list as one JSON
 * file and checks every entry both ways. Remember also decides whether the SSH password goes to
 * Secrets. HostTrustException reports a new or changed host key with its fingerprint.
 */
using System.Net;
using System.Text.Json;

namespace IXVALOR.Core;

public static class Endpoint
{
    /// <summary>
    /// Profiles match on normalized host and exact port, and empty fingerprints are ignored. Two
    /// different stored keys fail, and "" means no key is known yet.
    /// </summary>
    public static string KnownFingerprint(IEnumerable<DeviceProfile> profiles,string host,int port)
    {
        var values=profiles.Where(p=>NormalizeHost(p.Host)==NormalizeHost(host)&&p.Port==port).Select(p=>p.HostFingerprint).Distinct().Where(p=>p!="").ToArray();
        PackageVerifier.Require(values.Length<=1,UiText.Get("Сохранены конфликтующие ключи MPC. Проверь список устройств."));
        return values.FirstOrDefault()??"";
    }

    public static void Validate(string host,int port,string username)
    {
        // Host is an IP literal or letters, digits, dots and hyphens, up to 253 characters. Port
        // is 1 to 65535.
        PackageVerifier.Require(host.Length is >0 and <=253 &&
            (IPAddress.TryParse(host,out _)||System.Text.RegularExpressions.Regex.IsMatch(host,"^[a-zA-Z0-9][a-zA-Z0-9.-]*$")) && port is>0 and<=65535,UiText.Get("Проверь адрес MPC и порт 1–65535."));
        // Username is 1 to 32 characters starting with a letter, digit or underscore.
        PackageVerifier.Require(System.Text.RegularExpressions.Regex.IsMatch(username,"^[a-zA-Z0-9_][a-zA-Z0-9_-]{0,31}$"),UiText.Get("Некорректное имя SSH-пользователя."));
    }

    /// <summary>
    /// IP literals take their canonical form, so "::0001" becomes "::1". Names lose a trailing dot
    /// and are lowercased, so "MPC.local." matches "mpc.local".
    /// </summary>
    internal static string NormalizeHost(string h)=>IPAddress.TryParse(h,out var ip)?ip.ToString():h.TrimEnd('.').ToLowerInvariant();
}

public class ProfileStore(string path)
{
    public IReadOnlyList<DeviceProfile> Load()
    {
        // A missing file means no profiles yet. It is not an error.
        if(!File.Exists(path))return [];
        PackageVerifier.Require(new FileInfo(path).Length<1048576,UiText.Get("Список устройств повреждён."));
        var result=JsonSerializer.Deserialize<List<DeviceProfile>>(File.ReadAllText(path),PackageVerifier.Json)??[];
        // One bad entry makes the whole load fail.
        foreach(var p in result)Endpoint.Validate(p.Host,p.Port,p.Username);
        return result;
    }

    public void Save(IReadOnlyList<DeviceProfile> items)
    {
        PackageVerifier.Require(items.Select(x=>x.Id).Distinct().Count()==items.Count,UiText.Get("Повтор профиля MPC."));
        foreach(var p in items)Endpoint.Validate(p.Host,p.Port,p.Username);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writes a temporary file beside the target, then moves it over the target. The finally
        // block removes the temporary file when the move did not happen.
        var temp=path+"."+Guid.NewGuid()+".tmp";
        try
        {
            File.WriteAllText(temp,JsonSerializer.Serialize(items,PackageVerifier.Json));
            // Owner-only read and write are set before the move, so the saved list never appears
            // with wider permissions.
            if(!OperatingSystem.IsWindows())File.SetUnixFileMode(temp,UnixFileMode.UserRead|UnixFileMode.UserWrite);
            File.Move(temp,path,true);
        }
        finally { if(File.Exists(temp))File.Delete(temp); }
    }
    /// <summary>
    /// Load, filter and save. With no file yet, this saves an empty list.
    /// </summary>
    public void Forget(Guid id)=>Save(Load().Where(p=>p.Id!=id).ToArray());

    /// <summary>
    /// Keeps or deletes the SSH password as the profile asks, then saves the profile in place of its
    /// old entry or after the known ones. Secrets.Set throws off macOS and Windows: the connection
    /// stands, the password is not kept, and the reason is returned beside the saved profile.
    /// </summary>
    public (DeviceProfile Saved,string? NotKept) Remember(IReadOnlyList<DeviceProfile> known,DeviceProfile profile,string password)
    {
        string? notKept=null;
        if(profile.RememberPassword)
            try{Secrets.Set(profile.Id,"ssh",password);}
            catch(PlatformNotSupportedException e){notKept=e.Message;profile=profile with{RememberPassword=false};}
        else Secrets.Delete(profile.Id,"ssh");
        // Replaces the entry with the same Id in place, otherwise appends.
        Save(known.Any(p=>p.Id==profile.Id)?known.Select(p=>p.Id==profile.Id?profile:p).ToArray():known.Append(profile).ToArray());
        return (profile,notKept);
    }
}

/// <summary>
/// Changed is true when the host key differs from the stored one, and false for a first key that
/// still needs confirming. The message carries the fingerprint either way.
/// </summary>
public class HostTrustException(string fingerprint,bool changed):Exception(changed
    ?UiText.Format("Ключ MPC изменился: {0}. Подключение запрещено. Проверь устройство и адрес.",fingerprint)
    :UiText.Format("Новый ключ MPC: {0}. Подтверди его перед первым подключением.",fingerprint))
{
    public string Fingerprint{get;}=fingerprint;
    public bool Changed{get;}=changed;
}
