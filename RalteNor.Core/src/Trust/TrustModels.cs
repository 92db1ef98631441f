/*
 * Defines the shared data types for peer trust: status values, the persisted trusted-peer list and
 * its entries, a snapshot for the desktop trust strip, and the data for a transfer proof export.
 * TrustedPeersList holds TrustedPeer entries and is the object TrustedPeersStore reads from and
 * writes to disk, so the JsonPropertyName attributes fix the file's key names. ProofExportData can
 * turn itself into JSON or into a fixed-layout text receipt.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Trust;

/// <summary>
/// Trust status for a peer.
/// </summary>
public enum TrustStatus
{
    /// <summary>Fingerprint is in TrustedPeers store.</summary>
    Trusted,
    /// <summary>This device's own fingerprint.</summary>
    SelfTrusted,
    /// <summary>Fingerprint not in store.</summary>
    NotTrusted,
    /// <summary>Fingerprint was in store but key has changed.</summary>
    Changed,
    /// <summary>Inconsistent state.</summary>
    Unclear,
    /// <summary>Identity not yet established.</summary>
    Unverified,
    /// <summary>Identity confirmed by the user.</summary>
    Confirmed,
    /// <summary>Identity verified.</summary>
    Verified,
}

public enum AuthZMode
{
    Open,
    TrustedOnly
}

/// <summary>
/// A single trusted peer entry.
/// </summary>
public sealed class TrustedPeer
{
    /// <summary>
    /// These JSON key names define the on-disk format read by TrustedPeersStore; a key the file
    /// lacks loads as the property's default value.
    /// </summary>
    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; set; } = string.Empty;

    [JsonPropertyName("alias")]
    public string Alias { get; set; } = string.Empty;

    /// <summary>
    /// Holds a round-trip ("O") UTC timestamp string as written by TrustedPeersStore.AddOrUpdate,
    /// kept as text and not parsed on load.
    /// </summary>
    [JsonPropertyName("addedAtUtc")]
    public string AddedAtUtc { get; set; } = string.Empty;

    /// <summary>
    /// Nullable so entries read from files without this key stay null; AddOrUpdate sets it again on
    /// every call for a known fingerprint.
    /// </summary>
    [JsonPropertyName("lastSeenUtc")]
    public string? LastSeenUtc { get; set; }

    /// <summary>
    /// Set once when the peer is first added; AddOrUpdate on an existing fingerprint leaves the
    /// stored key unchanged.
    /// </summary>
    [JsonPropertyName("publicKeyBase64")]
    public string? PublicKeyBase64 { get; set; }
}

/// <summary>
/// Root container for the trusted peers JSON file.
/// </summary>
public sealed class TrustedPeersList
{
    /// <summary>
    /// Defaults to 1 for a new list and is written back with every save.
    /// </summary>
    [JsonPropertyName("formatVersion")]
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// Starts as an empty list so a freshly created container can be appended to directly.
    /// </summary>
    [JsonPropertyName("peers")]
    public List<TrustedPeer> Peers { get; set; } = [];

    /// <summary>
    /// Stamped by TrustedPeersStore.Save just before serialization.
    /// </summary>
    [JsonPropertyName("lastUpdatedUtc")]
    public string? LastUpdatedUtc { get; set; }
}

/// <summary>
/// Trust status strip data shown in desktop UI.
/// </summary>
public sealed class TrustStripInfo
{
    [JsonPropertyName("status")]
    public TrustStatus Status { get; init; }

    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; init; } = string.Empty;

    [JsonPropertyName("alias")]
    public string Alias { get; init; } = string.Empty;

    [JsonPropertyName("isRelayed")]
    public bool IsRelayed { get; init; }

    [JsonPropertyName("relayLabel")]
    public string RelayLabel { get; init; } = string.Empty;
}

/// <summary>
/// Proof data for local receipt export.
/// </summary>
public sealed class ProofExportData
{
    [JsonPropertyName("transferId")]
    public string TransferId { get; init; } = string.Empty;

    [JsonPropertyName("fullHash")]
    public string FullHash { get; init; } = string.Empty;

    [JsonPropertyName("manifestHash")]
    public string ManifestHash { get; init; } = string.Empty;

    [JsonPropertyName("totalChunks")]
    public long TotalChunks { get; init; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; init; }

    [JsonPropertyName("senderFingerprint")]
    public string SenderFingerprint { get; init; } = string.Empty;

    [JsonPropertyName("receiverFingerprint")]
    public string ReceiverFingerprint { get; init; } = string.Empty;

    [JsonPropertyName("senderSignatureOk")]
    public bool SenderSignatureOk { get; init; }

    [JsonPropertyName("receiverSignatureOk")]
    public bool ReceiverSignatureOk { get; init; }

    /// <summary>
    /// Defaults to the literal "none", which appears as-is in the proof document when no status was
    /// set.
    /// </summary>
    [JsonPropertyName("proofTimeStatus")]
    public string ProofTimeStatus { get; init; } = "none";

    [JsonPropertyName("completedAtUtc")]
    public string CompletedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("exportedAtUtc")]
    public string ExportedAtUtc { get; init; } = string.Empty;

    /// <summary>
    /// Uses the source-generated serializer context, so the output keys are the JsonPropertyName
    /// values above.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, ProofExportJsonContext.Default.ProofExportData);

    public string ToProofDocument()
    {
        // Builds a fixed-layout receipt with Norwegian labels; the two booleans print as JA or
        // NEI, and every other value is inserted exactly as stored, so timestamps and hashes
        // appear in whatever form the caller supplied.
        var lines = new List<string>
        {
            "═══════════════════════════════════════════",
            "   RALTENOR – OVERFØRINGSBEVIS",
            "═══════════════════════════════════════════",
            "",
            $"Overførings-ID:      {TransferId}",
            $"Fullført:            {CompletedAtUtc}",
            "",
            "── Integritet ──",
            $"Full hash (SHA-256): {FullHash}",
            $"Manifest hash:       {ManifestHash}",
            $"Antall chunks:       {TotalChunks}",
            $"Total bytes:         {TotalBytes}",
            "",
            "── Parter ──",
            $"Avsender (fingeravtrykk):  {SenderFingerprint}",
            $"Mottaker (fingeravtrykk):  {ReceiverFingerprint}",
            "",
            "── Signaturstatus ──",
            $"Avsender signatur OK:   {(SenderSignatureOk ? "JA" : "NEI")}",
            $"Mottaker signatur OK:   {(ReceiverSignatureOk ? "JA" : "NEI")}",
            "",
            "── Ekstern tidsbekreftelse ──",
            $"Status: {ProofTimeStatus}",
            "",
            "═══════════════════════════════════════════",
            "  Generert av RalteNor v1",
            $"  Eksportert: {ExportedAtUtc}",
            "═══════════════════════════════════════════",
        };
        // Joining with Environment.NewLine gives the platform's line endings, e.g. CRLF on
        // Windows.
        return string.Join(Environment.NewLine, lines);
    }
}
