using RalteNor.Core.Settings;

namespace RalteNor.Core.Trust;

/// <summary>
/// Innstillinger for tilgangskontroll.
/// </summary>
public sealed class AuthZSettings
{
    /// <summary>
    /// Modus for tilgangskontroll. Open = alle ukjente kan sende (standard).
    /// TrustedOnly = kun godkjente peers kan sende.
    /// </summary>
    public AuthZMode Mode { get; set; } = AuthZMode.Open;

    /// <summary>
    /// Påkrever manuell bekreftelse før første overføring til en ny peer.
    /// </summary>
    public bool RequireManualConfirmFirstTime { get; set; } = true;

    /// <summary>
    /// Automatisk legg til i trust store etter suksessfull mottak med verifisert kvittering.
    /// </summary>
    public bool AutoTrustOnReceiptVerified { get; set; } = false;

    /// <summary>Last inn fra settings store.</summary>
    public static AuthZSettings LoadFrom(SettingsStore store)
    {
        // A missing key falls back to Open, which matches the property default.
        var modeStr = store.Get(Keys.Mode, AuthZMode.Open.ToString());
        // Parsing ignores case, and any unparseable value also falls back to Open rather than
        // failing the load.
        var mode = Enum.TryParse<AuthZMode>(modeStr, ignoreCase: true, out var parsed)
            ? parsed
            : AuthZMode.Open;

        return new AuthZSettings
        {
            Mode = mode,
            RequireManualConfirmFirstTime = store.Get(Keys.RequireManualConfirmFirstTime, "true")
                .Equals("true", StringComparison.OrdinalIgnoreCase),
            AutoTrustOnReceiptVerified = store.Get(Keys.AutoTrustOnReceiptVerified, "false")
                .Equals("true", StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>Lagre til settings store.</summary>
    public void SaveTo(SettingsStore store)
    {
        store.Set(Keys.Mode, Mode.ToString());
        // Booleans are stored as lowercase "true"/"false", which round-trips through the
        // case-insensitive comparison in LoadFrom.
        store.Set(Keys.RequireManualConfirmFirstTime, RequireManualConfirmFirstTime.ToString().ToLowerInvariant());
        store.Set(Keys.AutoTrustOnReceiptVerified, AutoTrustOnReceiptVerified.ToString().ToLowerInvariant());
    }

    /// <summary>Nøkler for setting storage.</summary>
    public static class Keys
    {
        /// <summary>AuthZ mode (Open eller TrustedOnly).</summary>
        public const string Mode = "AuthZ.Mode";

        /// <summary>Krev manuell bekreftelse for første gang.</summary>
        public const string RequireManualConfirmFirstTime = "AuthZ.RequireManualConfirmFirstTime";

        /// <summary>Auto-trust på verifisert kvittering.</summary>
        public const string AutoTrustOnReceiptVerified = "AuthZ.AutoTrustOnReceiptVerified";
    }
}
