using System.Collections.Concurrent;

namespace RalteNor.Core.Settings;

/// <summary>
/// String key/value store behind every settings class's LoadFrom/SaveTo. Keys are dotted
/// "Area.Name" strings; values are stored as strings.
/// </summary>
public sealed class SettingsStore
{
    private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

    /// <summary>Returns the stored value, or the default when the key has none.</summary>
    public string Get(string key, string defaultValue)
        => _values.TryGetValue(key, out var value) ? value : defaultValue;

    /// <summary>Stores a value; null removes the key, so the next Get returns its default.</summary>
    public void Set(string key, string? value)
    {
        if (value is null)
            _values.TryRemove(key, out _);
        else
            _values[key] = value;
    }
}
