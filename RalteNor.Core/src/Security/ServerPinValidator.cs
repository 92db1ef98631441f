/*
 * Hashes a certificate's SubjectPublicKeyInfo with SHA-256, encodes it as base64 and compares it
 * with an expected pin. CreatePinnedHandler puts that check into an HttpClientHandler's
 * certificate callback, but only when pinning is enabled and a pin is given. A mismatch goes to
 * the optional callback and fails the connection, unless the mode is "warn" and the TLS chain had
 * no errors.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalteNor.Core.Security;

/// <summary>
/// Enterprise server certificate pinning helpers for .NET HttpClient.
/// </summary>
public static class ServerPinValidator
{
    public static string ComputeSpkiHash(X509Certificate2 cert)
    {
        var bytes = cert.PublicKey.ExportSubjectPublicKeyInfo();
        var hash = SHA256.HashData(bytes);
        return Convert.ToBase64String(hash);
    }

    public static PinValidationResult Validate(X509Certificate2 serverCert, string expectedSpkiSha256Base64, string failureMode = "block")
    {
        // A blank pin counts as a match, so unpinned callers always pass.
        if (string.IsNullOrWhiteSpace(expectedSpkiSha256Base64))
            return PinValidationResult.Success();

        var actual = ComputeSpkiHash(serverCert);
        if (string.Equals(actual, expectedSpkiSha256Base64, StringComparison.Ordinal))
            return PinValidationResult.Success();

        return PinValidationResult.Mismatch(expectedSpkiSha256Base64, actual, failureMode);
    }

    public static HttpClientHandler CreatePinnedHandler(
        bool enablePinning,
        string pinnedSpkiSha256,
        string failureMode,
        Action<PinValidationResult>? onMismatch = null)
    {
        var handler = new HttpClientHandler();
        if (!enablePinning || string.IsNullOrWhiteSpace(pinnedSpkiSha256))
            return handler;

        handler.ServerCertificateCustomValidationCallback = (message, cert, chain, sslErrors) =>
        {
            if (cert is null) return false;
            var result = Validate(cert as X509Certificate2 ?? new X509Certificate2(cert), pinnedSpkiSha256, failureMode);
            if (!result.Valid)
            {
                onMismatch?.Invoke(result);
                // A mismatch is accepted only in "warn" mode (any letter case) with a clean chain.
                return string.Equals(failureMode, "warn", StringComparison.OrdinalIgnoreCase) && sslErrors == SslPolicyErrors.None;
            }
            // The pin matched, but normal TLS policy errors still reject.
            return sslErrors == SslPolicyErrors.None;
        };

        return handler;
    }
}
