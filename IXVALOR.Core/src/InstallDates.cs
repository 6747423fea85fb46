/*
 * Records when a package was first installed and last updated, tied to one product, version and
 * transaction. Create builds the new record from a newline-separated previous-state text, reusing
 * the earlier first-install time when the old record still validates. Parse is the validator: it
 * returns null for any record that fails its checks.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace IXVALOR.Core;

public record InstallDates
    (string ProductId, string Version, string Transaction, DateTimeOffset? FirstInstalledUtc, DateTimeOffset UpdatedUtc) {
    /// <summary>Carry the first-install time across package updates.</summary>
    public static InstallDates Create(PackageManifest current, string transaction, string previousState, DateTimeOffset now) {
        // Row 0 is a marker, and rows 1, 2 and 3 hold the previous dates JSON, transaction and
        // manifest.
        DateTimeOffset? firstInstalled = null; string[] rows = previousState.Split('\n');
        // Rows 1 to 3 are Base64 values so quotation characters in a path or
        // manifest cannot change the state token syntax.
        string Decode(int i) => Encoding.UTF8.GetString(Convert.FromBase64String(rows[i]));
        if (rows[0] == "new")
            firstInstalled = now;
        else if (rows.Length >= 4) {
            try {
                PackageManifest? previous = JsonSerializer.Deserialize<PackageManifest>(Decode(3), PackageVerifier.Json);
                // The earlier first-install time is only carried over when the product Id is
                // unchanged.
                if (previous?.Id == current.Id)
                    firstInstalled = Parse(Decode(1), previous.Id, previous.Version, Decode(2).Trim())?.FirstInstalledUtc;
            } catch (Exception ex) when (ex is JsonException or FormatException) { /* lost dates, not an update block */ }
        }
        // UpdatedUtc is always the supplied now.
        return new(current.Id, current.Version, transaction, firstInstalled, now);
    }

    /// <summary>
    /// Requires matching id, version and transaction, a 32-character lowercase hex transaction, UTC
    /// offsets, years from 2020, an update no more than a day in the future, and a first install no
    /// later than the update. Malformed JSON or arguments also give null.
    /// </summary>
    public static InstallDates? Parse(string json, string id, string version, string transaction) {
        try {
            InstallDates? info = JsonSerializer.Deserialize<InstallDates>(json, PackageVerifier.Json);
            if (info == null || info.ProductId != id || info.Version != version ||
                info.Transaction != transaction || !Regex.IsMatch(transaction, "^[a-f0-9]{32}$") ||
                info.UpdatedUtc.Offset != TimeSpan.Zero || info.UpdatedUtc.Year < 2020 ||
                info.UpdatedUtc > DateTimeOffset.UtcNow.AddDays(1) ||
                (info.FirstInstalledUtc is { } first &&
                    (first.Offset != TimeSpan.Zero || first.Year < 2020 || first > info.UpdatedUtc)))
                return null;
            return info;
        } catch (Exception ex) when (ex is JsonException or ArgumentException) { return null; }
    }
}
