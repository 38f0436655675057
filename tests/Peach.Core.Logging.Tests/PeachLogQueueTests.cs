/*
 * Checks PeachLogQueue: events written before Complete still drain in order through Reader, and
 * writes beyond the capacity are dropped and counted.
 */
using Microsoft.Extensions.Logging;

namespace Peach.Core.Logging.Tests;

public sealed class PeachLogQueueTests
{
    static PeachLogEvent Event(string message) =>
        new(DateTimeOffset.UnixEpoch, LogLevel.Information, "App", message);

    [Fact]
    public async Task Queued_events_drain_after_complete()
    {
        var queue = new PeachLogQueue(new PeachLoggingOptions());
        queue.Write(Event("one"));
        queue.Write(Event("two"));
        queue.Complete();
        // A second Complete must be harmless, since the test fails if it throws.
        queue.Complete();

        var messages = new List<string>();
        await foreach (var logEvent in queue.Reader.ReadAllAsync())
        {
            messages.Add(logEvent.Message);
        }

        Assert.Equal(["one", "two"], messages);
        Assert.True(queue.Reader.Completion.IsCompleted);
    }

    [Fact]
    public void Writes_past_capacity_are_dropped_and_counted_once()
    {
        var queue = new PeachLogQueue(new PeachLoggingOptions { QueueCapacity = 2 });
        for (var i = 0; i < 5; i++)
        {
            queue.Write(Event($"m{i}"));
        }

        // Capacity 2 and five writes: m0 and m1 fit and m2 to m4 are dropped, giving 3; the next
        // call returns 0 because taking the count resets it.
        Assert.Equal(3, queue.TakeDroppedCount());
        Assert.Equal(0, queue.TakeDroppedCount());
        // Reading m0 first shows that a full queue drops the new writes and keeps the events
        // already queued.
        Assert.True(queue.Reader.TryRead(out var first));
        Assert.Equal("m0", first.Message);
    }
}
