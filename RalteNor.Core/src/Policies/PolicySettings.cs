using RalteNor.Core.Settings;

namespace RalteNor.Core.Policies;

/// <summary>
/// Transfer policy limits, persisted via SettingsStore.
/// Defaults are generous but bounded to prevent abuse.
/// </summary>
public sealed class PolicySettings
{
    /// <summary>Maximum bytes per transfer client-side (default: 50 GB).</summary>
    public long ClientMaxTransferBytes { get; set; } = 50L * 1024 * 1024 * 1024;

    /// <summary>Maximum files per transfer client-side (default: 200 000).</summary>
    public long ClientMaxFiles { get; set; } = 200_000;

    /// <summary>Maximum bytes per transfer server-side (default: 50 GB).</summary>
    public long ServerMaxTransferBytes { get; set; } = 50L * 1024 * 1024 * 1024;

    /// <summary>Session TTL in minutes (default: 2 hours).</summary>
    public int SessionTtlMinutes { get; set; } = 120;

    /// <summary>Block transfers if receiver offline longer than this (minutes, default: 1440 = 24h).</summary>
    public int BlockIfReceiverOfflineTooLongMinutes { get; set; } = 1440;

    /// <summary>
    /// Each value falls back to its default when the stored text does not parse, so a corrupted
    /// entry never throws.
    /// </summary>
    public static PolicySettings LoadFrom(SettingsStore store)
    {
        // The stored fallback strings match the property defaults; 53687091200 is 50 × 1024³.
        return new PolicySettings
        {
            ClientMaxTransferBytes = long.TryParse(store.Get(Keys.ClientMaxTransferBytes, "53687091200"), out var cmtb) ? cmtb : 50L * 1024 * 1024 * 1024,
            ClientMaxFiles = long.TryParse(store.Get(Keys.ClientMaxFiles, "200000"), out var cmf) ? cmf : 200_000,
            ServerMaxTransferBytes = long.TryParse(store.Get(Keys.ServerMaxTransferBytes, "53687091200"), out var smtb) ? smtb : 50L * 1024 * 1024 * 1024,
            SessionTtlMinutes = int.TryParse(store.Get(Keys.SessionTtlMinutes, "120"), out var sttl) ? sttl : 120,
            BlockIfReceiverOfflineTooLongMinutes = int.TryParse(store.Get(Keys.BlockIfReceiverOfflineTooLongMinutes, "1440"), out var bior) ? bior : 1440,
        };
    }

    /// <summary>
    /// Values are written with the current culture's ToString and read back with TryParse in the
    /// same culture.
    /// </summary>
    public void SaveTo(SettingsStore store)
    {
        store.Set(Keys.ClientMaxTransferBytes, ClientMaxTransferBytes.ToString());
        store.Set(Keys.ClientMaxFiles, ClientMaxFiles.ToString());
        store.Set(Keys.ServerMaxTransferBytes, ServerMaxTransferBytes.ToString());
        store.Set(Keys.SessionTtlMinutes, SessionTtlMinutes.ToString());
        store.Set(Keys.BlockIfReceiverOfflineTooLongMinutes, BlockIfReceiverOfflineTooLongMinutes.ToString());
    }

    /// <summary>
    /// These key strings are the persisted names, so renaming one orphans values already saved
    /// under it.
    /// </summary>
    public static class Keys
    {
        public const string ClientMaxTransferBytes = "Policies.ClientMaxTransferBytes";
        public const string ClientMaxFiles = "Policies.ClientMaxFiles";
        public const string ServerMaxTransferBytes = "Policies.ServerMaxTransferBytes";
        public const string SessionTtlMinutes = "Policies.SessionTtlMinutes";
        public const string BlockIfReceiverOfflineTooLongMinutes = "Policies.BlockIfReceiverOfflineTooLongMinutes";
    }
}
