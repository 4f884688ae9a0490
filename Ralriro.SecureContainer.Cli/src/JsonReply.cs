using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralriro.SecureContainer.Cli;

/// <summary>
/// The one-line JSON answer of a command under <c>--json</c>: ok, the verb, and the payload or the
/// error message.
/// </summary>
public sealed record JsonReply(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("verb")] string Verb,
    [property: JsonPropertyName("payload")] object? Payload,
    [property: JsonPropertyName("error")] string? Error)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static JsonReply Success(string verb, object payload) => new(true, verb, payload, null);

    public static JsonReply Failure(string verb, string message) => new(false, verb, null, message);

    public string Serialize() => JsonSerializer.Serialize(this, Options);
}
