/*
 * Defines the JSON shape of one operational alert; the attribute names fix the wire fields, so
 * renaming a C# property leaves the payload unchanged.
 */
using System.Text.Json.Serialization;

namespace RalteNor.Core.Security;

/// <summary>
/// An operational alert, as sent to the ops webhook.
/// </summary>
public sealed class OpsAlertPayload
{
    [JsonPropertyName("alertType")]
    public string AlertType { get; init; } = string.Empty;

    [JsonPropertyName("arxCode")]
    public string ArxCode { get; init; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Value and Threshold are whole 64-bit numbers, so fractional readings cannot be sent.
    /// </summary>
    [JsonPropertyName("value")]
    public long Value { get; init; }

    [JsonPropertyName("threshold")]
    public long Threshold { get; init; }
}
