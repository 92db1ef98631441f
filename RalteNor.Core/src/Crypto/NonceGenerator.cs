using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RalteNor.Core.Crypto;

/// <summary>
/// Derives a distinct 12-byte nonce per chunk from one base nonce: the chunk index is XORed into
/// the last 8 bytes (big-endian).
/// </summary>
public sealed class NonceGenerator
{
    private const int NonceSize = 12;

    public byte[] BaseNonce { get; }

    public NonceGenerator() : this(RandomNumberGenerator.GetBytes(NonceSize)) { }

    public NonceGenerator(byte[] baseNonce)
    {
        BaseNonce = baseNonce;
    }

    public byte[] GenerateForChunk(long chunkIndex)
    {
        var nonce = (byte[])BaseNonce.Clone();
        var counter = nonce.AsSpan(NonceSize - 8);
        BinaryPrimitives.WriteUInt64BigEndian(counter,
            BinaryPrimitives.ReadUInt64BigEndian(counter) ^ (ulong)chunkIndex);
        return nonce;
    }
}
