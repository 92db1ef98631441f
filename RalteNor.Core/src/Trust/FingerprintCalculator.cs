using System.Security.Cryptography;
using System.Text;

namespace RalteNor.Core.Trust;

/// <summary>
/// Kalkulerer fingeravtrykk fra ECDSA offentlig nøkkel.
/// Formatert visning: ABCDE-FGHIJ-KLMNO (3 grupper av 5 tegn, totalt 15 tegn).
/// Beregnes offline, uten server eller konto.
/// </summary>
public static class FingerprintCalculator
{
    private const int GroupSize = 5;
    private const int GroupCount = 3;
    /// <summary>
    /// Only the first 15 of the 52 Base32 characters are shown; the full string is what the trust
    /// store is looked up by.
    /// </summary>
    private const int FingerprintLength = GroupSize * GroupCount; // 15
    private const char GroupSeparator = '-';

    /// <summary>
    /// Beregn fingeravtrykk fra rå byte-data.
    /// </summary>
    /// <param name="publicKeyBytes">Rå bytes fra ECDSA offentlig nøkkel.</param>
    /// <returns>Base32-kodet SHA-256-fingeravtrykk uten separatorer.</returns>
    public static string Compute(ReadOnlySpan<byte> publicKeyBytes)
    {
        if (publicKeyBytes.IsEmpty)
            throw new ArgumentException("Public key bytes cannot be empty.", nameof(publicKeyBytes));

        // A 32-byte SHA-256 hash encodes to 52 Base32 characters: 256 bits split into 51 full
        // 5-bit groups plus one padded group.
        var hash = SHA256.HashData(publicKeyBytes);
        return Base32Encode(hash);
    }

    /// <summary>
    /// Formatter fingeravtrykk med separatorer (ABCDE-FGHIJ-KLMNO).
    /// </summary>
    public static string Format(string fullFingerprint)
    {
        if (string.IsNullOrEmpty(fullFingerprint))
            return string.Empty;

        // Input shorter than 15 characters is padded with '=' so that Substring never runs past
        // the end.
        var truncated = fullFingerprint.Length >= FingerprintLength
            ? fullFingerprint[..FingerprintLength]
            : fullFingerprint.PadRight(FingerprintLength, '=');

        var groups = new string[GroupCount];
        for (int i = 0; i < GroupCount; i++)
        {
            groups[i] = truncated.Substring(i * GroupSize, GroupSize);
        }

        return string.Join(GroupSeparator, groups);
    }

    /// <summary>
    /// Beregn fingeravtrykk fra byte-data og returner formattert streng.
    /// </summary>
    public static string ComputeFormatted(ReadOnlySpan<byte> publicKeyBytes)
    {
        var full = Compute(publicKeyBytes);
        return Format(full);
    }

    /// <summary>
    /// RFC 4648 Base32 (uten padding), uten eksterne avhengigheter.
    /// </summary>
    internal static string Base32Encode(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
            return string.Empty;

        // Capacity equals the output length, ceil(bits/5): 32 bytes give (256+4)/5 = 52
        // characters.
        var result = new StringBuilder((data.Length * 8 + 4) / 5);
        uint buffer = 0;
        int bitsInBuffer = 0;

        foreach (var b in data)
        {
            // The buffer keeps at most 12 pending bits (4 carried over plus 8 new), so stale high
            // bits are masked out by the & 0x1F below.
            buffer = (buffer << 8) | b;
            bitsInBuffer += 8;

            while (bitsInBuffer >= 5)
            {
                bitsInBuffer -= 5;
                int index = (int)((buffer >> bitsInBuffer) & 0x1F);
                result.Append(Base32Alphabet[index]);
            }
        }

        if (bitsInBuffer > 0)
        {
            // Left-shifting pads the final partial group with zero bits. For example, 1 leftover
            // bit becomes the top bit of the index.
            int index = (int)((buffer << (5 - bitsInBuffer)) & 0x1F);
            result.Append(Base32Alphabet[index]);
        }

        return result.ToString();
    }

    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
}
