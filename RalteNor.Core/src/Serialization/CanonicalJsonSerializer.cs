/*
 * Turns any value into one fixed JSON text so equal values give equal bytes. The value is first
 * serialized with System.Text.Json into a JsonElement, so its JsonPropertyName names are used, and
 * then written again by walking the element. Objects get their members sorted, strings get a fixed
 * escaping, numbers a fixed format, and no whitespace is written.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RalteNor.Core.Serialization;

/// <summary>
/// Canonical JSON (RFC 8785): member names sorted by UTF-16 code units, no whitespace, minimal
/// string escaping, and numbers in their shortest round-trip form. Property names come from the
/// type's [JsonPropertyName] attributes, so the same value always gives the same bytes.
/// </summary>
public static class CanonicalJsonSerializer
{
    public static string Serialize<T>(T value)
    {
        var sb = new StringBuilder();
        // Default serializer options are used, so property names come from the type's attributes
        // and no other naming policy applies.
        Write(sb, JsonSerializer.SerializeToElement(value));
        return sb.ToString();
    }

    public static byte[] SerializeToBytes<T>(T value) => Encoding.UTF8.GetBytes(Serialize(value));

    /// <summary>
    /// Writes one element recursively into the builder.
    /// </summary>
    private static void Write(StringBuilder sb, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                var first = true;
                // Ordinal comparison orders names by UTF-16 code units, so "B" (0x42) comes before
                // "a" (0x61).
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, property.Name);
                    sb.Append(':');
                    Write(sb, property.Value);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    // A comma goes before every item but the first; array order is kept as it is.
                    if (index++ > 0) sb.Append(',');
                    Write(sb, item);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                WriteString(sb, element.GetString()!);
                break;
            case JsonValueKind.Number:
                // Integers that fit in a long are written as plain digits, so 42 stays "42";
                // others go through a double, so 1.5 gives "1.5" and 1e300 gives "1E+300", lowered
                // to "1e+300".
                sb.Append(element.TryGetInt64(out var l)
                    ? l.ToString(CultureInfo.InvariantCulture)
                    : element.GetDouble().ToString("R", CultureInfo.InvariantCulture).Replace("E+", "e+").Replace("E-", "e-"));
                break;
            // true, false and null are copied as their raw text.
            default:
                sb.Append(element.GetRawText());
                break;
        }
    }

    /// <summary>
    /// Only the quote, the backslash and control characters are escaped; every other character,
    /// non-ASCII included, is written as it is.
    /// </summary>
    private static void WriteString(StringBuilder sb, string value)
    {
        sb.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
