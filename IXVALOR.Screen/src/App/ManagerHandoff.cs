/*
 * Accepts a connection request that another local process hands over as a command-line path to a
 * JSON file, and writes an acknowledgement file beside it. Open checks the argument shape, file
 * name and folder and yields a handoff object. Consume then reads and validates the request, and
 * Report writes one status file. Before each file access the code confirms that the file sits
 * directly in one fixed folder under local application data and that no folder in that chain is a
 * reparse point. Expected I/O, access and format failures become null or a silent return rather
 * than exceptions.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using IXVALOR.Core;
using IXVALOR.Screen;

namespace IXVALOR.App;

/// <summary>
/// Carries the profile and password out of Consume after the fingerprint check; nothing here checks
/// them again.
/// </summary>
internal sealed class ManagerConnection(DeviceProfile profile, string password)
{
    public DeviceProfile Profile { get; } = profile;

    public string Password { get; } = password;
}

internal sealed class ManagerHandoff
{
    /// <summary>
    /// Command-line switch that must be followed by exactly one path; Open accepts only that
    /// two-element argument array.
    /// </summary>
    public const string Argument = "--manager-connection";

    /// <summary>
    /// Upper bound of 65536 bytes, checked against the open stream before the whole file is
    /// buffered.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;

    /// <summary>
    /// Accepts only connection- plus 32 lowercase hex digits plus .json; \A and \z anchor the whole
    /// string, so a trailing newline cannot pass as it could with $.
    /// </summary>
    private static readonly Regex FileName = new(
        "\\Aconnection-[0-9a-f]{32}\\.json\\z",
        RegexOptions.CultureInvariant);

    private readonly string requestPath;
    /// <summary>
    /// Makes Report one-shot: the flag is set before any file work, so a failed attempt is never
    /// retried.
    /// </summary>
    private bool reported;

    public ManagerHandoff(string requestPath)
    {
        this.requestPath = requestPath;
    }

    /// <summary>
    /// Returns null for any other argument shape, a relative path, a name that fails the pattern,
    /// or a file outside the handoff folder; GetFullPath collapses segments such as .. before the
    /// name and directory are compared.
    /// </summary>
    public static ManagerHandoff? Open(string[] args)
    {
        if (args is not [Argument, var path])
            return null;

        try
        {
            if (!Path.IsPathFullyQualified(path))
                return null;
            var full = Path.GetFullPath(path);
            if (!FileName.IsMatch(Path.GetFileName(full)) || !IsHandoffDirectory(full))
                return null;
            return new ManagerHandoff(full);
        }
        catch (Exception exception) when (exception
            is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the request the manager wrote (version 1: profile, host public key, password) while
    /// the file still sits in the trusted folder. The manager deletes the file itself. Null when
    /// anything is missing, too large or does not match the profile's fingerprint.
    /// </summary>
    public ManagerConnection? Consume()
    {
        try
        {
            // Checked again at read time because the folder chain may have changed since Open.
            if (!IsHandoffDirectory(requestPath))
                return null;
            byte[] bytes;
            using (var stream = new FileStream(requestPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Length comes from the open handle, so the size cap and the buffer size refer to
                // the same file.
                if (stream.Length > MaximumBytes)
                    return null;
                bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
            }
            var payload = JsonSerializer.Deserialize<Payload>(bytes, PackageVerifier.Json);
            // A missing JSON field deserializes as null and fails this pattern, as does any
            // version other than 1.
            if (payload is not { Version: 1, Profile: { } profile, HostPublicKey: { } key, Password: { } password })
                return null;
            // "type base64": the fingerprint of the key must be the one the profile trusts.
            var parts = key.Split(' ');
            // Recomputes the fingerprint as SHA-256 of the decoded key blob, base64 with padding
            // trimmed, prefixed SHA256:; a 32-byte hash gives 44 characters ending in one '=',
            // trimmed to 43. Invalid base64 throws FormatException, which is caught below.
            if (parts.Length != 2 || profile.HostFingerprint != "SHA256:" + Convert.ToBase64String(
                    System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(parts[1]))).TrimEnd('='))
                return null;
            return new ManagerConnection(profile, password);
        }
        catch (Exception exception) when (exception
            is IOException or UnauthorizedAccessException or JsonException
            or FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes status connected when error is null, otherwise status error with the message. The
    /// JSON goes to a uniquely named temporary file that is then moved onto the .ack name, so the
    /// .ack name appears only after the stream is fully written and closed; if an .ack already
    /// exists, Move throws and the IOException is swallowed.
    /// </summary>
    public void Report(string? error)
    {
        if (reported)
            return;
        reported = true;
        var ack = requestPath + ".ack";
        var temporary = ack + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var complete = false;
        try
        {
            if (!IsHandoffDirectory(requestPath))
                return;
            using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                // Set once the temporary file exists, so finally knows there may be something to
                // remove; after a successful Move the delete finds no file and does nothing.
                complete = true;
                if (error is null)
                    JsonSerializer.Serialize(stream, new { status = "connected" });
                else
                    JsonSerializer.Serialize(stream, new { status = "error", error });
            }
            File.Move(temporary, ack);
        }
        catch (Exception exception) when (exception
            is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            if (complete)
            {
                try
                {
                    File.Delete(temporary);
                }
                catch (Exception exception) when (exception
                    is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// True only when the path's parent equals the fixed handoff folder, compared
    /// case-insensitively, and that folder and its two parents are real directories rather than
    /// links or junctions. GetAttributes throws for a missing folder, and callers catch that.
    /// </summary>
    private static bool IsHandoffDirectory(string path)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var application = Path.Combine(local, "AB Visual Studio");
        var installer = Path.Combine(application, "MPC Install Manager");
        var trusted = Path.Combine(installer, "screen-handoff");
        return string.Equals(Path.GetDirectoryName(path), trusted, StringComparison.OrdinalIgnoreCase)
            && IsPlainDirectory(application)
            && IsPlainDirectory(installer)
            && IsPlainDirectory(trusted);
    }

    private static bool IsPlainDirectory(string path)
    {
        var attributes = File.GetAttributes(path);
        // Masking both flags yields exactly Directory only when the directory bit is set and the
        // reparse-point bit is clear.
        return (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
            == FileAttributes.Directory;
    }

    /// <summary>
    /// Shape of the request JSON; how property names match depends on the options in
    /// PackageVerifier.Json.
    /// </summary>
    private sealed class Payload
    {
        public int Version { get; init; }

        public DeviceProfile? Profile { get; init; }

        public string? HostPublicKey { get; init; }

        public string? Password { get; init; }
    }
}
