namespace RalteNor.Core.Transfer;

using System.Text.Json.Serialization;

/// <summary>
/// Represents the progress of a file transfer operation.
/// </summary>
public sealed class TransferProgress
{
    /// <summary>
    /// Gets the total number of chunks to transfer.
    /// </summary>
    [JsonPropertyName("totalChunks")]
    public long TotalChunks { get; init; }

    /// <summary>
    /// Gets or sets the number of chunks that have been successfully transferred and acknowledged.
    /// </summary>
    [JsonPropertyName("completedChunks")]
    public long CompletedChunks { get; set; }

    /// <summary>
    /// Gets the total number of bytes to transfer.
    /// </summary>
    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; init; }

    /// <summary>
    /// Gets or sets the number of bytes that have been successfully transferred and acknowledged.
    /// </summary>
    [JsonPropertyName("transferredBytes")]
    public long TransferredBytes { get; set; }

    /// <summary>
    /// Gets or sets the detected connection mode (LAN vs WAN) for the current session.
    /// </summary>
    [JsonPropertyName("connectionMode")]
    [JsonConverter(typeof(JsonStringEnumConverter<ConnectionMode>))]
    public ConnectionMode ConnectionMode { get; set; }

    /// <summary>
    /// Gets or sets the current state of the transfer operation.
    /// </summary>
    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter<TransferState>))]
    public TransferState State { get; set; }

    /// <summary>
    /// Gets the transfer completion fraction.
    /// Computed from completed chunks; returns 0 if total is 0.
    /// </summary>
    [JsonIgnore]
    public double Fraction => TotalChunks != 0
        ? (double)CompletedChunks / TotalChunks
        : 0;
}
