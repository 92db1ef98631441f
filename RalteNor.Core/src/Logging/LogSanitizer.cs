/*
 * Redacts sensitive fragments from log text with a fixed sequence of regex replacements, and
 * offers two checks that report whether such fragments are present. Sanitize applies the patterns
 * in order: paths, file names, emails, phone numbers, URL query strings, then long token-like
 * runs. Each later pattern sees the placeholders left by earlier ones. ContainsPii reuses
 * ContainsPathOrFilename, so a path or file name also counts as PII.
 */
using System.Text.RegularExpressions;

namespace RalteNor.Core.Logging;

public static partial class LogSanitizer
{
    private const string Redacted = "[REDACTED-PATH]";
    private const string RedactedFile = "[REDACTED-FILE]";
    private const string RedactedEmail = "[REDACTED-EMAIL]";
    private const string RedactedPhone = "[REDACTED-PHONE]";
    private const string RedactedQuery = "[REDACTED-QUERY]";
    private const string RedactedToken = "[REDACTED-TOKEN]";

    [GeneratedRegex(@"(?:[a-zA-Z]:\\|\\\\)[^\s""'<>|*?]+", RegexOptions.Compiled)]
    private static partial Regex WindowsPathRegex();

    [GeneratedRegex(@"(?<!\w)/(?:[\w.-]+/)+[\w.-]+", RegexOptions.Compiled)]
    private static partial Regex UnixPathRegex();

    [GeneratedRegex(@"\b[\w-]+\.(?:txt|pdf|doc[x]?|xls[x]?|csv|json|xml|zip|rar|7z|exe|dll|log|cfg|ini|png|jpg|jpeg|gif|bmp|mp[34]|avi|mkv|mov)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex FileExtensionRegex();

    [GeneratedRegex(@"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}", RegexOptions.Compiled)]
    private static partial Regex EmailRegex();

    /// <summary>
    /// A bare run of seven digits such as 1234567 matches, split as 2+2+3 digits with no
    /// separators, so plain long numbers are redacted as phones too.
    /// </summary>
    [GeneratedRegex(@"(?:\+\d{1,3}[\s-]?)?\(?\d{2,4}\)?[\s-]?\d{2,4}[\s-]?\d{3,5}", RegexOptions.Compiled)]
    private static partial Regex PhoneRegex();

    /// <summary>
    /// The query must have at least eight characters after the '?', so a short one such as ?a=1 is
    /// left alone.
    /// </summary>
    [GeneratedRegex(@"\?[A-Za-z0-9_&=%+\-/.]{8,}", RegexOptions.Compiled)]
    private static partial Regex UrlQueryRegex();

    /// <summary>
    /// Only runs of 80 or more base64 or URL-safe characters are treated as tokens.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z0-9+/\-_]{80,}={0,3}\b", RegexOptions.Compiled)]
    private static partial Regex LongBase64TokenRegex();

    public static string Sanitize(string input)
    {
        // Null, empty or whitespace-only input yields an empty string rather than the original
        // whitespace.
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        // Paths are replaced before file names, so C:\data\report.pdf becomes a single path
        // placeholder instead of a partial path around a file placeholder.
        var result = WindowsPathRegex().Replace(input, Redacted);
        result = UnixPathRegex().Replace(result, Redacted);
        result = FileExtensionRegex().Replace(result, RedactedFile);
        result = EmailRegex().Replace(result, RedactedEmail);
        result = PhoneRegex().Replace(result, RedactedPhone);
        result = UrlQueryRegex().Replace(result, RedactedQuery);
        result = LongBase64TokenRegex().Replace(result, RedactedToken);
        return result;
    }

    public static bool ContainsPathOrFilename(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        return WindowsPathRegex().IsMatch(input)
            || UnixPathRegex().IsMatch(input)
            || FileExtensionRegex().IsMatch(input);
    }

    public static bool ContainsPii(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        return EmailRegex().IsMatch(input)
            || PhoneRegex().IsMatch(input)
            || LongBase64TokenRegex().IsMatch(input)
            || ContainsPathOrFilename(input);
    }
}
