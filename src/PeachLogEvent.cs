using Microsoft.Extensions.Logging;

namespace Peach.Core.Logging;

// One log entry, as PeachLogQueue carries it and PeachLogSerializer writes it. A record, so an
// event read back from its JSON compares equal to the one written.
public sealed record PeachLogEvent(
    DateTimeOffset Timestamp,
    LogLevel Level,
    string Category,
    string Message,
    string? Exception = null);
