using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Policies;

/// <summary>
/// Structured error envelope.
/// Every error in the system carries this shape.
/// </summary>
public sealed class ArxError
{
    /// <summary>Error code from <see cref="ArxErrorCodes"/> (e.g., "ARX-1001").</summary>
    [JsonPropertyName("code")] public string Code { get; init; } = string.Empty;

    /// <summary>Human-readable log lookup string.</summary>
    [JsonPropertyName("message")] public string Message { get; init; } = string.Empty;

    /// <summary>AdminOps category.</summary>
    [JsonPropertyName("category")] public string Category { get; init; } = string.Empty;

    /// <summary>Whether the client should retry this operation.</summary>
    [JsonPropertyName("retryable")] public bool Retryable { get; init; }

    /// <summary>Optional sanitized detail for audit/debugging.</summary>
    [JsonPropertyName("details")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Details { get; init; }

    /// <summary>Serialize to JSON string.</summary>
    public string ToJson()
    {
        // Uses the source-generated ArxErrorJsonContext metadata instead of reflection, so the
        // JSON names come from the JsonPropertyName attributes above.
        return JsonSerializer.Serialize(this, ArxErrorJsonContext.Default.ArxError);
    }

    /// <summary>Try to parse from JSON string.</summary>
    public static ArxError? FromJson(string? json)
    {
        // A payload of the literal JSON null also deserializes to null, which makes it
        // indistinguishable from a parse failure.
        try
        {
            // A null json is passed through unchecked; the catch below turns the resulting
            // exception into a null return.
            return JsonSerializer.Deserialize(json!, ArxErrorJsonContext.Default.ArxError);
        }
        catch
        {
            // Any failure, whether malformed JSON or a null input, yields null rather than
            // throwing, so callers must treat null as "not an ArxError".
            return null;
        }
    }

    /// <summary>Display string for UI and logs.</summary>
    public override string ToString() => $"[{Code}] {Message}";
}
