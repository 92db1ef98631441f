/*
 * Holds the level and event cap, and round-trips them through JSON with a source-generated
 * context.
 */
namespace RalteNor.Core.Logging;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Serializable log level configuration.</summary>
public sealed class LogLevelSetting
{
    public LogLevel Level { get; set; } = LogLevel.Normal;
    public int MaxStoredEvents { get; set; } = 500;

    public string Serialize()
        => JsonSerializer.Serialize(this, LogLevelSettingContext.Default.LogLevelSetting);

    /// <summary>
    /// A JSON literal null falls back to defaults Normal and 500; malformed JSON throws
    /// JsonException.
    /// </summary>
    public static LogLevelSetting Deserialize(string json)
        => JsonSerializer.Deserialize(json, LogLevelSettingContext.Default.LogLevelSetting)
           ?? new LogLevelSetting();
}
