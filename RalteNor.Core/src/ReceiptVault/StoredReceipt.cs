using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.ReceiptVault;

/// <summary>
/// A stored transfer receipt with the hashes, keys and signature of a completed transfer.
/// </summary>
public sealed class StoredReceipt
{
    /// <summary>Transfer ID for this receipt.</summary>
    [JsonPropertyName("transferId")]
    public string TransferId { get; init; } = string.Empty;

    /// <summary>Session ID the transfer belongs to.</summary>
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    /// <summary>Full-file hash.</summary>
    [JsonPropertyName("fullHash")]
    public string FullHash { get; init; } = string.Empty;

    /// <summary>Manifest hash.</summary>
    [JsonPropertyName("manifestHash")]
    public string ManifestHash { get; init; } = string.Empty;

    /// <summary>Total number of chunks.</summary>
    [JsonPropertyName("totalChunks")]
    public long TotalChunks { get; init; }

    /// <summary>Total byte count of the transfer.</summary>
    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; init; }

    /// <summary>Sender public key.</summary>
    [JsonPropertyName("senderPubKey")]
    public string SenderPubKey { get; init; } = string.Empty;

    /// <summary>Receiver public key.</summary>
    [JsonPropertyName("receiverPubKey")]
    public string ReceiverPubKey { get; init; } = string.Empty;

    /// <summary>Receipt signature.</summary>
    [JsonPropertyName("receiptSignature")]
    public string ReceiptSignature { get; init; } = string.Empty;

    /// <summary>
    /// Whether the receipt was verified at the time of vault insertion.
    /// </summary>
    [JsonPropertyName("receiptVerified")]
    public bool ReceiptVerified { get; init; }

    /// <summary>Timestamp when the transfer completed.</summary>
    [JsonPropertyName("completedAtUtc")]
    public string CompletedAtUtc { get; init; } = string.Empty;

    /// <summary>
    /// Timestamp proof status. Default: "none".
    /// </summary>
    [JsonPropertyName("proofTimeStatus")]
    public string ProofTimeStatus { get; init; } = "none";

    /// <summary>
    /// Serialized timestamp proof JSON. May be null.
    /// </summary>
    [JsonPropertyName("proofTimeJson")]
    public string? ProofTimeJson { get; init; }

    /// <summary>Whether this entry was sent or received by this peer.</summary>
    [JsonPropertyName("role")]
    public TransferRole Role { get; init; }

    /// <summary>Serializes to an indented JSON string.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions
    {
        WriteIndented = true,
    });

    /// <summary>Parses from a JSON string. Returns null if malformed.</summary>
    public static StoredReceipt? FromJson(string json)
    {
        // Any deserialization failure becomes null rather than an exception; fields missing from
        // the JSON keep their initializer defaults, such as "none" for ProofTimeStatus.
        try
        {
            // Role is written and read by name, through TransferRole's string enum converter.
            return JsonSerializer.Deserialize<StoredReceipt>(json);
        }
        catch
        {
            return null;
        }
    }
}
