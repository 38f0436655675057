/*
 * Turns log events into compact camel-case JSON and back, leaving out null properties and writing
 * enums as names, with one shared options instance for both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peach.Core.Logging;

public static class PeachLogSerializer
{
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize(PeachLogEvent logEvent) => JsonSerializer.Serialize(logEvent, Options);

    public static PeachLogEvent? Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<PeachLogEvent>(json, Options);
        }
        catch (JsonException)
        {
            // Malformed JSON gives null instead of an exception, so callers must check the result
            // for null.
            return null;
        }
    }
}
