/*
 * Authenticated encryption contract: Encrypt binds associated data into a CryptoResult, and
 * Decrypt needs the nonce, the tag and the same associated data.
 */
using System.Security.Cryptography;

namespace RalteNor.Core.Crypto;

public interface ICryptoProvider
{
    CryptoResult Encrypt(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, ReadOnlySpan<byte> associatedData);
    byte[] Decrypt(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> tag, ReadOnlySpan<byte> key, ReadOnlySpan<byte> associatedData);
}
