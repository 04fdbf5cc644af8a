/*
 * Holds the JSON-mapped data for a WinPE media install (source machine, license, media identity,
 * app settings and PXE connection details) and the result of creating one. WinPeManifest maps each
 * member to a snake_case JSON name through System.Text.Json attributes. WinPeManifestCreateResult
 * wraps either a finished manifest or a failure message through its two factory methods.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GallaRia.Services;

/// <summary>
/// Each positional parameter becomes an init-only property, serialized under the name in its
/// attribute. Parameters after MaxMediaPerInstall have defaults, so callers may omit them.
/// MediaHardwareHashes defaults to null rather than an empty list, so readers must handle null
/// alongside the single MediaHardwareHash string.
/// </summary>
public sealed record WinPeManifest(
    [property: JsonPropertyName("instance_id")] string InstanceId,
    [property: JsonPropertyName("source_machine_name")] string SourceMachineName,
    [property: JsonPropertyName("source_device_fingerprint")] string SourceDeviceFingerprint,
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("created_at_utc")] DateTimeOffset CreatedAtUtc,
    DateTimeOffset LastLicenseRefreshUtc,
    [property: JsonPropertyName("max_media_per_install")] int MaxMediaPerInstall,
    [property: JsonPropertyName("manifest_version")] int ManifestVersion = 1,
    [property: JsonPropertyName("media_license_id")] string MediaLicenseId = "",
    [property: JsonPropertyName("media_uid")] string MediaUid = "",
    [property: JsonPropertyName("media_hardware_hash")] string MediaHardwareHash = "",
    [property: JsonPropertyName("media_hardware_hashes")] IReadOnlyList<string>? MediaHardwareHashes = null,
    DateTimeOffset? LicenseExpiresAtUtc = null,
    [property: JsonPropertyName("app_theme")] string AppTheme = "dark-liquid",
    [property: JsonPropertyName("app_language")] string AppLanguage = "pt-BR",
    [property: JsonPropertyName("owner_lifetime")] bool OwnerLifetime = false,
    [property: JsonPropertyName("feature_profile")] string FeatureProfile = "legacy-full",
    [property: JsonPropertyName("pxe_server_url")] string PxeServerUrl = "",
    [property: JsonPropertyName("pxe_access_token")] string PxeAccessToken = "",
    [property: JsonPropertyName("pxe_image_share_path")] string PxeImageSharePath = "",
    [property: JsonPropertyName("pxe_image_share_user")] string PxeImageShareUser = "",
    [property: JsonPropertyName("pxe_image_share_password")] string PxeImageSharePassword = "",
    [property: JsonPropertyName("pxe_server_id")] string PxeServerId = "",
    [property: JsonPropertyName("media_kind")] string MediaKind = "usb",
    [property: JsonPropertyName("iso_volume_label")] string IsoVolumeLabel = "",
    [property: JsonPropertyName("media_disk_signature")] uint MediaDiskSignature = 0,
    [property: JsonPropertyName("media_disk_size_bytes")] long MediaDiskSizeBytes = 0)
{
    // A renewed copy of the same media moves only its refresh and expiry (the self-tests set them on a copy).
    [JsonPropertyName("last_license_refresh_utc")]
    public DateTimeOffset LastLicenseRefreshUtc { get; set; } = LastLicenseRefreshUtc;

    // Like LastLicenseRefreshUtc, this member is declared explicitly so that it is settable. It is
    // initialized from the same-named parameter, and its JSON name sits on the property because
    // that parameter has no attribute.
    [JsonPropertyName("license_expires_at_utc")]
    public DateTimeOffset? LicenseExpiresAtUtc { get; set; } = LicenseExpiresAtUtc;
}

public sealed record WinPeManifestCreateResult(
    bool Success,
    WinPeManifest? Manifest,
    string Message)
{
    /// <summary>
    /// A success always carries a non-null manifest and an empty message.
    /// </summary>
    public static WinPeManifestCreateResult Created(WinPeManifest manifest)
    {
        return new WinPeManifestCreateResult(true, manifest, "");
    }

    /// <summary>
    /// A failure always has a null Manifest, so the message is the only detail the caller gets.
    /// </summary>
    public static WinPeManifestCreateResult Failure(string message)
    {
        return new WinPeManifestCreateResult(false, null, message);
    }
}
