using System.Text.Json;
using System.Text.Json.Serialization;
using RalteNor.Core.ReceiptVault;

namespace RalteNor.Core.Trust;

/// <summary>
/// Kompakt proof-summary for QR-generering. Kun hashes, stats og status.
/// </summary>
public sealed class QrProofSummary
{
    /// <summary>Proof-sammendragets versjon.</summary>
    [JsonPropertyName("v")]
    public int Version { get; init; } = 1;

    /// <summary>Transfer-ID fra mottak.</summary>
    [JsonPropertyName("tid")]
    public string TransferId { get; init; } = string.Empty;

    /// <summary>Fullstendig manifest+content-hash.</summary>
    [JsonPropertyName("fh")]
    public string FullHash { get; init; } = string.Empty;

    /// <summary>Manifest-hash alene (for filstruktur-visning).</summary>
    [JsonPropertyName("mh")]
    public string ManifestHash { get; init; } = string.Empty;

    /// <summary>Signaturstatus: "ok" eller "fail".</summary>
    [JsonPropertyName("sig")]
    public string SignatureStatus { get; init; } = string.Empty;

    /// <summary>ProofTime-status fra kvitteringen.</summary>
    [JsonPropertyName("pt")]
    public string ProofTimeStatus { get; init; } = "none";

    /// <summary>Tidspunkt for når overføringen ble fullført.</summary>
    [JsonPropertyName("ts")]
    public string CompletedAtUtc { get; init; } = string.Empty;

    /// <summary>Felter som er forbudt å inkludere i proof-QR.</summary>
    public static readonly string[] ForbiddenFieldNames = new[]
    {
        "fileName", "filePath", "path", "name",
        "token", "joinCode", "code", "privateKey", "secret",
        "email", "user", "alias", "ip", "address"
    };

    /// <summary>
    /// Serialiserer til kompakt JSON-streng for QR.
    /// </summary>
    public string ToJson()
    {
        // The source-generated context controls the serialized shape, using the short property
        // names above.
        return JsonSerializer.Serialize(this, QrProofSummaryJsonContext.Default.QrProofSummary);
    }

    /// <summary>
    /// Deserialiserer fra JSON-streng.
    /// </summary>
    public static QrProofSummary? FromJson(string json)
    {
        try
        {
            // Any parse failure returns null instead of throwing, so malformed scanned text cannot
            // raise an exception here.
            return JsonSerializer.Deserialize(json, QrProofSummaryJsonContext.Default.QrProofSummary);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Oppretter QrProofSummary fra en StoredReceipt.
    /// </summary>
    public static QrProofSummary FromReceipt(StoredReceipt receipt)
    {
        // Only hashes, statuses and the timestamp are copied; alias, file names and keys from the
        // receipt are left out.
        return new QrProofSummary
        {
            TransferId = receipt.TransferId,
            FullHash = receipt.FullHash,
            ManifestHash = receipt.ManifestHash,
            SignatureStatus = receipt.ReceiptVerified ? "ok" : "fail",
            ProofTimeStatus = receipt.ProofTimeStatus,
            CompletedAtUtc = receipt.CompletedAtUtc
        };
    }

    /// <summary>
    /// Lager en kopi-sammendrag (tekst) for clipboard.
    /// </summary>
    public string ToCopySummary(bool detailed = false)
    {
        if (!detailed)
        {
            // FullHash is shortened to at most 16 characters. Math.Min guards against shorter or
            // empty hashes.
            return $"RalteNor bevis | ID: {TransferId} | Hash: {FullHash[..Math.Min(16, FullHash.Length)]}... | Signatur: {SignatureStatus} | ProofTime: {ProofTimeStatus} | {CompletedAtUtc}";
        }
        return string.Join(Environment.NewLine,
            "RalteNor – Overføringsbevis",
            "Overførings-ID:    " + TransferId,
            "Full hash:         " + FullHash,
            "Manifest hash:     " + ManifestHash,
            "Signaturstatus:    " + SignatureStatus,
            "ProofTime-status:  " + ProofTimeStatus,
            "Fullført:          " + CompletedAtUtc
        );
    }
}

[JsonSerializable(typeof(QrProofSummary))]
internal partial class QrProofSummaryJsonContext : JsonSerializerContext
{
}
