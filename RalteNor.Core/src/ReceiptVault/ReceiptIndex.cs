using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.ReceiptVault;

/// <summary>
/// A lightweight index entry for a single stored transfer receipt.
/// Stored as an entry in the vault index.
/// </summary>
public sealed class ReceiptIndexEntry
{
    /// <summary>Transfer ID.</summary>
    [JsonPropertyName("transferId")]
    public string TransferId { get; init; } = string.Empty;

    /// <summary>Session this transfer belongs to.</summary>
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    /// <summary>Timestamp of transfer completion.</summary>
    [JsonPropertyName("completedAtUtc")]
    public string CompletedAtUtc { get; init; } = string.Empty;

    /// <summary>Total number of chunks in the transfer.</summary>
    [JsonPropertyName("totalChunks")]
    public long TotalChunks { get; init; }

    /// <summary>Total byte count of the transfer.</summary>
    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; init; }

    /// <summary>Short prefix of the full file hash.</summary>
    [JsonPropertyName("fullHashPrefix")]
    public string FullHashPrefix { get; init; } = string.Empty;

    /// <summary>
    /// Whether the receipt was verified at the time of indexing.
    /// </summary>
    [JsonPropertyName("receiptVerified")]
    public bool ReceiptVerified { get; init; }

    /// <summary>
    /// Timestamp proof status. Default: "none".
    /// </summary>
    [JsonPropertyName("proofTimeStatus")]
    public string ProofTimeStatus { get; init; } = "none";

    /// <summary>
    /// When this entry was created.
    /// </summary>
    [JsonPropertyName("createdAtUtc")]
    public string CreatedAtUtc { get; init; } = string.Empty;

    /// <summary>
    /// Whether this entry was sent or received by this peer.
    /// </summary>
    [JsonPropertyName("role")]
    public TransferRole Role { get; init; }

    /// <summary>Human-readable role label for display.</summary>
    [JsonIgnore]
    public string RoleLabel => Role == TransferRole.Sender ? "Sendt" : "Mottatt";
}

/// <summary>
/// Index of all stored transfer receipts.
/// </summary>
public sealed class ReceiptIndex
{
    /// <summary>
    /// An index read from JSON without an "entries" property keeps the empty list from this
    /// initializer.
    /// </summary>
    [JsonPropertyName("entries")]
    public List<ReceiptIndexEntry> Entries { get; init; } = new();

    /// <summary>
    /// Last modification timestamp of the index itself.
    /// </summary>
    [JsonPropertyName("lastUpdatedUtc")]
    public string LastUpdatedUtc { get; set; } = string.Empty;

    /// <summary>Serializes to an indented JSON string.</summary>
    public string ToJson()
        => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Parses from a JSON string. Returns null if malformed.</summary>
    public static ReceiptIndex? FromJson(string json)
    {
        // Any deserialization failure, including malformed JSON, becomes null, so callers cannot
        // tell a corrupt index from an empty JSON "null" value.
        try
        {
            // Property names come from the JsonPropertyName attributes; the display-only RoleLabel
            // is excluded by JsonIgnore and is recomputed from Role.
            return JsonSerializer.Deserialize<ReceiptIndex>(json);
        }
        catch
        {
            return null;
        }
    }
}
