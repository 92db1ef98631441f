using System.Security.Cryptography;

namespace RalteNor.Core.Crypto;

/// <summary>
/// ECDSA on P-256 with SHA-256. Public keys are SubjectPublicKeyInfo bytes, private keys PKCS#8.
/// </summary>
public sealed class SignerEcdsa : ISigner
{
    public static CryptoKeyPair GenerateSigningKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new CryptoKeyPair
        {
            PublicKey = ecdsa.ExportSubjectPublicKeyInfo(),
            PrivateKey = ecdsa.ExportPkcs8PrivateKey(),
        };
    }

    public byte[] Sign(ReadOnlySpan<byte> data, ReadOnlySpan<byte> privateKey)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(privateKey, out _);
        return ecdsa.SignData(data, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// A malformed public key verifies as false rather than throwing.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> publicKey)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
