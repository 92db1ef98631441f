/*
 * Shape of one stored log entry, serialized with camelCase names and the level as its enum name.
 */
namespace RalteNor.Core.Logging;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class LogEvent
{
    /// <summary>
    /// Set once, when the object is created, unless the caller supplies one; the sink's sanitized
    /// copy carries over the original value.
    /// </summary>
    [JsonPropertyName("timestamp")]   public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Writes the level as its name, such as "Normal", instead of its number.
    /// </summary>
    [JsonPropertyName("level")]       [JsonConverter(typeof(JsonStringEnumConverter<LogLevel>))]
                                      public LogLevel Level         { get; init; }
    [JsonPropertyName("module")]      public string Module          { get; init; } = string.Empty;
    [JsonPropertyName("eventCode")]   public string EventCode       { get; init; } = string.Empty;
    [JsonPropertyName("message")]     public string Message         { get; init; } = string.Empty;
    /// <summary>
    /// Left null when no error code or details apply.
    /// </summary>
    [JsonPropertyName("errorCode")]   public string? ErrorCode      { get; init; }
    [JsonPropertyName("details")]     public string? Details        { get; init; }
}
