/*
 * Holds the metadata of a chunked transfer and checks its detached signature. GetCanonicalBytes
 * joins every field except ManifestSignature into UTF-8 bytes, and VerifySignature decodes the
 * base64 signature and key and passes them with those bytes to the ISigner. ToJson and FromJson
 * round-trip through a source-generated serializer context.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteNor.Core.Crypto;

namespace RalteNor.Core.Transfer;

/// <summary>
/// Detached ECDSA-signed manifest for integrity verification of chunked file/folder transfer.
/// </summary>
public sealed class ManifestData
{
    public string SessionId { get; init; } = string.Empty;
    public long TotalChunks { get; init; }
    public long TotalBytes { get; init; }
    public int ChunkSize { get; init; }
    public string FullHash { get; init; } = string.Empty;
    public string[] ChunkHashes { get; init; } = Array.Empty<string>();
    public string BaseNonce { get; init; } = string.Empty;
    public string SenderEcdsaPublicKey { get; init; } = string.Empty;
    public string ManifestSignature { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// Deterministic serialization of signable fields (excludes ManifestSignature).
    /// </summary>
    public byte[] GetCanonicalBytes()
    {
        // Fields are appended back to back in a fixed order, so signing and verifying must build
        // the same string.
        var sb = new StringBuilder();
        sb.Append(SessionId);
        sb.Append(TotalChunks);
        sb.Append(TotalBytes);
        sb.Append(ChunkSize);
        sb.Append(FullHash);
        foreach (var h in ChunkHashes)
            sb.Append(h);
        sb.Append(BaseNonce);
        sb.Append(SenderEcdsaPublicKey);
        // Unix milliseconds make the signed bytes ignore the offset and any sub-millisecond ticks.
        sb.Append(CreatedAtUtc.ToUnixTimeMilliseconds());

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Verify the manifest signature using the provided verifier.
    /// </summary>
    public bool VerifySignature(ISigner signer)
    {
        // An empty signature or key fails at once, without calling the signer.
        if (string.IsNullOrEmpty(ManifestSignature) || string.IsNullOrEmpty(SenderEcdsaPublicKey))
            return false;

        var canonical = GetCanonicalBytes();
        // Invalid base64 here throws FormatException rather than returning false.
        var sig = Convert.FromBase64String(ManifestSignature);
        var pubKey = Convert.FromBase64String(SenderEcdsaPublicKey);
        return signer.Verify(canonical, sig, pubKey);
    }

    public string ToJson() => JsonSerializer.Serialize(this, ManifestJsonContext.Default.ManifestData);

    /// <summary>
    /// The JSON literal null yields a null result.
    /// </summary>
    public static ManifestData? FromJson(string json) =>
        JsonSerializer.Deserialize(json, ManifestJsonContext.Default.ManifestData);
}

[JsonSerializable(typeof(ManifestData))]
internal partial class ManifestJsonContext : JsonSerializerContext
{
}
