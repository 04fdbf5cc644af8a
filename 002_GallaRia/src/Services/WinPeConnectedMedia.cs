using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaRia.Services;

// The exact media generation witnessed when the console loaded.
public sealed record WinPeConnectedMedia(
    string ManifestPath,
    WinPeManifest Manifest,
    bool HardwareIdentityMatches,
    IReadOnlyList<WinPeImageRecord> Images);

// One image witnessed by a specific WinPE instance generation.
public sealed record WinPeImageRecord(
    [property: JsonPropertyName("image_uid")] string ImageUid,
    [property: JsonPropertyName("winpe_instance_id")] string WinPeInstanceId,
    [property: JsonPropertyName("media_uid")] string MediaUid,
    [property: JsonPropertyName("relative_image_path")] string RelativeImagePath,
    [property: JsonPropertyName("image_name")] string ImageName,
    [property: JsonPropertyName("started_at_utc")] DateTimeOffset StartedAtUtc,
    [property: JsonPropertyName("completed_at_utc")] DateTimeOffset CompletedAtUtc,
    [property: JsonPropertyName("duration_ms")] long DurationMilliseconds,
    [property: JsonPropertyName("total_bytes")] long TotalBytes,
    [property: JsonPropertyName("license_expires_at_utc")] DateTimeOffset? LicenseExpiresAtUtc);
