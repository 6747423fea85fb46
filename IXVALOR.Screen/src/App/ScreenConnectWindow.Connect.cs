/*
 * Opens a remote MPC screen either from this window's own form or from an Install Manager handoff.
 * Both paths connect as root with files: false, probe only for DeviceInfo, and hand the connection
 * to Show. Show closes any earlier viewer and connection before starting a RemoteWindow. The form
 * path asks before trusting a key with no saved fingerprint and saves the profile. The handoff
 * path never asks: it refuses when the saved fingerprint differs from the one handed over. It
 * answers the handoff through Report on failure, or passes Report on to the window.
 */
using IXVALOR.Core;

namespace IXVALOR.App;

public partial class ScreenConnectWindow
{
    const string HandoffKeyConflict = "Ключ MPC из установщика отличается от сохранённого в IXVALOR Screen. Проверь устройство и адрес.";
    const string HandoffFailure = "Не удалось открыть подключение из установщика MPC. Проверь сеть и данные SSH.";

    /// <summary>
    /// Connects as root without SFTP, trusting the key saved for this host and port; a first
    /// contact asks to trust the device key. The profile is saved and the remote screen opened.
    /// </summary>
    async Task Connect()
    {
        RemoteDevice? remote = null;
        DeviceInfo info;
        try
        {
            var address = host.Text?.Trim() ?? "";
            // An empty port box gives 22.
            var number = (int)(port.Value ?? 22);
            var secret = password.Text ?? "";
            var known = profiles.Load();
            var profile = new DeviceProfile(selected?.Id ?? Guid.NewGuid(), selected?.Name ?? address, address, number, "root",
                Endpoint.KnownFingerprint(known, address, number), remember.IsChecked == true, key);
            SetStatus("Подключение к экрану MPC…");
            try
            {
                remote = await RemoteDevice.ConnectAsync(profile, secret, key, CancellationToken.None, files: false);
            }
            catch (HostTrustException trust) when (!trust.Changed)
            {
                if (!await Dialogs.Confirm(this, ScreenText.Get("Первое подключение"),
                        ScreenText.Format("{0}\n\nКлюч устройства:\n{1}", address, trust.Fingerprint), ScreenText.Get("Подключиться")))
                {
                    SetStatus(InitialStatus);
                    return;
                }
                profile = profile with { HostFingerprint = trust.Fingerprint };
                remote = await RemoteDevice.ConnectAsync(profile, secret, key, CancellationToken.None, files: false);
            }
            info = (await remote.ProbeAsync(CancellationToken.None)).Device;
            // A new profile is named after the probed model; a selected profile keeps its name.
            if (selected is null) profile = profile with { Name = info.Model };
            (profile, var notKept) = profiles.Remember(known, profile, secret);
            selected = profile;
            SetStatus(notKept ?? InitialStatus);
        }
        catch (Exception ex)
        {
            // Any failure, including the reconnect, the probe or the save, disposes the connection
            // and shows RemoteDevice.Explain's text. The profile is saved only after a successful
            // probe.
            remote?.Dispose();
            SetStatus(RemoteDevice.Explain(ex), true);
            return;
        }
        await Show(remote, info, null);
    }

    /// <summary>
    /// Connects with the profile and password the Install Manager handed over. The handoff is
    /// acknowledged at the first frame, or with the failure.
    /// </summary>
    async Task Connect(ManagerConnection request, ManagerHandoff handoff)
    {
        RemoteDevice? remote = null;
        DeviceInfo info;
        try
        {
            var trusted = Endpoint.KnownFingerprint(profiles.Load(), request.Profile.Host, request.Profile.Port);
            // When a fingerprint is already saved for this host and port and differs from the one
            // handed over, the handoff stops before any network contact.
            if (trusted != "" && trusted != request.Profile.HostFingerprint)
            {
                SetStatus(HandoffKeyConflict, true);
                handoff.Report(ScreenText.Get(HandoffKeyConflict));
                return;
            }
            SetStatus("Подключение к экрану MPC…");
            // A HostTrustException here is not offered for confirmation; it ends as the generic
            // handoff failure.
            remote = await RemoteDevice.ConnectAsync(request.Profile, request.Password, request.Profile.KeyPath, CancellationToken.None, files: false);
            info = (await remote.ProbeAsync(CancellationToken.None)).Device;
        }
        catch (Exception)
        {
            remote?.Dispose();
            SetStatus(HandoffFailure, true);
            handoff.Report(ScreenText.Get(HandoffFailure));
            return;
        }
        await Show(remote, info, handoff.Report);
    }

    /// <summary>Replaces any open screen with one on this connection; a session failure shows in the status.</summary>
    async Task Show(RemoteDevice remote, DeviceInfo info, Action<string?>? report)
    {
        // The old viewer and connection are released before the new ones are stored, so viewer ==
        // window later tells whether this window is still the current one.
        viewer?.Close();
        connection?.Dispose();
        connection = remote;
        var window = viewer = new RemoteWindow(remote, info);
        window.Show();
        try
        {
            await window.Start(report);
        }
        catch (Exception ex)
        {
            // A failure from a window that a later Show has already replaced does not overwrite
            // the status.
            if (viewer == window) SetStatus(ex.Message, true);
        }
    }
}
