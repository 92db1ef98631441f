namespace RalteNor.Core.Crypto;

/// <summary>
/// Output of authenticated encryption: the ciphertext with the nonce and tag that Decrypt needs.
/// </summary>
public sealed class CryptoResult
{
    public required byte[] Ciphertext { get; init; }
    public required byte[] Nonce { get; init; }
    public required byte[] Tag { get; init; }
}

/// <summary>
/// A public key (SubjectPublicKeyInfo) and its private key (PKCS#8).
/// </summary>
public sealed class CryptoKeyPair
{
    public required byte[] PublicKey { get; init; }
    public required byte[] PrivateKey { get; init; }
}
