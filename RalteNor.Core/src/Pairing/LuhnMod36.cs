namespace RalteNor.Core.Pairing;

/// <summary>
/// LUHN MOD-36 check-digit for the 7-char prefix of an 8-char pairing code.
/// Character set: '0'-'9' → 0–9, 'A'-'Z' → 10–35 (mod 36).
///
/// Format: [7 payload chars][1 check digit] = 8 chars total.
///
/// Properties:
///   - Detects any single-character transcription error.
/// </summary>
public static class LuhnMod36
{
    private const int N = 36;

    private const string CharacterSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Returns true if the code (7 payload chars + 1 check char) has a valid
    /// LUHN MOD-36 check digit. Letters must be uppercase.
    /// Returns false if the code is not exactly 8 chars or any char is out of range.
    /// </summary>
    public static bool IsValid(string code)
    {
        // Null, empty or wrong-length input returns false instead of throwing.
        if (string.IsNullOrEmpty(code) || code.Length != 8)
            return false;

        // Lowercase letters and any other characters fail here, so they never reach the sum.
        foreach (var ch in code)
            if (CharToValue(ch) < 0)
                return false;

        // LUHN sum over all 8 chars (7 payload + 1 check)
        var sum = 0;
        var odd = true;
        // Validation walks from the right starting with the check char undoubled, so payload
        // positions line up with ComputeCheckDigit, where the rightmost payload char is doubled.
        for (var i = code.Length - 1; i >= 0; i--)
        {
            var val = CharToValue(code[i]);
            // Doubling adds the base-36 digits of the product: 35 gives 70, which becomes 1 + 34 =
            // 35.
            if (odd) sum += val; else { var d = val * 2; sum += (d / N) + (d % N); }
            odd = !odd;
        }

        return sum % N == 0;
    }

    /// <summary>
    /// Compute the LUHN MOD-36 check digit for a 7-char payload.
    /// Returns the character representing the check digit (A-Z or 0-9).
    /// </summary>
    public static char ComputeCheckDigit(string payload)
    {
        // Payload errors throw here, unlike IsValid, which returns false.
        if (string.IsNullOrEmpty(payload) || payload.Length != 7)
            throw new ArgumentException("Payload must be exactly 7 characters.", nameof(payload));

        var sum = 0;
        var odd = true;

        for (var i = payload.Length - 1; i >= 0; i--)
        {
            var val = CharToValue(payload[i]);
            if (val < 0)
                throw new ArgumentException($"Invalid character '{payload[i]}' at position {i}.", nameof(payload));

            if (odd)
            {
                var d = val * 2;
                sum += (d / N) + (d % N);
            }
            else
            {
                sum += val;
            }

            odd = !odd;
        }

        var rem = sum % N;
        // The outer modulo turns a remainder of 0 into check value 0 instead of 36, which would
        // fall outside the character set.
        var checkVal = (N - rem) % N;
        return CharacterSet[checkVal];
    }

    private static int CharToValue(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'A' and <= 'Z' => c - 'A' + 10,
        _ => -1,
    };
}
