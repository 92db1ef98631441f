using System.Security.Cryptography;
using System.Text;

namespace RalteNor.Core.Crypto;

/// <summary>
/// ECDH on P-256. Public keys are SubjectPublicKeyInfo bytes, private keys PKCS#8.
/// </summary>
public sealed class KeyAgreementEcdh : IKeyAgreement
{
    private const int SessionKeySize = 32;
    private static readonly byte[] SessionKeyInfo = Encoding.UTF8.GetBytes("RalteNor session key v1");

    public CryptoKeyPair GenerateKeyPair()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new CryptoKeyPair
        {
            PublicKey = ecdh.ExportSubjectPublicKeyInfo(),
            PrivateKey = ecdh.ExportPkcs8PrivateKey(),
        };
    }

    public byte[] DeriveSharedSecret(byte[] privateKey, byte[] peerPublicKey)
    {
        using var mine = ECDiffieHellman.Create();
        mine.ImportPkcs8PrivateKey(privateKey, out _);
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerPublicKey, out _);
        return mine.DeriveRawSecretAgreement(peer.PublicKey);
    }

    /// <summary>
    /// HKDF-SHA256 over the shared secret, salted with the session id, so the same secret gives a
    /// different 32-byte key in every session.
    /// </summary>
    public static byte[] DeriveSessionKey(byte[] sharedSecret, string sessionId)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, SessionKeySize,
            Encoding.UTF8.GetBytes(sessionId), SessionKeyInfo);
}
