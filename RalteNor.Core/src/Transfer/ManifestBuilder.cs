/*
 * Builds a signed transfer manifest: it copies the plan's counts and sizes, Base64-encodes the
 * hashes, nonce and sender public key, stamps the current UTC time, then signs the manifest's
 * canonical bytes with the sender's private key.
 */
using System.Text.Json;
using RalteNor.Core.Crypto;

namespace RalteNor.Core.Transfer;

public static class ManifestBuilder
{
    public static ManifestData Build(
        string sessionId, TransferPlan plan,
        byte[] fullHash, byte[][] chunkHashes, byte[] baseNonce,
        byte[] senderEcdsaPublicKey, byte[] senderEcdsaPrivateKey, ISigner signer)
    {
        var manifest = new ManifestData
        {
            SessionId       = sessionId,
            TotalChunks     = plan.TotalChunks,
            TotalBytes      = plan.TotalSize,
            ChunkSize       = plan.ChunkSize,
            FullHash        = Convert.ToBase64String(fullHash),
            ChunkHashes     = chunkHashes.Select(Convert.ToBase64String).ToArray(),
            BaseNonce       = Convert.ToBase64String(baseNonce),
            SenderEcdsaPublicKey = Convert.ToBase64String(senderEcdsaPublicKey),
            CreatedAtUtc    = DateTimeOffset.UtcNow
        };

        // Canonical bytes are taken only after every other field is set and before
        // ManifestSignature is assigned, so the signature covers the completed manifest.
        var canonical = manifest.GetCanonicalBytes();
        var sig       = signer.Sign(canonical, senderEcdsaPrivateKey);
        manifest.ManifestSignature = Convert.ToBase64String(sig);
        return manifest;
    }
}
