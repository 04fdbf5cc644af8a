/*
 * Recognises the owner account by a trimmed, case-insensitive email match, and derives a license
 * key bound to one device by hashing a fixed versioned prefix, the lowercased owner email and the
 * trimmed fingerprint.
 */
using System.Security.Cryptography;
using System.Text;

namespace GallaRia.Services;

public static class OwnerLicensePolicy
{
    public const string OwnerEmail = "owner@owner-mail.example";
    public static readonly DateTimeOffset LifetimeExpirationUtc = DateTimeOffset.MaxValue;

    public static bool IsOwnerEmail(string? email) =>
        string.Equals(email?.Trim(), OwnerEmail, StringComparison.OrdinalIgnoreCase);

    public static string CreateDeviceBoundLicenseKey(string deviceFingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceFingerprint);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"lorvimex-owner-lifetime-v1|{OwnerEmail.ToLowerInvariant()}|{deviceFingerprint.Trim()}"));
        // Only the first 16 of the 32 SHA-256 bytes are kept, so the key ends in 32 uppercase hex
        // characters.
        return "LORVIMEX-OWNER-" + Convert.ToHexString(hash.AsSpan(0, 16));
    }
}
