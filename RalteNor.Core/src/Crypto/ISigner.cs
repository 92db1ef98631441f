/*
 * Signs bytes with a private key and checks a signature against a public key.
 */
namespace RalteNor.Core.Crypto;

public interface ISigner
{
    byte[] Sign(ReadOnlySpan<byte> data, ReadOnlySpan<byte> privateKey);
    bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> publicKey);
}
