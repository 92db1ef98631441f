using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Reliability;

/// <summary>
/// A single event in the upload/download write-ahead journal.
/// </summary>
public sealed class JournalEntry
{
    /// <summary>Monotonic sequence number.</summary>
    [JsonPropertyName("seq")]
    public long SequenceNumber { get; init; }

    /// <summary>Event type discriminator.</summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter<JournalEventType>))]
    public JournalEventType EventType { get; init; }

    /// <summary>UTC timestamp of the event (milliseconds since Unix epoch).</summary>
    [JsonPropertyName("ts")]
    public long TimestampUnixMs { get; init; }

    /// <summary>Chunk index (-1 for non-chunk-specific events).</summary>
    [JsonPropertyName("chunkIndex")]
    public long ChunkIndex { get; init; } = -1;

    /// <summary>Optional human-readable detail (error message, reason, etc.).</summary>
    [JsonPropertyName("detail")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Detail { get; init; }
}

/// <summary>
/// A snapshot of journal state for checkpointing and fast replay.
/// </summary>
public sealed class JournalSnapshot
{
    /// <summary>
    /// Empty strings rather than null keep these identifiers non-null after deserializing JSON that
    /// omits them.
    /// </summary>
    [JsonPropertyName("transferId")]
    public string TransferId { get; init; } = string.Empty;

    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    /// <summary>Sequence numbers of all ACKed chunks at snapshot time.</summary>
    [JsonPropertyName("ackedChunks")]
    public HashSet<long> AckedChunks { get; init; } = new HashSet<long>();

    /// <summary>Total number of chunks in this transfer.</summary>
    [JsonPropertyName("totalChunks")]
    public long TotalChunks { get; init; }

    /// <summary>Last committed journal sequence number at snapshot time.</summary>
    [JsonPropertyName("lastSeq")]
    public long LastSequenceNumber { get; init; }

    /// <summary>Serialized manifest JSON</summary>
    [JsonPropertyName("manifestJson")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ManifestJson { get; init; }

    /// <summary>Base nonce</summary>
    [JsonPropertyName("baseNonce")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseNonce { get; init; }

    /// <summary>True if the transfer completed successfully.</summary>
    [JsonPropertyName("isComplete")]
    public bool IsComplete { get; init; }

    /// <summary>True if the transfer failed permanently.</summary>
    [JsonPropertyName("isFailed")]
    public bool IsFailed { get; init; }

    /// <summary>UTC timestamp of this snapshot (milliseconds since Unix epoch).</summary>
    [JsonPropertyName("savedAtUnixMs")]
    public long SavedAtUnixMs { get; init; }

    /// <summary>Serializes to single-line JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JournalJsonContext.Default.JournalSnapshot);

    /// <summary>Deserializes from a JSON line.</summary>
    public static JournalSnapshot? FromJson(string json)
    {
        // Any parse failure, including malformed or truncated JSON, yields null, so callers must
        // treat null as having no usable snapshot.
        try { return JsonSerializer.Deserialize(json, JournalJsonContext.Default.JournalSnapshot); }
        catch { return null; }
    }
}
