/*
 * Hashes data either in one call or incrementally, by appending spans and then finalizing.
 */
using System.Security.Cryptography;

namespace RalteNor.Core.Crypto;

public interface IHasher
{
    byte[] Hash(ReadOnlySpan<byte> data);
    IIncrementalHash CreateIncremental();
}

public interface IIncrementalHash : IDisposable
{
    void Append(ReadOnlySpan<byte> data);
    byte[] Finalize();
}
