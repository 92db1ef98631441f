using System.Text.Json.Serialization;

namespace RalteNor.Core.Trust;

/// <summary>
/// Export shape of a proof record. JSON names are pinned by attribute, so renaming a property
/// leaves the output unchanged; changing a JsonPropertyName string changes the exported format.
/// Properties are init-only, so a record is fixed once built.
/// </summary>
public sealed class ProofExportData
{
    [JsonPropertyName("transferId")]
    public string? TransferId { get; init; }
    [JsonPropertyName("fullHash")]
    public string? FullHash { get; init; }
    [JsonPropertyName("manifestHash")]
    public string? ManifestHash { get; init; }
    [JsonPropertyName("totalChunks")]
    public long TotalChunks { get; init; }
    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; init; }
    [JsonPropertyName("senderFingerprint")]
    public string? SenderFingerprint { get; init; }
    [JsonPropertyName("receiverFingerprint")]
    public string? ReceiverFingerprint { get; init; }
    [JsonPropertyName("senderSignatureOk")]
    public bool SenderSignatureOk { get; init; }
    [JsonPropertyName("receiverSignatureOk")]
    public bool ReceiverSignatureOk { get; init; }
    [JsonPropertyName("proofTimeStatus")]
    public string? ProofTimeStatus { get; init; }
    /// <summary>
    /// Times are kept as strings, so their format is set by whoever fills them.
    /// </summary>
    [JsonPropertyName("completedAtUtc")]
    public string? CompletedAtUtc { get; init; }
    [JsonPropertyName("exportedAtUtc")]
    public string? ExportedAtUtc { get; init; }
}

[JsonSerializable(typeof(ProofExportData))]
internal partial class ProofExportJsonContext : JsonSerializerContext
{
}
