using System.Text.Json.Serialization;

namespace RalteNor.Core.Audit;

/// <summary>
/// A hash-linked chain of audit events for one transfer. Stored as one JSON file per transfer.
/// </summary>
public sealed class AuditChain
{
    [JsonPropertyName("transferId")]
    public string TransferId { get; init; } = string.Empty;

    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("events")]
    public List<AuditEvent> Events { get; init; } = new();
}

/// <summary>
/// A single event in an audit chain. EventHash covers every other field and the previous hash.
/// </summary>
public sealed class AuditEvent
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("timestampUtc")]
    public string TimestampUtc { get; init; } = string.Empty;

    [JsonPropertyName("eventCode")]
    public string? EventCode { get; init; }

    [JsonPropertyName("numericValue")]
    public long? NumericValue { get; init; }

    [JsonPropertyName("numericValue2")]
    public long? NumericValue2 { get; init; }

    [JsonPropertyName("hashPrefix")]
    public string? HashPrefix { get; init; }

    [JsonPropertyName("label")]
    public string? Label { get; init; }

    [JsonPropertyName("prevHash")]
    public string PrevHash { get; init; } = string.Empty;

    [JsonPropertyName("eventHash")]
    public string EventHash { get; set; } = string.Empty;
}

/// <summary>
/// Index of all stored audit chains.
/// </summary>
public sealed class AuditIndex
{
    [JsonPropertyName("entries")]
    public List<AuditIndexEntry> Entries { get; init; } = new();

    [JsonPropertyName("lastUpdatedUtc")]
    public string LastUpdatedUtc { get; set; } = string.Empty;
}

/// <summary>
/// A lightweight index entry for a single audit chain.
/// </summary>
public sealed class AuditIndexEntry
{
    [JsonPropertyName("transferId")]
    public string TransferId { get; init; } = string.Empty;

    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("eventCount")]
    public int EventCount { get; init; }

    [JsonPropertyName("lastEventHash")]
    public string LastEventHash { get; init; } = string.Empty;
}
