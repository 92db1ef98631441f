/*
 * Four log levels, and a sink that accepts events, returns them, clears them and holds a settable
 * level.
 */
namespace RalteNor.Core.Logging;

public enum LogLevel
{
    Light,
    Normal,
    High,
    FullDebug
}

public interface ILogSink
{
    void Write(LogEvent logEvent);
    IReadOnlyList<LogEvent> GetEvents();
    void Clear();
    LogLevel CurrentLevel { get; set; }
}
