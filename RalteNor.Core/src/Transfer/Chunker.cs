using RalteNor.Core.Crypto;

namespace RalteNor.Core.Transfer;

/// <summary>
/// Splits a seekable source into fixed-size chunks and hashes them.
/// </summary>
public sealed class Chunker : IChunker
{
    private readonly IHasher _hasher;

    public Chunker(IHasher hasher)
    {
        _hasher = hasher;
    }

    /// <summary>
    /// An empty source still gets one (empty) chunk, so every transfer has a manifest entry.
    /// </summary>
    public TransferPlan CreatePlan(long totalSize, int chunkSize)
    {
        var totalChunks = Math.Max(1, (totalSize + chunkSize - 1) / chunkSize);
        return new TransferPlan { TotalSize = totalSize, ChunkSize = chunkSize, TotalChunks = totalChunks };
    }

    public async Task<byte[]> ReadChunkAsync(Stream source, long chunkIndex, int chunkSize, CancellationToken cancellationToken = default)
    {
        var offset = chunkIndex * chunkSize;
        var length = (int)Math.Clamp(source.Length - offset, 0, chunkSize);
        var buffer = new byte[length];
        source.Position = offset;
        await source.ReadExactlyAsync(buffer, cancellationToken);
        return buffer;
    }

    /// <summary>
    /// Reads every chunk of the plan into memory, with per-chunk hashes and the full hash.
    /// </summary>
    public async Task<ChunkReadResult> ReadAllChunksAsync(Stream source, TransferPlan plan, CancellationToken cancellationToken = default)
    {
        var chunks = new byte[plan.TotalChunks][];
        var chunkHashes = new byte[plan.TotalChunks][];
        using var fullHash = _hasher.CreateIncremental();
        for (long i = 0; i < plan.TotalChunks; i++)
        {
            chunks[i] = await ReadChunkAsync(source, i, plan.ChunkSize, cancellationToken);
            chunkHashes[i] = _hasher.Hash(chunks[i]);
            fullHash.Append(chunks[i]);
        }
        return new ChunkReadResult { Chunks = chunks, ChunkHashes = chunkHashes, FullHash = fullHash.Finalize() };
    }
}

public sealed class ChunkReadResult
{
    public required byte[][] Chunks { get; init; }
    public required byte[][] ChunkHashes { get; init; }
    public required byte[] FullHash { get; init; }
}
