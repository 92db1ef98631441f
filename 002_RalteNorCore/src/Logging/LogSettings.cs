using System.Text.Json.Serialization;

namespace RalteNor.Core.Logging;

/// <summary>
/// Specifies the logging detail level.
/// </summary>
public enum LogLevel
{
    /// <summary>Minimal logging.</summary>
    Light,

    /// <summary>Standard logging.</summary>
    Normal,

    /// <summary>Full logging.</summary>
    Complete
}

/// <summary>
/// Logging level and event retention settings.
/// </summary>
public sealed class LogLevelSetting
{
    /// <summary>Logging verbosity level.</summary>
    public LogLevel Level { get; set; } = LogLevel.Light;

    /// <summary>
    /// Maximum number of events to retain before pruning older entries.
    /// </summary>
    public int MaxStoredEvents { get; set; } = 5000;
}

[JsonSerializable(typeof(LogLevelSetting))]
internal partial class LogLevelSettingContext : JsonSerializerContext
{
}
