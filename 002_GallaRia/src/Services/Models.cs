/*
 * Holds the request and response records for the account API, which System.Text.Json maps to
 * snake_case fields through JsonPropertyName attributes. MeResponse relies on
 * ApiNotificationStatesConverter, which accepts notification_states either as an object keyed by
 * name or as a legacy empty array. The converter turns either form into a dictionary of
 * ApiNotificationState values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaRia.Services;

/// <summary>
/// When the JSON leaves out one of the three flags, System.Text.Json uses the parameter default, so
/// the flag reads as false.
/// </summary>
public sealed record LoginResponse(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("is_new_user")] bool IsNewUser = false,
    [property: JsonPropertyName("requires_password_setup")] bool RequiresPasswordSetup = false,
    [property: JsonPropertyName("requires_profile_completion")] bool RequiresProfileCompletion = false);

public sealed record PublicConfigResponse(
    [property: JsonPropertyName("google_client_id")] string GoogleClientId,
    [property: JsonPropertyName("google_desktop_client_id")] string GoogleDesktopClientId);

/// <summary>
/// Email and Code have no explicit name, so their JSON names depend on the naming policy in the
/// serializer options.
/// </summary>
public sealed record ForgotPasswordRequest(string Email);

public sealed record ResetPasswordRequest(
    string Email,
    string Code,
    [property: JsonPropertyName("new_password")] string NewPassword);

public sealed record MessageResponse([property: JsonPropertyName("message")] string Message);

public sealed record LogoutResponse([property: JsonPropertyName("message")] string Message);

/// <summary>
/// If notification_states or upgrade_requests is missing, the property stays null, so callers must
/// check for null.
/// </summary>
public sealed record MeResponse(
    [property: JsonPropertyName("user")] ApiUser User,
    [property: JsonPropertyName("licenses")] IReadOnlyList<ApiLicense> Licenses,
    [property: JsonPropertyName("notification_states")] [property: JsonConverter(typeof(ApiNotificationStatesConverter))] IReadOnlyDictionary<string, ApiNotificationState>? NotificationStates = null,
    [property: JsonPropertyName("upgrade_requests")] IReadOnlyList<ApiUpgradeRequest>? UpgradeRequests = null);

public sealed record ApiNotificationState(
    bool Read,
    bool Deleted);

public sealed class ApiNotificationStatesConverter : JsonConverter<IReadOnlyDictionary<string, ApiNotificationState>>
{
    public override IReadOnlyDictionary<string, ApiNotificationState> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Moves past the opening bracket; only "[]" is accepted, and any element in the array
            // throws.
            reader.Read();
            if (reader.TokenType != JsonTokenType.EndArray)
            {
                throw new JsonException("notification_states deve ser um objeto ou uma lista vazia legada.");
            }

            return new Dictionary<string, ApiNotificationState>();
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("notification_states deve ser um objeto.");
        }

        // Keys are compared ordinally and case-sensitively; a repeated key overwrites the earlier
        // one through the indexer.
        var result = new Dictionary<string, ApiNotificationState>(StringComparer.Ordinal);
        // ParseValue reads the whole object, which leaves the reader on its closing token, as a
        // converter must.
        using (var document = JsonDocument.ParseValue(ref reader))
        {
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // A JSON null value deserializes to null and is rejected here.
                var state = property.Value.Deserialize<ApiNotificationState>(options)
                            ?? throw new JsonException($"Estado de notificação inválido: {property.Name}");
                result[property.Name] = state;
            }

            return result;
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        IReadOnlyDictionary<string, ApiNotificationState> value,
        JsonSerializerOptions options)
    {
        // Always writes the object form and never the legacy array.
        writer.WriteStartObject();
        foreach (var item in value)
        {
            writer.WritePropertyName(item.Key);
            JsonSerializer.Serialize(writer, item.Value, options);
        }
        writer.WriteEndObject();
    }
}
