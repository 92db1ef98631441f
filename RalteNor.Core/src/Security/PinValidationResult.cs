using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Security;

/// <summary>
/// Result of SPKI certificate pinning validation.
/// Returned when <see cref="ServerPinValidator.Validate"/>
/// detects a mismatch between actual and expected SPKI hash.
/// </summary>
public sealed class PinValidationResult
{
    /// <summary>
    /// True if the certificate validation passed; false if mismatch detected.
    /// </summary>
    [JsonPropertyName("valid")]
    public required bool Valid { get; init; }

    /// <summary>
    /// Error code if invalid. Null if valid.
    /// </summary>
    [JsonPropertyName("errorCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Human-readable reason for failure (Norwegian). Null if valid.
    /// </summary>
    [JsonPropertyName("message")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; init; }

    /// <summary>
    /// The actual SPKI hash from the server certificate. Null if error occurred before extraction.
    /// </summary>
    [JsonPropertyName("actualSpkiHash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActualSpkiHash { get; init; }

    /// <summary>
    /// The expected SPKI hash configured for this tenant. Null if no pin was configured.
    /// </summary>
    [JsonPropertyName("expectedSpkiHash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedSpkiHash { get; init; }

    /// <summary>
    /// The failure mode at which the check fired. Null when not set.
    /// </summary>
    [JsonPropertyName("failureMode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FailureMode { get; init; }

    /// <summary>
    /// Serializes this result to JSON using source-generated JsonSerializerContext.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, PinValidationResultJsonContext.Default.PinValidationResult);

    /// <summary>
    /// Creates a successful validation result.
    /// </summary>
    public static PinValidationResult Success() => new() { Valid = true };

    /// <summary>
    /// Creates a failed validation result for a mismatch.
    /// </summary>
    /// <param name="expected">The expected SPKI hash.</param>
    /// <param name="actual">The actual SPKI hash from the server.</param>
    /// <param name="failureMode">The failure mode at which the check fired.</param>
    public static PinValidationResult Mismatch(string expected, string actual, string failureMode) => new()
    {
        Valid = false,
        ErrorCode = "ARX-7001",
        Message = "Serversertifikatets SPKI-hash stemmer ikke med pinnet verdi. Tilkoblingen ble blokkert.",
        ExpectedSpkiHash = expected,
        ActualSpkiHash = actual,
        FailureMode = failureMode
    };
}
