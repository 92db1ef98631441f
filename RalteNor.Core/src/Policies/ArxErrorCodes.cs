/*
 * Builds the shared, machine-readable error records exchanged between client and server. Each
 * public factory returns a new ArxError with a fixed "ARX-nnnn" code, a Norwegian message, a
 * category string and a Retryable flag, and some also fill Details. Arguments are interpolated
 * into Message or Details, and byte sizes in messages go through FormatBytes for readable units.
 * ArxErrorJsonContext lets System.Text.Json's source generator serialize ArxError without runtime
 * reflection.
 */
using System.Text.Json.Serialization;

namespace RalteNor.Core.Policies;

[JsonSerializable(typeof(ArxError))]
internal partial class ArxErrorJsonContext : JsonSerializerContext
{
}

/// <summary>
/// Delt feilkodekontrakt for C#-klienten (grensesnitt) og serveren.
/// Alle kodene representerer maskinlesbare, stabile feilmeldinger.
///
/// Feilkodeområder (per arkitektur):
///   ARX-1xxx  Sesjon og pålogging
///   ARX-2xxx  Chunk- og overføringsfeil
///   ARX-3xxx  (reservert)
///   ARX-4xxx  Policettgrenser og begrensninger
///   ARX-5xxx  Tillitfeil
///   ARX-6xxx  Server og infrastruktur
///   ARX-7xxx  Sikkerhet og konfigurasjon
///   ARX-8xxx  Pilot Mode
///   ARX-9xxx  Generelle feil og feilinnsamlingsresultater
/// </summary>
public static class ArxErrorCodes
{
    // === ARX-1xxx Sesjon og pålogging ===

    public static ArxError SessionNotFound() => new()
    {
        Code = "ARX-1001", Message = "Sesjon ikke funnet",
        Category = "session", Retryable = false
    };

    /// <summary>
    /// Not retryable, unlike SessionLimitReached, because repeating the same request cannot revive
    /// an expired session.
    /// </summary>
    public static ArxError SessionExpired() => new()
    {
        Code = "ARX-1002", Message = "Sesjonen har utløpt",
        Category = "session", Retryable = false
    };

    /// <summary>
    /// The one code covers both an unknown and an expired pairing code, so a caller cannot tell the
    /// two apart from the code alone.
    /// </summary>
    public static ArxError InvalidPairingCode() => new()
    {
        Code = "ARX-1003", Message = "Ugyldig eller utløpt paringskode",
        Category = "session", Retryable = false
    };

    /// <summary>
    /// Retryable because the limit frees up as other sessions end; max is only shown in the
    /// message, for example 3 gives "(3)".
    /// </summary>
    public static ArxError SessionLimitReached(int max) => new()
    {
        Code = "ARX-1004", Message = $"Maks antall samtidige sesjoner nådd ({max})",
        Category = "session", Retryable = true,
        Details = "Vent til en eksisterende sesjon avsluttes eller utløper."
    };

    // === ARX-2xxx Chunk- og overføringsfeil ===

    public static ArxError ChunkNotFound(long index) => new()
    {
        Code = "ARX-2001", Message = $"Chunk {index} ikke funnet",
        Category = "transfer", Retryable = true
    };

    /// <summary>
    /// Unlike ChunkNotFound, which is retryable, a conflict means the stored chunk at this index
    /// already has different content, so resending cannot resolve it.
    /// </summary>
    public static ArxError ChunkConflict(long index) => new()
    {
        Code = "ARX-2002", Message = $"Chunk {index} finnes allerede med annet innhold",
        Category = "transfer", Retryable = false
    };

    /// <summary>
    /// Carries no details, so the caller's log must supply which transfer or chunk failed.
    /// </summary>
    public static ArxError TransferVerificationFailed() => new()
    {
        Code = "ARX-2003", Message = "Integritetsverifisering feilet",
        Category = "transfer", Retryable = false
    };

    /// <summary>
    /// Shares the transfer category but marks a signature failure on the manifest, not on a chunk's
    /// content.
    /// </summary>
    public static ArxError ManifestSignatureInvalid() => new()
    {
        Code = "ARX-2004", Message = "Manifestsignatur ugyldig",
        Category = "transfer", Retryable = false
    };

    // === ARX-4xxx Policettgrenser og begrensninger ===

    public static ArxError TransferTooLarge(long bytes, long maxBytes) => new()
    {
        Code = "ARX-4001",
        Message = $"Overføringen er for stor: {FormatBytes(bytes)} overstiger grensen på {FormatBytes(maxBytes)}",
        Category = "policy", Retryable = false,
        Details = $"Maks tillatt: {maxBytes} bytes"
    };

    /// <summary>
    /// Mirrors TransferTooLarge: Message gives the counts and Details gives the limit, but counts
    /// are printed raw because they are not byte sizes.
    /// </summary>
    public static ArxError TooManyFiles(long count, long maxFiles) => new()
    {
        Code = "ARX-4002",
        Message = $"For mange filer: {count} overstiger grensen på {maxFiles}",
        Category = "policy", Retryable = false,
        Details = $"Maks tillatt: {maxFiles} filer"
    };

    /// <summary>
    /// Unlike TransferTooLarge, this one takes no actual size, so only the server's limit appears,
    /// once formatted in Message and once as raw bytes in Details.
    /// </summary>
    public static ArxError ServerTransferTooLarge(long maxBytes) => new()
    {
        Code = "ARX-4003",
        Message = $"Serveren tillater ikke overføringer større enn {FormatBytes(maxBytes)}",
        Category = "policy", Retryable = false,
        Details = $"Server-grense: {maxBytes} bytes"
    };

