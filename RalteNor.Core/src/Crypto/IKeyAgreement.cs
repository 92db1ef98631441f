/*
 * Generates key pairs and derives a shared secret from one's own private key and the peer's public
 * key.
 */
namespace RalteNor.Core.Crypto;

public interface IKeyAgreement
{
    CryptoKeyPair GenerateKeyPair();
    byte[] DeriveSharedSecret(byte[] privateKey, byte[] peerPublicKey);
}
