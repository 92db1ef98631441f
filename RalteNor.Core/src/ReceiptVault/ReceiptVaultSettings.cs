using RalteNor.Core.Settings;

namespace RalteNor.Core.ReceiptVault;

/// <summary>
/// Settings for the receipt vault store.
/// </summary>
public sealed class ReceiptVaultSettings
{
    /// <summary>
    /// These strings are the persisted key names under the "ReceiptVault.*" namespace; changing one
    /// loses values stored under the old name.
    /// </summary>
    public static class Keys
    {
        public const string Enabled = "ReceiptVault.Enabled";
        public const string MaxItems = "ReceiptVault.MaxItems";
        public const string RetentionDays = "ReceiptVault.RetentionDays";
        public const string ExportFormat = "ReceiptVault.ExportFormat";
        public const string AutoExportOnComplete = "ReceiptVault.AutoExportOnComplete";
    }

    /// <summary>Whether the receipt vault is enabled. Default: true.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Maximum number of entries to keep in the vault. Default: 5000.</summary>
    public int MaxItems { get; set; } = 5000;

    /// <summary>Retention period in days. Default: 365.</summary>
    public int RetentionDays { get; set; } = 365;

    /// <summary>Export format. Default: "json".</summary>
    public string ExportFormat { get; set; } = "json";

    /// <summary>Whether to export automatically when a transfer completes. Default: false.</summary>
    public bool AutoExportOnComplete { get; set; } = false;

    /// <summary>
    /// Unparseable numbers fall back to the property defaults; values are not range-checked, so
    /// zero or negative MaxItems and RetentionDays are stored as given.
    /// </summary>
    public static ReceiptVaultSettings LoadFrom(SettingsStore store) => new()
    {
        Enabled = store.Get(Keys.Enabled, "true")
            .Equals("true", StringComparison.OrdinalIgnoreCase),
        MaxItems = int.TryParse(store.Get(Keys.MaxItems, "5000"), out var max) ? max : 5000,
        RetentionDays = int.TryParse(store.Get(Keys.RetentionDays, "365"), out var ret) ? ret : 365,
        ExportFormat = store.Get(Keys.ExportFormat, "json"),
        AutoExportOnComplete = store.Get(Keys.AutoExportOnComplete, "false")
            .Equals("true", StringComparison.OrdinalIgnoreCase),
    };

    public void SaveTo(SettingsStore store)
    {
        // Lower-casing keeps booleans readable by the "true" comparison in LoadFrom.
        store.Set(Keys.Enabled, Enabled.ToString().ToLowerInvariant());
        store.Set(Keys.MaxItems, MaxItems.ToString());
        store.Set(Keys.RetentionDays, RetentionDays.ToString());
        store.Set(Keys.ExportFormat, ExportFormat);
        store.Set(Keys.AutoExportOnComplete, AutoExportOnComplete.ToString().ToLowerInvariant());
    }
}
