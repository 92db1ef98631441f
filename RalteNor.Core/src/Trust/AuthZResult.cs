namespace RalteNor.Core.Trust;

/// <summary>
/// Resultat av tilgangskontroll. Brukes av AuthZChecker for å akseptere eller avvise forbindelser.
/// </summary>
public sealed class AuthZResult
{
    /// <summary>Tillatt forbindelse (enten trusted eller åpen modus).</summary>
    public bool Allowed { get; init; }

    /// <summary>Krever manuell bekreftelse (førstegangs peer).</summary>
    public bool RequiresConfirmation { get; init; }

    /// <summary>Årsak til avslag (tom hvis allowed).</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>Fingeravtrykk for motparten.</summary>
    public string PeerFingerprint { get; init; } = string.Empty;

    /// <summary>Formatert fingeravtrykk for UI.</summary>
    public string FormattedFingerprint { get; init; } = string.Empty;

    /// <summary>Alias hvis motparten er kjent.</summary>
    public string? PeerAlias { get; init; }

    /// <summary>True hvis motparten er i trust store.</summary>
    public bool IsTrusted { get; init; }

    /// <summary>Opprett blokkert resultat.</summary>
    public static AuthZResult Blocked(string fingerprint, string formattedFingerprint, string reason)
    {
        // Blocked is the only factory that sets Allowed to false. An empty fingerprint here means
        // the key was missing.
        return new AuthZResult
        {
            Allowed = false,
            RequiresConfirmation = false,
            Reason = reason,
            PeerFingerprint = fingerprint,
            FormattedFingerprint = formattedFingerprint,
            IsTrusted = false
        };
    }

    /// <summary>Opprett resultat som krever bekreftelse.</summary>
    public static AuthZResult NeedsConfirmation(string fingerprint, string formattedFingerprint, string? alias = null)
    {
        // Allowed is true here, so a caller that checks only Allowed would skip the confirmation
        // step.
        return new AuthZResult
        {
            Allowed = true,
            RequiresConfirmation = true,
            Reason = "Bekreft motpart før sending",
            PeerFingerprint = fingerprint,
            FormattedFingerprint = formattedFingerprint,
            PeerAlias = alias,
            IsTrusted = false
        };
    }

    /// <summary>Opprett trusted resultat.</summary>
    public static AuthZResult Trusted(string fingerprint, string formattedFingerprint, string? alias = null)
    {
        // Reason is always "Kjent motpart", also for unknown peers let through in open mode.
        // IsTrusted is set true in both of those cases.
        return new AuthZResult
        {
            Allowed = true,
            RequiresConfirmation = false,
            Reason = "Kjent motpart",
            PeerFingerprint = fingerprint,
            FormattedFingerprint = formattedFingerprint,
            PeerAlias = alias,
            IsTrusted = true
        };
    }
}
