/*
 * Declares the relay operations of a transfer: registering it, which yields a string identifier,
 * storing or pushing chunks by index, fetching a chunk back, listing which indices are stored and
 * checking availability. SetTransferId hands a transfer identifier to the client apart from any
 * session id. The status and filename queries have default bodies, so implementers may leave them
 * out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteNor.Core.ProofTime;

namespace RalteNor.Core.Abstractions;

public interface IRelayClient
{
    Task<string> RegisterTransferAsync(string sessionId, string filename, string mimeType, long sizeBytes, int totalChunks, string fileHash, CancellationToken cancellationToken = default);
    Task StoreChunkAsync(string sessionId, long chunkIndex, byte[] ciphertext, CancellationToken cancellationToken = default);
    /// <summary>
    /// One attempt to store a chunk of a registered transfer; false is a refusal that the caller
    /// retries.
    /// </summary>
    Task<bool> PushChunkAsync(string sessionId, string transferId, long chunkIndex, byte[] data, long offset, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result lets a fetch return no bytes instead of a chunk.
    /// </summary>
    Task<byte[]?> FetchChunkAsync(string sessionId, long chunkIndex, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<long>> GetStoredChunkIndicesAsync(string sessionId, CancellationToken cancellationToken = default);
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
    void SetTransferId(string transferId);
    /// <summary>
    /// Unless an implementation overrides it, this completes with null, as does the filename query
    /// below.
    /// </summary>
    Task<string?> GetTransferStatusStringAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
    Task<string?> GetOriginalFilenameAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
}
