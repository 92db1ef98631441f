/*
 * Keeps a bounded in-memory buffer of log events for diagnostics. Each write is filtered against
 * the runtime level, then copied with Message and Details passed through LogSanitizer before it is
 * queued, and the oldest entries are trimmed past the cap. Callers can read a snapshot, clear the
 * buffer or export it as JSON.
 */
namespace RalteNor.Core.Logging;

using System.Collections.Concurrent;
using System.Text.Json.Serialization;

public sealed class InMemoryLogSink(int maxEvents = 500) : ILogSink
{
    private readonly ConcurrentQueue<LogEvent> _events = new();
    /// <summary>
    /// Cap on retained events; with 0 each write is enqueued and then immediately trimmed, so
    /// nothing is kept.
    /// </summary>
    private int _maxEvents = maxEvents;

    public LogLevel CurrentLevel { get; set; } = LogLevel.Normal;  // runtime-mutable

    public void Write(LogEvent logEvent)
    {
        // Drop events above current level
        if (logEvent.Level > CurrentLevel) return;

        // Sanitize before storing — never store raw key/session data in diagnostics
        LogEvent sanitized = new()
        {
            Timestamp = logEvent.Timestamp,
            Level     = logEvent.Level,
            Module    = logEvent.Module,
            EventCode = logEvent.EventCode,
            Message   = LogSanitizer.Sanitize(logEvent.Message),
            ErrorCode = logEvent.ErrorCode,
            Details   = LogSanitizer.Sanitize(logEvent.Details),
        };

        _events.Enqueue(sanitized);

        // Trim excess — keep last maxEvents only
        while (_events.Count > _maxEvents)
            _events.TryDequeue(out _);
    }

    /// <summary>
    /// Copies the queue into a new list, so later writes do not change the returned snapshot.
    /// </summary>
    public IReadOnlyList<LogEvent> GetEvents() => [.. _events];

    public void Clear() => _events.Clear();

    /// <summary>
    /// Uses the source-generated context below, so no reflection-based serializer metadata is
    /// needed.
    /// </summary>
    public string ExportJson()
        => System.Text.Json.JsonSerializer.Serialize(
            _events.ToArray(),
            LogEventListContext.Default.LogEventArray);
}

[JsonSerializable(typeof(LogEvent[]))]
internal partial class LogEventListContext : JsonSerializerContext { }
