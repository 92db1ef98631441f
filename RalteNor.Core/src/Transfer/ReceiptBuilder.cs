/*
 * Builds signed completion receipts for a transfer session and checks them again later. Each
 * builder fills a ReceiptData and serializes its fields with GetCanonicalBytes. It signs those
 * bytes with the given ISigner and private key, then stores the signature as Base64.
 * VerifySignature rebuilds the same bytes and checks them against the public key carried in the
 * receipt itself. Receipts round-trip through JSON using a source-generated serializer context.
 */
using System.Security.Cryptography;
using RalteNor.Core.Crypto;
using RalteNor.Core.Logging;

namespace RalteNor.Core.Transfer;

public static class ReceiptBuilder
{
    /// <summary>
    /// Receiver-side receipt. The public key is stored as Base64 and must pair with the private key
    /// used to sign, or VerifySignature on the result returns false.
    /// </summary>
    public static ReceiptData Build(
        string sessionId,
        string fullHash,
        long totalChunksReceived,
        byte[] receiverEcdsaPublicKey,
        byte[] receiverEcdsaPrivateKey,
        ISigner signer)
    {
        var receipt = new ReceiptData
        {
            SessionId = sessionId,
            FullHash = fullHash,
            TotalChunksReceived = totalChunksReceived,
            ReceiverEcdsaPublicKey = Convert.ToBase64String(receiverEcdsaPublicKey),
            CompletedAtUtc = DateTimeOffset.UtcNow
        };

        // Signing happens only after every signed field is set. ReceiptSignature is not part of
        // the canonical bytes, so assigning it afterwards leaves the signature valid.
        var canonicalBytes = receipt.GetCanonicalBytes();
        var signature = signer.Sign(canonicalBytes, receiverEcdsaPrivateKey);
        receipt.ReceiptSignature = Convert.ToBase64String(signature);

        return receipt;
    }

    /// <summary>
    /// Same layout as Build, but the sender's chunk count and public key go into
    /// TotalChunksReceived and ReceiverEcdsaPublicKey. VerifySignature therefore checks this
    /// receipt against the sender's key.
    /// </summary>
    public static ReceiptData BuildSenderReceipt(
        string sessionId,
        string fullHash,
        long totalChunksSent,
        byte[] senderEcdsaPublicKey,
        byte[] senderEcdsaPrivateKey,
        ISigner signer)
    {
        var receipt = new ReceiptData
        {
            SessionId = sessionId,
            FullHash = fullHash,
            TotalChunksReceived = totalChunksSent,
            ReceiverEcdsaPublicKey = Convert.ToBase64String(senderEcdsaPublicKey),
            CompletedAtUtc = DateTimeOffset.UtcNow
        };

        var canonicalBytes = receipt.GetCanonicalBytes();
        var signature = signer.Sign(canonicalBytes, senderEcdsaPrivateKey);
        receipt.ReceiptSignature = Convert.ToBase64String(signature);

        return receipt;
    }
}

public sealed class ReceiptData
{
    public string SessionId { get; init; } = string.Empty;
    public string FullHash { get; init; } = string.Empty;
    public long TotalChunksReceived { get; init; }
    public string ReceiverEcdsaPublicKey { get; init; } = string.Empty;
    public string ReceiptSignature { get; set; } = string.Empty;
    public DateTimeOffset CompletedAtUtc { get; init; }

    /// <summary>
    /// Fields are concatenated in a fixed order with no separators, and the time is reduced to Unix
    /// milliseconds. A receipt reloaded from JSON therefore yields the same bytes even if its
    /// timestamp carried finer ticks.
    /// </summary>
    public byte[] GetCanonicalBytes()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(SessionId);
        sb.Append(FullHash);
        sb.Append(TotalChunksReceived);
        sb.Append(ReceiverEcdsaPublicKey);
        sb.Append(CompletedAtUtc.ToUnixTimeMilliseconds());
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    public bool VerifySignature(ISigner signer)
    {
        // A receipt with no signature or no key is reported invalid without calling the signer.
        // Malformed Base64 in either field makes FromBase64String throw FormatException instead of
        // returning false.
        if (string.IsNullOrEmpty(ReceiptSignature) || string.IsNullOrEmpty(ReceiverEcdsaPublicKey))
            return false;

        var canonicalBytes = GetCanonicalBytes();
        var signatureBytes = Convert.FromBase64String(ReceiptSignature);
        var publicKeyBytes = Convert.FromBase64String(ReceiverEcdsaPublicKey);

        return signer.Verify(canonicalBytes, signatureBytes, publicKeyBytes);
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, ReceiptJsonContext.Default.ReceiptData);

    public static ReceiptData? FromJson(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<ReceiptData>(json, ReceiptJsonContext.Default.ReceiptData);
}

[System.Text.Json.Serialization.JsonSerializable(typeof(ReceiptData))]
internal partial class ReceiptJsonContext : System.Text.Json.Serialization.JsonSerializerContext { }
