/*
 * Builds a LicenceInfo from a signed token's JSON payload, reading each claim as text through
 * SignedToken.Text and parsing dates with the invariant culture. Any absent required claim or
 * malformed date yields null rather than an exception.
 */
using System.Globalization;
using System.Text.Json;

namespace Mint.Client;

/// <summary>The claims of a licence.</summary>
public sealed record LicenceInfo(
    string LicenceId,
    string ActivationId,
    string Product,
    string Email,
    string Machine,
    DateTimeOffset IssuedAt,
    DateOnly UpdatesUntil,
    DateTimeOffset CheckAfter,
    DateTimeOffset? OfflineUntil)
{
    internal static LicenceInfo? From(JsonElement p)
    {
        // A missing required claim throws FormatException naming the claim; the catch below turns
        // it into null.
        string Need(string name) => SignedToken.Text(p, name) ?? throw new FormatException(name);
        // Times without an offset are assumed UTC, and all are shifted to UTC, so 10:00 at +02:00
        // becomes 08:00 at offset zero.
        DateTimeOffset Time(string name) => DateTimeOffset.Parse(
            Need(name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        try
        {
            // updates_until must match yyyy-MM-dd exactly; a missing email becomes an empty
            // string.
            return new LicenceInfo(
                LicenceId: Need("lid"),
                ActivationId: Need("act"),
                Product: Need("product"),
                Email: SignedToken.Text(p, "email") ?? "",
                Machine: Need("machine"),
                IssuedAt: Time("issued_at"),
                UpdatesUntil: DateOnly.ParseExact(Need("updates_until"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None),
                CheckAfter: Time("check_after"),
                OfflineUntil: SignedToken.Text(p, "offline_until") is null ? null : Time("offline_until"));
        }
        catch (FormatException)
        {
            return null; // a licence we cannot read properly is no licence
        }
    }
}
