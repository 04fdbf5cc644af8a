/*
 * Immutable records that System.Text.Json maps to and from snake_case JSON for account, license
 * and license-verification payloads. Most positional parameters carry a JsonPropertyName attribute
 * aimed at the generated property, so the C# name and the wire name can differ.
 */
using System.Text.Json.Serialization;

namespace GallaRia.Services;

// ── Auth ─────────────────────────────────────────────────────────────────────

public sealed record ApiUpgradeRequest(
    int Id,
    string Status,
    [property: JsonPropertyName("duration_months")] int DurationMonths);

/// <summary>
/// An account as the server returns it; a JSON body without google_linked or is_admin binds those
/// flags as false.
/// </summary>
public sealed record ApiUser(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("google_linked")] bool GoogleLinked,
    [property: JsonPropertyName("is_admin")] bool IsAdmin);

/// <summary>
/// ExpiresAt is nullable, so a license with a null or absent expires_at has no expiry, while
/// CreatedAt must always be present.
/// </summary>
public sealed record ApiLicense(
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("max_activations")] int MaxActivations,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);

// ── License verify (Master ↔ License Server) ──────────────────────────────────

public sealed record LicenseVerifyRequest(
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("legacy_device_fingerprint")]
    string LegacyDeviceFingerprint = "");

/// <summary>
/// Plan, ExpiresAt and Error are nullable, so a body such as valid false plus only an error message
/// still deserializes.
/// </summary>
public sealed record LicenseVerifyResponse(
    [property: JsonPropertyName("valid")] bool Valid,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("error")] string? Error);
