/*
 * Connect builds a profile from the form fields, carrying the fingerprint already saved for this
 * host and port, and opens a RemoteDevice. When the key is unknown it asks the user, then
 * reconnects trusting the fingerprint the device presented. It then probes the device and its
 * drives. Only after the probe succeeds is the previous connection disposed and the per-device
 * state reset, so a failed attempt leaves the old session and its data in place. The profile is
 * then remembered with the password, and the status shows the model and firmware.
 */
using IXVALOR.Core;
using DriveInfo = IXVALOR.Core.DriveInfo;

namespace IXVALOR.App;

public partial class MainWindow
{
    /// <summary>
    /// Connects as root (the probe requires uid 0), trusting the key already saved for this host and
    /// port. A first contact asks to trust the device key; a changed key is refused by RemoteDevice.
    /// </summary>
    private async Task Connect(CancellationToken token)
    {
        var known = profiles.Load();
        // An empty keyFile means no key file, so null is passed.
        var profile = new DeviceProfile(selectedProfile?.Id ?? Guid.NewGuid(), deviceName, host, port, "root",
            Endpoint.KnownFingerprint(known, host, port), remember, keyFile == "" ? null : keyFile);
        RemoteDevice connection;
        try
        {
            connection = await RemoteDevice.ConnectAsync(profile, password, profile.KeyPath, token);
        }
        catch (HostTrustException trust) when (!trust.Changed)
        {
            if (!await Dialogs.Confirm(this, UiText.Get("Первое подключение"),
                    UiText.Format("{0}\n\nКлюч устройства:\n{1}", profile.Name + " · " + host, trust.Fingerprint),
                    UiText.Get("Подключиться")))
            {
                status.Text = UiText.Get("Готов к подключению");
                return;
            }
            // Only a key with no saved fingerprint (Changed false) reaches this point; a changed
            // key propagates from the first ConnectAsync. The fingerprint the device presented
            // becomes the trusted one for the second attempt.
            profile = profile with { HostFingerprint = trust.Fingerprint };
            connection = await RemoteDevice.ConnectAsync(profile, password, profile.KeyPath, token);
        }
        DeviceInfo info;
        IReadOnlyList<DriveInfo> found;
        try
        {
            (info, found) = await connection.ProbeAsync(token);
        }
        catch
        {
            // A failed probe disposes only the new connection and rethrows, so remote, device and
            // drives still describe the previous device.
            connection.Dispose();
            throw;
        }
        // Everything read through the previous connection starts afresh.
        remote?.Dispose();
        remote = connection;
        device = info;
        drives = found;
        selectedDrive = null;
        plan = null;
        savedInstallations = Array.Empty<SavedInstallation>();
        screenReady = false;
        installedProducts = Array.Empty<InstalledProduct>();
        inventoryReadAt = null;
        (profile, var notKept) = profiles.Remember(known, profile, password);
        selectedProfile = profile;
        connectedPassword = password;
        var connected = UiText.Format("Подключён {0} · MPC OS {1}", info.Model, info.Firmware);
        AppendLog(connected + " · " + host + ":" + port);
        // notKept, when not null, is a message from Remember that is appended to the status.
        status.Text = notKept is null ? connected : connected + ". " + notKept;
        page = 1;
    }
}
