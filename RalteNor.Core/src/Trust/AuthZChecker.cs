/*
 * Decides whether a peer may connect by hashing its public key into a fingerprint and looking that
 * up in the trusted-peer store. A stored peer is refreshed and trusted with its stored alias. An
 * unknown peer is blocked in TrustedOnly mode; otherwise it is held for manual confirmation when
 * first-time confirmation is on, and otherwise allowed. Each decision is logged under module
 * "AuthZ" with only a short fingerprint prefix.
 */
using RalteNor.Core.Logging;

namespace RalteNor.Core.Trust;

/// <summary>
/// Sjekker om en motpart er godkjent for forbindelse.
/// </summary>
public sealed class AuthZChecker
{
    private readonly TrustedPeersStore _trustStore;
    private readonly AuthZSettings _settings;
    private readonly ILogSink _log;

    public AuthZChecker(TrustedPeersStore trustStore, AuthZSettings settings, ILogSink log)
    {
        _trustStore = trustStore;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Sjekk en motpart basert på deres fingeravtrykk (avledet fra public key).
    /// </summary>
    /// <param name="peerPublicKey">Motpartens offentlige ECDSA-nøkkel.</param>
    /// <returns>AuthZResult med beslutning.</returns>
    public AuthZResult Check(byte[] peerPublicKey)
    {
        // A null or empty key is refused before hashing, because Compute throws on empty input;
        // the blocked result then carries empty fingerprint strings.
        if (peerPublicKey == null || peerPublicKey.Length == 0)
        {
            return AuthZResult.Blocked("", "", "Ugyldig nøkkel mottatt fra motpart");
        }

        var fingerprint = FingerprintCalculator.Compute(peerPublicKey);
        var formatted = FingerprintCalculator.Format(fingerprint);

        // The lookup uses the raw Base32 fingerprint, not the dashed display form.
        var trusted = _trustStore.Find(fingerprint);

        if (trusted is not null)
        {
            // The stored entry is rewritten with the key just presented, keeping its existing
            // alias.
            _trustStore.AddOrUpdate(fingerprint, peerPublicKey, trusted.Alias);
            // Only the first ten fingerprint characters are logged; Math.Min keeps the slice in
            // range if the string is shorter.
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "AuthZ",
                EventCode = "PEER_RECOGNIZED",
                Message = $"Known peer: {fingerprint[..Math.Min(10, fingerprint.Length)]}..."
            });
            return AuthZResult.Trusted(fingerprint, formatted, trusted.Alias);
        }

        // The store is checked before the mode, so TrustedOnly still admits peers already in the
        // store.
        if (_settings.Mode == AuthZMode.TrustedOnly)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "AuthZ",
                EventCode = "PEER_BLOCKED",
                Message = $"Unknown peer blocked (TrustedOnly): {fingerprint[..Math.Min(10, fingerprint.Length)]}..."
            });
            return AuthZResult.Blocked(fingerprint, formatted,
                "Motpartens fingeravtrykk finnes ikke i tillitslisten. Modus er satt til 'Kun godkjente'. " +
                "Legg til motparten i tillitslisten via Innstillinger for å tillate tilkobling.");
        }

        // Reached for an unknown peer whenever Mode is anything but TrustedOnly; the result is
        // Allowed with RequiresConfirmation set and IsTrusted false.
        if (_settings.RequireManualConfirmFirstTime)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "AuthZ",
                EventCode = "PEER_CONFIRM_REQUIRED",
                Message = $"First-time confirmation required: {fingerprint[..Math.Min(10, fingerprint.Length)]}..."
            });
            return AuthZResult.NeedsConfirmation(fingerprint, formatted);
        }

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "AuthZ",
            EventCode = "PEER_ALLOWED_OPEN",
            Message = $"Peer allowed (Open mode): {fingerprint[..Math.Min(10, fingerprint.Length)]}..."
        });
        // No alias is passed, so PeerAlias stays null, while Trusted() still sets IsTrusted to
        // true.
        return AuthZResult.Trusted(fingerprint, formatted);
    }
}
