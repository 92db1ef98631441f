/*
 * Holds the outcome of an update or installer check and serializes it to JSON through a
 * source-generated context. Error builds the failure form used by both checkers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Distribution;

/// <summary>
/// What an update check found.
/// </summary>
public sealed class UpdateCheckResult
{
    [JsonPropertyName("status")] public UpdateStatus Status { get; init; }
    [JsonPropertyName("currentVersion")] public string CurrentVersion { get; init; } = string.Empty;
    [JsonPropertyName("latestVersion")] public string? LatestVersion { get; init; }
    [JsonPropertyName("errorCode")] public string? ErrorCode { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    /// <summary>
    /// Stamped when the object is created, so it records when the result was built.
    /// </summary>
    [JsonPropertyName("checkedAtUtc")] public string CheckedAtUtc { get; init; } = DateTimeOffset.UtcNow.ToString("O");

    public string ToJson() => JsonSerializer.Serialize(this, UpdateCheckResultJsonContext.Default.UpdateCheckResult);

    /// <summary>
    /// Builds an Error result; LatestVersion stays null.
    /// </summary>
    public static UpdateCheckResult Error(string currentVersion, string errorCode, string message) => new()
    {
        Status = UpdateStatus.Error,
        CurrentVersion = currentVersion,
        ErrorCode = errorCode,
        Message = message,
    };
}
