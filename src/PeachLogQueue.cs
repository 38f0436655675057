/*
 * Buffers log events in a bounded channel sized by QueueCapacity, fed by many writers and drained
 * through Reader by a single reader; events that cannot be queued are counted instead of waited
 * on.
 */
using System.Threading.Channels;

namespace Peach.Core.Logging;

public sealed class PeachLogQueue
{
    readonly Channel<PeachLogEvent> _channel;
    long _dropped;

    public PeachLogQueue(PeachLoggingOptions options)
    {
        _channel = Channel.CreateBounded<PeachLogEvent>(new BoundedChannelOptions(options.QueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
    }

    public ChannelReader<PeachLogEvent> Reader => _channel.Reader;

    // Called on the logging thread: never blocks.
    public void Write(PeachLogEvent logEvent)
    {
        // TryWrite fails instead of waiting when the buffer is full or after Complete, so such
        // events only raise the dropped count.
        if (!_channel.Writer.TryWrite(logEvent))
        {
            Interlocked.Increment(ref _dropped);
        }
    }

    public long TakeDroppedCount() => Interlocked.Exchange(ref _dropped, 0);

    public void Complete() => _channel.Writer.TryComplete();
}
