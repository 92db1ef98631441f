/*
 * Holds the audit-trail options and converts them to and from strings in a settings store under
 * the fixed Keys names: LoadFrom parses each stored value, with fallbacks that match the property
 * defaults, and SaveTo writes every property back.
 */
using System;

namespace RalteNor.Core.Audit;

public sealed class AuditTrailSettings
{
    public bool Enabled { get; set; } = true;
    public bool StoreHashPrefixesOnly { get; set; } = true;
    public int RetentionDays { get; set; } = 365;
    public string ExportFormat { get; set; } = "json";

    public static class Keys
    {
        public const string Enabled = "AuditTrail.Enabled";
        public const string StoreHashPrefixesOnly = "AuditTrail.StoreHashPrefixesOnly";
        public const string RetentionDays = "AuditTrail.RetentionDays";
        public const string ExportFormat = "AuditTrail.ExportFormat";
    }

    /// <summary>
    /// Any boolean value other than "true", in any casing, loads as false. A retention value that
    /// is not an integer, such as "abc", falls back to 365. ExportFormat is taken as stored,
    /// without checking.
    /// </summary>
    public static AuditTrailSettings LoadFrom(Settings.SettingsStore store)
    {
        return new AuditTrailSettings
        {
            Enabled = store.Get(Keys.Enabled, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            StoreHashPrefixesOnly = store.Get(Keys.StoreHashPrefixesOnly, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            RetentionDays = int.TryParse(store.Get(Keys.RetentionDays, "365"), out var rd) ? rd : 365,
            ExportFormat = store.Get(Keys.ExportFormat, "json")
        };
    }

    public void SaveTo(Settings.SettingsStore store)
    {
        // bool.ToString gives "True" or "False"; lowercasing keeps the stored form in line with
        // the "true" defaults that LoadFrom uses.
        store.Set(Keys.Enabled, Enabled.ToString().ToLowerInvariant());
        store.Set(Keys.StoreHashPrefixesOnly, StoreHashPrefixesOnly.ToString().ToLowerInvariant());
        store.Set(Keys.RetentionDays, RetentionDays.ToString());
        store.Set(Keys.ExportFormat, ExportFormat);
    }
}
