using System.Security.Cryptography;

namespace RalteNor.Core.Crypto;

/// <summary>
/// AES-256-GCM with a 12-byte nonce and a 16-byte tag.
/// </summary>
public sealed class CryptoProviderAesGcm : ICryptoProvider
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public CryptoResult Encrypt(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, ReadOnlySpan<byte> associatedData)
        => EncryptWithNonce(plaintext, key, RandomNumberGenerator.GetBytes(NonceSize), associatedData);

    /// <summary>
    /// Encrypts with a caller-chosen nonce, which must never repeat under the same key.
    /// </summary>
    public CryptoResult EncryptWithNonce(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associatedData)
    {
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
        return new CryptoResult { Ciphertext = ciphertext, Nonce = nonce.ToArray(), Tag = tag };
    }

    /// <summary>
    /// Throws AuthenticationTagMismatchException when the ciphertext, tag, key or associated data
    /// do not match.
    /// </summary>
    public byte[] Decrypt(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> tag, ReadOnlySpan<byte> key, ReadOnlySpan<byte> associatedData)
    {
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
        return plaintext;
    }
}
