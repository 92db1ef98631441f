using System.Text.Json.Serialization;

namespace RalteNor.Core.Protocol;

/// <summary>
/// Wire message carrying one encrypted chunk; byte fields are Base64.
/// </summary>
public sealed class ChunkDataMessage
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    [JsonPropertyName("chunkIndex")]
    public long ChunkIndex { get; init; }

    [JsonPropertyName("ciphertext")]
    public string Ciphertext { get; init; } = string.Empty;

    [JsonPropertyName("nonce")]
    public string Nonce { get; init; } = string.Empty;

    [JsonPropertyName("tag")]
    public string Tag { get; init; } = string.Empty;
}
