/*
 * Defines the proof object and the provider request and response. ProofTimeAnchor turns canonical
 * TransferProofV1 bytes into a SHA-256 anchor hash. ProofTimeRequest carries that hash as Base64
 * together with a nonce. ProofTimeResponse holds either the provider's reply or a result built
 * locally by ProofTimeService.
 */
using System.Text.Json.Serialization;

namespace RalteNor.Core.ProofTime;

/// <summary>
/// Canonical proof object.
/// This is serialized canonically (RFC 8785), hashed, then anchored via proof-time.
/// </summary>
public sealed class TransferProofV1
{
    /// <summary>
    /// Every property here feeds the anchor hash, so changing any name or value changes the hash.
    /// </summary>
    [JsonPropertyName("sessionId")] public string SessionId { get; init; } = string.Empty;
    [JsonPropertyName("transferId")] public string TransferId { get; init; } = string.Empty;
    [JsonPropertyName("manifestHash")] public string ManifestHash { get; init; } = string.Empty;
    [JsonPropertyName("fullHash")] public string FullHash { get; init; } = string.Empty;
    [JsonPropertyName("senderPubKey")] public string SenderPubKey { get; init; } = string.Empty;
    [JsonPropertyName("receiverPubKey")] public string ReceiverPubKey { get; init; } = string.Empty;
    /// <summary>
    /// The string is what gets hashed, not a parsed time. BuildProof formats it with "O", which
    /// keeps the offset, so the same instant expressed with two offsets gives two different hashes.
    /// </summary>
    [JsonPropertyName("completedAtUtc")] public string CompletedAtUtc { get; init; } = string.Empty;
    [JsonPropertyName("receiptSig")] public string ReceiptSig { get; init; } = string.Empty;
    /// <summary>
    /// Counts are long, so transfers larger than the int range fit.
    /// </summary>
    [JsonPropertyName("totalChunks")] public long TotalChunks { get; init; }
    [JsonPropertyName("totalBytes")] public long TotalBytes { get; init; }
}

/// <summary>Proof-time request.</summary>
public sealed class ProofTimeRequest
{
    /// <summary>SHA-256 of canonical(TransferProofV1), encoded as Base64.</summary>
    public string AnchorHash { get; init; } = string.Empty;

    /// <summary>Optional client nonce for replay prevention.</summary>
    public string? ClientNonce { get; init; }
}

/// <summary>Proof-time response.</summary>
public sealed class ProofTimeResponse
{
    /// <summary>
    /// Status is written as the enum name rather than a number.
    /// </summary>
    [JsonPropertyName("status")]
    [JsonConverter(typeof(JsonStringEnumConverter<ProofTimeStatus>))]
    public ProofTimeStatus Status { get; init; }

    [JsonPropertyName("providerName")] public string ProviderName { get; init; } = string.Empty;
    [JsonPropertyName("providerTimeUtc")] public string ProviderTimeUtc { get; init; } = string.Empty;
    [JsonPropertyName("providerSignature")] public string ProviderSignature { get; init; } = string.Empty;
    [JsonPropertyName("providerPublicKeyId")] public string ProviderPublicKeyId { get; init; } = string.Empty;
    /// <summary>
    /// In locally built responses this holds the hash computed here. After a failed signature
    /// check, the provider's value is copied across unchanged.
    /// </summary>
    [JsonPropertyName("echoedAnchorHash")] public string EchoedAnchorHash { get; init; } = string.Empty;
}
