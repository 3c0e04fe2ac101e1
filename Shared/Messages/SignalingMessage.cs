using System.Text.Json;

namespace HMWMC.Remote.Shared.Messages;

/// <summary>
/// The envelope of every message between the apps and the signaling server:
/// {"type": "...", "sessionId": "..." or null, "payload": {...} or null}.
/// </summary>
public sealed class SignalingMessage
{
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    public string Type { get; set; } = string.Empty;
    public string? SessionId { get; set; }
    public JsonElement? Payload { get; set; }

    public static SignalingMessage Create(string type, string? sessionId, object? payload = null)
    {
        return new SignalingMessage
        {
            Type = type,
            SessionId = sessionId,
            Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType(), _jsonOptions)
        };
    }

    /// <summary>Parses a message; null where the text is not a message.</summary>
    public static SignalingMessage? FromJson(string json)
    {
        try
        {
            var message = JsonSerializer.Deserialize<SignalingMessage>(json, _jsonOptions);
            return string.IsNullOrEmpty(message?.Type) ? null : message;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public T? GetPayload<T>()
    {
        return Payload is { ValueKind: JsonValueKind.Object } payload ? payload.Deserialize<T>(_jsonOptions) : default;
    }

    public string ToJson() => JsonSerializer.Serialize(this, _jsonOptions);
}
