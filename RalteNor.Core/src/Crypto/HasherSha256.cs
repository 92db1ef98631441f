/*
 * Computes SHA-256 digests, either in one call or by appending data piece by piece through a
 * private incremental wrapper.
 */
using System.Security.Cryptography;

namespace RalteNor.Core.Crypto;

/// <summary>
/// SHA-256, one-shot or incremental.
/// </summary>
public sealed class HasherSha256 : IHasher
{
    public byte[] Hash(ReadOnlySpan<byte> data) => SHA256.HashData(data);

    public IIncrementalHash CreateIncremental() => new IncrementalSha256();

    private sealed class IncrementalSha256 : IIncrementalHash
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public void Append(ReadOnlySpan<byte> data) => _hash.AppendData(data);

        /// <summary>
        /// GetHashAndReset clears the running state, so the same object can hash new data after
        /// Finalize.
        /// </summary>
        public byte[] Finalize() => _hash.GetHashAndReset();

        public void Dispose() => _hash.Dispose();
    }
}
