/*
 * Describes how a source is split into fixed-size chunks, where only the last chunk may be
 * shorter.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteNor.Core.Crypto;

namespace RalteNor.Core.Transfer;

public sealed class TransferPlan
{
    [JsonPropertyName("totalSize")]
    public long TotalSize { get; init; }

    [JsonPropertyName("chunkSize")]
    public int ChunkSize { get; init; }

    [JsonPropertyName("totalChunks")]
    public long TotalChunks { get; init; }

    /// <summary>
    /// Example: TotalSize 20, ChunkSize 8, TotalChunks 3. Indexes 0 and 1 give 8, and index 2 gives
    /// 20 % 8 = 4. For TotalSize 16 the remainder is 0, which gives a full 8.
    /// </summary>
    public int GetChunkSize(long chunkIndex)
    {
        if (chunkIndex < TotalChunks - 1)
            return ChunkSize;
        var remainder = (int)(TotalSize % ChunkSize);
        return remainder == 0 ? ChunkSize : remainder;
    }
}
