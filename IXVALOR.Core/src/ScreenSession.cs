/*
 * Streams the remote screen and forwards input over one SSH command. RunAsync sends a helper
 * binary on stdin, and the remote shell verifies its hash and runs it. ScreenFrames decodes PNG
 * frames from stdout, and stderr lines go to the status callback. SendAsync writes input packets
 * to the same stdin after the helper bytes, but only while RunAsync holds an open input stream.
 * Dispose cancels the whole session.
 */
using System.Security.Cryptography;
using static IXVALOR.Core.PackageVerifier;

namespace IXVALOR.Core;

/// <summary>Live display session.</summary>
public sealed class ScreenSession : IDisposable
{
    private readonly RemoteDevice remote;
    private readonly byte[] helper;
    private readonly string expectedHash;
    private Renci.SshNet.SshCommand? command;
    private Stream? input;
    private readonly CancellationTokenSource cancel = new();
    private readonly SemaphoreSlim inputLock = new(1, 1);

    public ScreenSession(RemoteDevice remote, byte[] helper, string expectedHash)
    { this.remote = remote; this.helper = helper; this.expectedHash = expectedHash; }

    public async Task RunAsync(Action<byte[]> frame, Action<string> status)
    {
        // The helper's hash is checked locally before anything is sent.
        Require(Convert.ToHexString(SHA256.HashData(helper)).ToLowerInvariant() == expectedHash,
            "Помощник экрана повреждён.");
        var id = Guid.NewGuid().ToString("N");
        // dd reads exactly the helper's length from stdin, leaving the rest of stdin for control
        // packets. A background command in non-interactive sh would otherwise get /dev/null, hence
        // `exec 3<&0` and `<&3`. The 43200-second duration equals the 12-hour CommandTimeout.
        var script = $$"""
        set -eu
        umask 077
        [ "$(uname -m)" = armv7l ] || { echo 'Эта версия экрана поддерживает только ARMv7 MPC' >&2; exit 1; }
        actual=$(sha256sum /usr/bin/MPC)
        case "${actual%% *}" in
        753f838ca362d42c8cc3f5c9c3fcc604ba076b5919212e0301923a3c11c93494|06cf5baa640c4550c2a831ce2828a852247d20a9bb385c55146e5b2baaef086f) ;;
        *) echo 'Эта сборка MPC ещё не проверена нашим экраном' >&2; exit 1;;
        esac
        awk '$2=="/run" && $3=="tmpfs" {found=1} END {exit !found}' /proc/mounts
        WORK=/run/ixvalor-screen-{{id}}
        mkdir "$WORK"
        child=
        cleanup() { [ -z "$child" ] || kill "$child" 2>/dev/null || :; rm -f "$WORK/capture"; rmdir "$WORK" 2>/dev/null || :; }
        trap cleanup EXIT HUP INT TERM
        dd bs=1 count={{helper.Length}} 2>/dev/null > "$WORK/capture"
        printf '{{expectedHash}}  %s/capture\n' "$WORK" | sha256sum -c - >&2
        chmod 700 "$WORK/capture"
        exec 3<&0
        "$WORK/capture" --fps 10 --duration 43200 --show-touches 1 --control 1 <&3 &
        child=$!
        wait "$child"
        """;
        command = remote.Ssh.CreateCommand("sh -c " + RemoteDevice.Quote(script));
        command.CommandTimeout = TimeSpan.FromHours(12);
        // The command starts before the input stream is created. The helper bytes are written
        // first so that dd receives them ahead of any packets.
        var execution = command.ExecuteAsync(cancel.Token);
        input = command.CreateInputStream();
        await input.WriteAsync(helper, cancel.Token);
        await input.FlushAsync(cancel.Token);
        // Lines of 2048 characters or more are dropped rather than passed to status.
        var stderr = Task.Run(async () =>
        {
            using var reader = new StreamReader(command.ExtendedOutputStream);
            while (await reader.ReadLineAsync(cancel.Token) is { } line) if (line.Length < 2048) status(line);
        }, cancel.Token);
        try
        {
            var decoder = new ScreenFrames(command.OutputStream);
            while (!cancel.IsCancellationRequested)
            {
                var png = await decoder.ReadAsync(cancel.Token);
                if (png is not null) frame(png);
            }
        }
        catch (EndOfStreamException)
        {
            await execution; await stderr;
            if (command.ExitStatus != 0)
                throw new IOException("Экран MPC недоступен для этой сборки. Проверь сообщение и совместимость.");
        }
        finally
        {
            // Setting input to null makes later SendAsync calls no-ops before the command is
            // cancelled.
            input.Dispose(); input = null;
            try { command.CancelAsync(false, 500); } catch { }
            try { await execution; } catch (OperationCanceledException) { }
            try { await stderr; } catch (OperationCanceledException) { }
            command.Dispose();
        }
    }

    /// <summary>Serializes UI-originated input without ever writing to a closed or cancelled pipe.</summary>
    public async Task SendAsync(byte[] packet)
    {
        // Returns early if the session hasn't started or was cancelled, and checks input again
        // inside the lock.
        if (input is null || cancel.IsCancellationRequested) return;
        await inputLock.WaitAsync();
        try
        {
            if (input is not null) { await input.WriteAsync(packet); await input.FlushAsync(); }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The display loop reports the session failure; sudden disconnect is not an unhandled task fault.
        }
        finally { inputLock.Release(); }
    }

    /// <summary>
    /// Five-byte packet: phase, then x and y as little-endian 16-bit values (x=300 gives 44, 1).
    /// Phase-2 packets are dropped while another write holds the lock.
    /// </summary>
    public Task TouchAsync(byte phase, int x, int y) => phase == 2 && inputLock.CurrentCount == 0 ? Task.CompletedTask : SendAsync([phase, (byte)(x & 255), (byte)(x >> 8), (byte)(y & 255), (byte)(y >> 8)]);
    public Task ControlAsync(byte control) => SendAsync([6, control, 0, 0, 0]);
    /// <summary>
    /// Cancelling the token ends the RunAsync read loop. Errors while closing the input and the
    /// command are swallowed.
    /// </summary>
    public void Dispose() { cancel.Cancel(); try { input?.Dispose(); } catch { } try { command?.CancelAsync(false, 500); } catch { } }
}
