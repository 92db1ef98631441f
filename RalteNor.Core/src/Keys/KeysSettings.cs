/*
 * Reads and writes the key settings through a SettingsStore, holding each value as a string under
 * the SettingKeys names: LoadFrom parses the stored strings and falls back to the property
 * defaults when a key is missing, and SaveTo writes the values back in a form LoadFrom accepts.
 */
using RalteNor.Core.Settings;

namespace RalteNor.Core.Keys;

public sealed class KeysSettings
{
    public bool DeviceKeypairEnabled { get; set; } = true;
    public int RotationDays { get; set; } = 365;
    public bool ExportAllowed { get; set; }

    /// <summary>
    /// Only "true", in any case, gives true for the flags; an unparsable RotationDays such as "abc"
    /// falls back to 365.
    /// </summary>
    public static KeysSettings LoadFrom(SettingsStore store) => new()
    {
        DeviceKeypairEnabled = store.Get(SettingKeys.DeviceKeypairEnabled, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
        RotationDays = int.TryParse(store.Get(SettingKeys.RotationDays, "365"), out var days) ? days : 365,
        ExportAllowed = store.Get(SettingKeys.ExportAllowed, "false").Equals("true", StringComparison.OrdinalIgnoreCase)
    };

    public void SaveTo(SettingsStore store)
    {
        // Writes "true"/"false" in lower case so LoadFrom reads them back the same way.
        store.Set(SettingKeys.DeviceKeypairEnabled, DeviceKeypairEnabled.ToString().ToLowerInvariant());
        store.Set(SettingKeys.RotationDays, RotationDays.ToString());
        store.Set(SettingKeys.ExportAllowed, ExportAllowed.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Both LoadFrom and SaveTo use these names, so a rename here applies to both.
    /// </summary>
    public static class SettingKeys
    {
        public const string DeviceKeypairEnabled = "Keys.DeviceKeypairEnabled";
        public const string RotationDays = "Keys.RotationDays";
        public const string ExportAllowed = "Keys.ExportAllowed";
    }
}
