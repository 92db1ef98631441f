/*
 * Turns plaintext key bytes into protected bytes and back again.
 */
namespace RalteNor.Core.Keys;

public interface IKeyProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedData);
}
