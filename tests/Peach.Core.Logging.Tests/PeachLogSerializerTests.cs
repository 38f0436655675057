/*
 * Checks PeachLogSerializer: a Serialize then Deserialize round trip, the exact JSON shape, and
 * null on bad input.
 */
using Microsoft.Extensions.Logging;

namespace Peach.Core.Logging.Tests;

public sealed class PeachLogSerializerTests
{
    [Fact]
    public void Deserialize_gives_the_serialized_event_back()
    {
        var logEvent = new PeachLogEvent(
            new DateTimeOffset(2026, 12, 14, 6, 30, 15, 123, TimeSpan.FromHours(2)),
            LogLevel.Error, "App.Worker", "failed", "System.InvalidOperationException: boom");

        // Record equality compares every field, so the +02:00 offset, the milliseconds and the
        // Exception text must all survive the round trip.
        Assert.Equal(logEvent, PeachLogSerializer.Deserialize(PeachLogSerializer.Serialize(logEvent)));
    }

    [Fact]
    public void Serialize_writes_camel_case_names_and_the_level_name_and_skips_null()
    {
        var json = PeachLogSerializer.Serialize(
            new PeachLogEvent(DateTimeOffset.UnixEpoch, LogLevel.Warning, "App", "slow"));

        // Level is written by its name, not its number, and the null Exception gets no property at
        // all.
        Assert.Equal(
            """{"timestamp":"1970-01-01T00:00:00+00:00","level":"Warning","category":"App","message":"slow"}""",
            json);
    }

    [Fact]
    public void Deserialize_returns_null_for_invalid_json()
    {
        // Malformed JSON gives null, not an exception.
        Assert.Null(PeachLogSerializer.Deserialize("{not json"));
    }
}
