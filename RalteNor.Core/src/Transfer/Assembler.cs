using System.Security.Cryptography;
using RalteNor.Core.Crypto;

namespace RalteNor.Core.Transfer;

/// <summary>
/// Writes plaintext chunks at their offsets, checking each against the manifest's chunk hash.
/// </summary>
public sealed class Assembler : IAssembler
{
    private readonly IHasher _hasher;
    private readonly byte[][] _expectedChunkHashes;
    private readonly HashSet<long> _received = new();

    public Assembler(IHasher hasher, byte[][] expectedChunkHashes)
    {
        _hasher = hasher;
        _expectedChunkHashes = expectedChunkHashes;
    }

    public async Task WriteChunkAsync(Stream destination, long chunkIndex, int chunkSize, byte[] data, CancellationToken cancellationToken = default)
    {
        if (!CryptographicOperations.FixedTimeEquals(_hasher.Hash(data), _expectedChunkHashes[chunkIndex]))
            throw new InvalidOperationException($"Chunk {chunkIndex} does not match its manifest hash.");

        destination.Position = chunkIndex * chunkSize;
        await destination.WriteAsync(data, cancellationToken);
        _received.Add(chunkIndex);
    }

    public IReadOnlySet<long> GetReceivedChunks() => _received;

    /// <summary>
    /// Reads the destination from the start and compares its hash with the manifest's full hash.
    /// </summary>
    public bool VerifyFullHash(Stream destination, byte[] expectedFullHash)
    {
        destination.Position = 0;
        using var hash = _hasher.CreateIncremental();
        var buffer = new byte[81920];
        int read;
        while ((read = destination.Read(buffer, 0, buffer.Length)) > 0)
            hash.Append(buffer.AsSpan(0, read));
        return CryptographicOperations.FixedTimeEquals(hash.Finalize(), expectedFullHash);
    }
}
