/*
 * Plans a chunk layout from a total size and chunk size, reads chunks from a source stream by
 * index, writes them into a destination, and reports which indices have arrived.
 */
namespace RalteNor.Core.Transfer;

public interface IChunker
{
    TransferPlan CreatePlan(long totalSize, int chunkSize);
    Task<byte[]> ReadChunkAsync(Stream source, long chunkIndex, int chunkSize, CancellationToken cancellationToken = default);
}

public interface IAssembler
{
    Task WriteChunkAsync(Stream destination, long chunkIndex, int chunkSize, byte[] data, CancellationToken cancellationToken = default);
    IReadOnlySet<long> GetReceivedChunks();
}