    /// <summary>
    /// Retryable because the limit clears as running uploads complete.
    /// </summary>
    public static ArxError ConcurrentUploadLimit(int max) => new()
    {
        Code = "ARX-4004", Message = $"For mange samtidige opplastinger (maks {max})",
        Category = "policy", Retryable = true,
        Details = "Vent til pågående opplastinger er ferdig."
    };

    /// <summary>
    /// Minutes are printed as given; nothing converts them to hours, so 90 reads "over 90
    /// minutter".
    /// </summary>
    public static ArxError ReceiverOfflineTooLong(int minutes) => new()
    {
        Code = "ARX-4005",
        Message = $"Mottaker har vært frakoblet i over {minutes} minutter",
        Category = "policy", Retryable = false,
        Details = "Overføringen ble stoppet fordi mottaker ikke er tilgjengelig."
    };

    /// <summary>
    /// Not retryable within the same session, since the lifetime cannot be extended by repeating
    /// the request.
    /// </summary>
    public static ArxError SessionTtlExceeded(int ttlMinutes) => new()
    {
        Code = "ARX-4006",
        Message = $"Sesjonens levetid ({ttlMinutes} minutter) er overskredet",
        Category = "policy", Retryable = false
    };

    // === ARX-5xxx Tillitfeil ===

    public static ArxError PeerBlocked(string formattedFingerprint) => new()
    {
        Code = "ARX-5001",
        Message = $"Motpartens fingeravtrykk er ikke godkjent",
        Category = "trust", Retryable = false,
        Details = $"Fingeravtrykk: {formattedFingerprint}. Modus: Kun godkjente."
    };

    /// <summary>
    /// Trust category, like PeerBlocked, but with no details because there is no usable key to
    /// show.
    /// </summary>
    public static ArxError InvalidPeerKey() => new()
    {
        Code = "ARX-5002", Message = "Ugyldig nøkkel mottatt fra motpart",
        Category = "trust", Retryable = false
    };

    // === ARX-6xxx Server og infrastruktur ===

    public static ArxError DiskLow() => new()
    {
        Code = "ARX-6001", Message = "For lite diskplass på serveren",
        Category = "server", Retryable = true,
        Details = "Prøv igjen senere eller kontakt administrator."
    };

    /// <summary>
    /// Retryable with no details, so the caller decides how long to wait.
    /// </summary>
    public static ArxError RateLimited() => new()
    {
        Code = "ARX-6002", Message = "For mange forespørsler – prøv igjen om litt",
        Category = "server", Retryable = true
    };

    /// <summary>
    /// maxBytes is an int here and widens to long for FormatBytes, so limits above about 2 GB
    /// cannot be expressed through this factory.
    /// </summary>
    public static ArxError ChunkSizeExceeded(int maxBytes) => new()
    {
        Code = "ARX-6003",
        Message = $"Chunk overstiger maks størrelse ({FormatBytes(maxBytes)})",
        Category = "server", Retryable = false
    };

    // === ARX-7xxx Sikkerhet og konfigurasjon ===

    public static ArxError ServerPinMismatch(string expected, string actual) => new()
    {
        Code = "ARX-7001",
        Message = $"Serversertifikatets SPKI-hash stemmer ikke med pinnet verdi",
        Category = "security", Retryable = false,
        Details = $"Forventet: {expected}, Faktisk: {actual}. Tilkoblingen ble blokkert for å hindre MITM."
    };

    /// <summary>
    /// Uses the security category even though the cause is timing, because network settings change
    /// what the active transfer connects to.
    /// </summary>
    public static ArxError ConfigChangeDuringTransfer() => new()
    {
        Code = "ARX-7002",
        Message = "Konfigurasjon kan ikke endres under aktiv overføring",
        Category = "security", Retryable = false,
        Details = "Fullfør eller avbryt pågående overføring før du endrer nettverksinnstillinger."
    };

    // === ARX-8xxx Pilot Mode ===

    public static ArxError PilotSettingLocked(string settingKey) => new()
    {
        Code = "ARX-8003",
        Message = "Innstillingen er låst av Pilot Mode",
        Category = "pilot", Retryable = false,
        Details = $"Innstilling '{settingKey}' kan ikke endres mens Pilot Mode er aktiv. Bruk admin-koden for midlertidig opplåsing."
    };

    // === ARX-9xxx Generelle ===

    public static ArxError InternalError(string context) => new()
    {
        Code = "ARX-9001", Message = $"Intern feil: {context}",
        Category = "internal", Retryable = false
    };

    // === Hjelp ===

    private static string FormatBytes(long bytes)
    {
        // Units are binary: 1 GB here is 1_073_741_824 bytes. For example, 1_610_612_736 bytes
        // gives 1.5 and prints "1.5 GB". The F1 format follows the current culture, so the decimal
        // separator may be a comma.
        if (bytes >= 1_073_741_824L) return $"{bytes / (double)1_073_741_824L:F1} GB";
        // Example: 5_000_000 bytes is below the GB threshold, and 5_000_000 / 1_048_576 ≈ 4.77,
        // which prints "4.8 MB".
        if (bytes >= 1_048_576L) return $"{bytes / (double)1_048_576L:F1} MB";
        // Example: 1536 bytes prints "1.5 KB", while 1023 fails this test and falls through.
        if (bytes >= 1024L) return $"{bytes / 1024.0:F1} KB";
        // Values under 1024, including zero and negatives, print as raw counts, such as "0 bytes".
        return $"{bytes} bytes";
    }
}
