/*
 * Defines the JSON shapes for registering WinPE media with a license API, mapping each property to
 * a snake_case field name. Requests carry license, media and machine identity. Responses report
 * activation state, error details and a possible replacement candidate. A date converter accepts
 * both offset-style timestamps and a space-separated date-time form.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaRia.Services
{
    /// <summary>
    /// Trailing parameters are optional: no media to replace, a real registration rather than a
    /// check-only call, and an empty source fingerprint.
    /// </summary>
    public sealed record WinPeMediaRegistrationRequest(
        [property: JsonPropertyName("license_key")] string LicenseKey,
        [property: JsonPropertyName("media_uid")] string MediaUid,
        [property: JsonPropertyName("instance_id")] string InstanceId,
        [property: JsonPropertyName("hardware_hash")] string HardwareHash,
        [property: JsonPropertyName("machine_name")] string MachineName,
        [property: JsonPropertyName("license_expires_at")] DateTimeOffset? LicenseExpiresAt,
        [property: JsonPropertyName("replace_media_uid")] string? ReplaceMediaUid = null,
        [property: JsonPropertyName("check_only")] bool CheckOnly = false,
        [property: JsonPropertyName("source_device_fingerprint")] string SourceDeviceFingerprint = "");

    public sealed record WinPeMediaReplacementCandidate(
        [property: JsonPropertyName("media_uid")] string MediaUid,
        [property: JsonPropertyName("machine_name")] string MachineName,
        [property: JsonPropertyName("last_seen_at")] DateTimeOffset? LastSeenAt);

    public sealed record WinPeMediaRegistrationResponse(
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("active")] bool Active,
        [property: JsonPropertyName("license_expires_at")] DateTimeOffset? LicenseExpiresAt,
        [property: JsonPropertyName("error")] string? Error = null,
        [property: JsonPropertyName("code")] string? Code = null,
        [property: JsonPropertyName("replacement_candidate")] WinPeMediaReplacementCandidate? ReplacementCandidate = null);

    internal sealed record ApiErrorResponse(
        [property: JsonPropertyName("error")] string Error);

    internal sealed class FlexibleDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        private const string MySqlDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A null string fails both parses below and ends in the JsonException.
            var value = reader.GetString();
            // Strings without an offset are read as UTC, and any given offset is converted to UTC.
            // For example, 10:00 at -03:00 becomes 13:00 UTC.
            if (DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                return parsed;
            }

            // Fallback for the fixed yyyy-MM-dd HH:mm:ss layout, read as UTC; the DateTime is then
            // wrapped with a zero offset.
            if (DateTime.TryParseExact(value, MySqlDateTimeFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var mySqlTimestamp))
            {
                return new DateTimeOffset(mySqlTimestamp, TimeSpan.Zero);
            }

            throw new JsonException($"Data retornada pela API em formato inválido: {value}");
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        {
            // Always writes UTC in round-trip O format. For example, 10:00 at -03:00 is written as
            // 13:00 with a +00:00 offset.
            writer.WriteStringValue(value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
