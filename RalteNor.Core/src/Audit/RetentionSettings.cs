/*
 * Holds retention periods in days and a cap on vault items, and moves them to and from a settings
 * store under fixed keys.
 */
namespace RalteNor.Core.Audit;

public sealed class RetentionSettings
{
    public int ReceiptsDays { get; set; } = 365;
    public int AuditDays { get; set; } = 365;
    public int TempBuffersDays { get; set; } = 7;
    public int MaxVaultItems { get; set; } = 5000;

    public static class Keys
    {
        public const string ReceiptsDays = "Retention.ReceiptsDays";
        public const string AuditDays = "Retention.AuditDays";
        public const string TempBuffersDays = "Retention.TempBuffersDays";
        public const string MaxVaultItems = "Retention.MaxVaultItems";
    }

    /// <summary>
    /// Each value falls back to its default both when the key is missing and when the stored text
    /// is not an integer; for example, "abc" for TempBuffersDays yields 7. No range check is
    /// applied, so zero or negative values pass through.
    /// </summary>
    public static RetentionSettings LoadFrom(Settings.SettingsStore store)
    {
        return new RetentionSettings
        {
            ReceiptsDays = int.TryParse(store.Get(Keys.ReceiptsDays, "365"), out var rd) ? rd : 365,
            AuditDays = int.TryParse(store.Get(Keys.AuditDays, "365"), out var ad) ? ad : 365,
            TempBuffersDays = int.TryParse(store.Get(Keys.TempBuffersDays, "7"), out var td) ? td : 7,
            MaxVaultItems = int.TryParse(store.Get(Keys.MaxVaultItems, "5000"), out var mv) ? mv : 5000
        };
    }

    /// <summary>
    /// All four values are written, so a later LoadFrom reads back exactly what was saved here.
    /// </summary>
    public void SaveTo(Settings.SettingsStore store)
    {
        store.Set(Keys.ReceiptsDays, ReceiptsDays.ToString());
        store.Set(Keys.AuditDays, AuditDays.ToString());
        store.Set(Keys.TempBuffersDays, TempBuffersDays.ToString());
        store.Set(Keys.MaxVaultItems, MaxVaultItems.ToString());
    }
}
