/*
 * Describes one entry of the deferred anchoring queue, as ProofTimeQueue writes it to its JSON
 * file. Field names are camelCase, and Status is written as the enum name rather than a number.
 * Fields fixed at enqueue are init-only; the fields that record the outcome stay settable.
 */
using System.Text.Json.Serialization;

namespace RalteNor.Core.ProofTime;

/// <summary>
/// Item in the deferred anchoring queue.
/// Persisted locally until provider becomes available.
/// </summary>
public sealed class DeferredAnchorItem
{
    [JsonPropertyName("transferId")] public string TransferId { get; init; } = string.Empty;
    [JsonPropertyName("anchorHash")] public string AnchorHash { get; init; } = string.Empty;
    [JsonPropertyName("proofJson")] public string ProofJson { get; init; } = string.Empty;
    /// <summary>
    /// This is a round-trip "O" timestamp string, set when the entry is enqueued.
    /// </summary>
    [JsonPropertyName("queuedAtUtc")] public string QueuedAtUtc { get; init; } = string.Empty;
    /// <summary>
    /// MarkCompleted sets this. PurgeCompleted parses it, and a completed entry whose value fails
    /// to parse is never purged.
    /// </summary>
    [JsonPropertyName("completedAtUtc")] public string? CompletedAtUtc { get; set; }

    [JsonPropertyName("status")]
    [JsonConverter(typeof(JsonStringEnumConverter<DeferredStatus>))]
    public DeferredStatus Status { get; set; }

    [JsonPropertyName("responseJson")] public string? ResponseJson { get; set; }
    /// <summary>
    /// MarkFailed sets this. Failed entries are excluded from the queue-full count.
    /// </summary>
    [JsonPropertyName("failureReason")] public string? FailureReason { get; set; }
}
