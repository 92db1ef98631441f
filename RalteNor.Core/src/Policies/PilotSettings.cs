/*
 * Holds the Pilot Mode options as a mutable object with defaults, reads them from a SettingsStore
 * with LoadFrom and writes them back with SaveTo. All entries use the key names in Keys. Booleans
 * are stored as text, and only a case-insensitive "true" reads back as true. The fallback strings
 * passed to Get match the property initializers, so a missing key and a fresh instance agree.
 */
using RalteNor.Core.Settings;

namespace RalteNor.Core.Policies;

/// <summary>
/// Pilot Mode-innstillinger. Lagres i SettingsStore med prefix "Pilot.".
/// </summary>
public sealed class PilotSettings
{
    /// <summary>
    /// LoadFrom and SaveTo both use these names, so renaming one changes which stored entry is read
    /// and written.
    /// </summary>
    public static class Keys
    {
        public const string Enabled = "Pilot.Enabled";
        public const string AdminUnlockCode = "Pilot.AdminUnlockCode";
        public const string EnforceTrustedOnly = "Pilot.EnforceTrustedOnly";
        public const string EnforceRequireTls = "Pilot.EnforceRequireTls";
        public const string EnforcePinning = "Pilot.EnforcePinning";
        public const string LockNetworkProfiles = "Pilot.LockNetworkProfiles";
        public const string MaxLogLevel = "Pilot.MaxLogLevel";
    }

    /// <summary>Hovedtoggle for Pilot Mode.</summary>
    public bool Enabled { get; set; }

    /// <summary>Admin-kode for midlertidig opplåsing.</summary>
    public string AdminUnlockCode { get; set; } = "6687";

    /// <summary>Tving "Kun godkjente" (TrustedOnly)?</summary>
    public bool EnforceTrustedOnly { get; set; } = true;

    /// <summary>Tving requireTls?</summary>
    public bool EnforceRequireTls { get; set; } = true;

    /// <summary>Tving server-pinning?</summary>
    public bool EnforcePinning { get; set; }

    /// <summary>Lås nettverksprofiler?</summary>
    public bool LockNetworkProfiles { get; set; } = true;

    /// <summary>Maks log-nivå i Pilot Mode (kan ikke overskrides av bruker).</summary>
    public string MaxLogLevel { get; set; } = "Normal";

    /// <summary>Laster PilotSettings fra SettingsStore.</summary>
    public static PilotSettings LoadFrom(SettingsStore store) => new()
    {
        Enabled = store.Get(Keys.Enabled, "false").Equals("true", StringComparison.OrdinalIgnoreCase),
        AdminUnlockCode = store.Get(Keys.AdminUnlockCode, "6687"),
        EnforceTrustedOnly = store.Get(Keys.EnforceTrustedOnly, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
        EnforceRequireTls = store.Get(Keys.EnforceRequireTls, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
        EnforcePinning = store.Get(Keys.EnforcePinning, "false").Equals("true", StringComparison.OrdinalIgnoreCase),
        LockNetworkProfiles = store.Get(Keys.LockNetworkProfiles, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
        MaxLogLevel = store.Get(Keys.MaxLogLevel, "Normal"),
    };

    /// <summary>Lagrer PilotSettings til SettingsStore.</summary>
    public void SaveTo(SettingsStore store)
    {
        // bool.ToString gives "True" or "False", and lowering it yields exactly the "true" that
        // LoadFrom compares against, so values round-trip.
        store.Set(Keys.Enabled, Enabled.ToString().ToLowerInvariant());
        // Written verbatim and compared ordinally by PilotPolicyEnforcer.TryAdminUnlock.
        store.Set(Keys.AdminUnlockCode, AdminUnlockCode);
        store.Set(Keys.EnforceTrustedOnly, EnforceTrustedOnly.ToString().ToLowerInvariant());
        store.Set(Keys.EnforceRequireTls, EnforceRequireTls.ToString().ToLowerInvariant());
        store.Set(Keys.EnforcePinning, EnforcePinning.ToString().ToLowerInvariant());
        store.Set(Keys.LockNetworkProfiles, LockNetworkProfiles.ToString().ToLowerInvariant());
        // Stored verbatim without validation; PilotPolicyEnforcer treats any unrecognised name as
        // Normal.
        store.Set(Keys.MaxLogLevel, MaxLogLevel);
    }
}
