using System.Security.Cryptography;
using RalteNor.Core.Serialization;

namespace RalteNor.Core.ProofTime;

/// <summary>
/// Computes the deterministic anchor hash from a completed transfer proof.
/// The anchor hash is what gets sent to the provider — it binds the proof to external time.
///
/// AnchorHash = SHA-256(canonical(TransferProofV1))
/// </summary>
public static class ProofTimeAnchor
{
    /// <summary>
    /// Compute the anchor hash for a transfer proof.
    /// This is deterministic: same proof → same hash.
    /// </summary>
    public static string ComputeAnchorHash(TransferProofV1 proof)
    {
        // The hash covers every field of the proof, so changing any field, including the
        // CompletedAtUtc text, yields a different anchor.
        byte[] canonical = CanonicalJsonSerializer.SerializeToBytes(proof);
        byte[] hash = SHA256.HashData(canonical);
        // A SHA-256 digest is 32 bytes, which Base64 encodes as 44 characters ending in one "=".
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Compute the anchor hash as raw bytes (for passing as OtsSubmissionRequest.ArtifactHash).
    /// </summary>
    public static byte[] ComputeAnchorHashBytes(TransferProofV1 proof)
    {
        // This gives the same digest as ComputeAnchorHash but skips the Base64 step, and both must
        // use the same serializer to stay equal.
        byte[] canonical = CanonicalJsonSerializer.SerializeToBytes(proof);
        return SHA256.HashData(canonical);
    }

    /// <summary>
    /// Build a TransferProofV1 from transfer completion data.
    /// Called on the receiver after SessionComplete is received, before calling ProofTime.
    /// </summary>
    public static TransferProofV1 BuildProof(
        string sessionId,
        string transferId,
        string manifestHash,
        string fullHash,
        string senderPubKey,
        string receiverPubKey,
        DateTimeOffset completedAtUtc,
        string receiptSig,
        long totalChunks,
        long totalBytes)
    {
        return new TransferProofV1
        {
            SessionId = sessionId,
            TransferId = transferId,
            ManifestHash = manifestHash,
            FullHash = fullHash,
            SenderPubKey = senderPubKey,
            ReceiverPubKey = receiverPubKey,
            CompletedAtUtc = completedAtUtc.ToString("O"),
            ReceiptSig = receiptSig,
            TotalChunks = totalChunks,
            TotalBytes = totalBytes
        };
    }
}
