/*
 * Keeps named connection settings in memory and saves or restores them as JSON.
 * NetworkProfileStore holds a list of NetworkProfile entries, matched by name ignoring case, plus
 * the name of the active one. ActiveProfile looks that name up on every read, so it yields null
 * when the name is empty or matches no entry. Serialize and Load pass both through the
 * NetworkProfileData wrapper using the source-generated context, and Load replaces the whole list
 * rather than merging.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Security;

/// <summary>
/// Represents a named network profile with connection and security settings.
/// </summary>
public sealed class NetworkProfile
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = string.Empty;

    [JsonPropertyName("requireTls")]
    public bool RequireTls { get; set; } = true;

    [JsonPropertyName("enablePinning")]
    public bool EnablePinning { get; set; }

    [JsonPropertyName("pinnedSpkiSha256")]
    public string PinnedSpkiSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Nothing in these classes reads or checks this value, so any string is kept as given.
    /// </summary>
    [JsonPropertyName("pinFailureMode")]
    public string PinFailureMode { get; set; } = "block";
}

/// <summary>
/// Manages named network profiles for quick switching between server configurations.
/// </summary>
public sealed class NetworkProfileStore
{
    private readonly List<NetworkProfile> _profiles = new();
    private string _activeProfileName = string.Empty;

    /// <summary>All stored profiles.</summary>
    public IReadOnlyList<NetworkProfile> Profiles => _profiles.AsReadOnly();

    /// <summary>The name of the currently active profile.</summary>
    public string ActiveProfileName => _activeProfileName;

    /// <summary>Returns the active profile, or null if none is selected.</summary>
    public NetworkProfile? ActiveProfile =>
        _profiles.FirstOrDefault(p =>
            string.Equals(p.Name, _activeProfileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds or replaces a profile by name.</summary>
    public void Upsert(NetworkProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            throw new ArgumentException("Profile name is required.", nameof(profile));
        }

        // Because names match ignoring case, upserting "Lab" replaces an existing "lab" in the
        // same slot, keeping the list order.
        var index = _profiles.FindIndex(p =>
            string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _profiles[index] = profile;
        }
        else
        {
            _profiles.Add(profile);
        }
    }

    /// <summary>Removes a profile by name.</summary>
    public bool Remove(string name)
    {
        var index = _profiles.FindIndex(p =>
            string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        _profiles.RemoveAt(index);

        // Clearing the name keeps ActiveProfileName from naming a profile that no longer exists.
        if (string.Equals(_activeProfileName, name, StringComparison.OrdinalIgnoreCase))
        {
            _activeProfileName = string.Empty;
        }

        return true;
    }

    /// <summary>Sets the active profile by name.</summary>
    public bool SetActive(string name)
    {
        if (!_profiles.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The name is stored as passed, not in the stored profile's casing: SetActive("LAB") with
        // a profile "lab" gives ActiveProfileName "LAB", and ActiveProfile still finds it.
        _activeProfileName = name;
        return true;
    }

    /// <summary>Serializes all profiles to JSON.</summary>
    public string Serialize()
    {
        var wrapper = new NetworkProfileData
        {
            Profiles = _profiles,
            ActiveName = _activeProfileName,
        };
        return JsonSerializer.Serialize(wrapper, NetworkProfileDataJsonContext.Default.NetworkProfileData);
    }

    /// <summary>Loads profiles from JSON.</summary>
    public void Load(string json)
    {
        // Blank input and a JSON null literal both leave the current profiles and active name
        // untouched; malformed JSON throws from the deserializer before anything is cleared.
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        var data = JsonSerializer.Deserialize(json, NetworkProfileDataJsonContext.Default.NetworkProfileData);
        if (data is null)
        {
            return;
        }

        _profiles.Clear();
        if (data.Profiles is not null)
        {
            _profiles.AddRange(data.Profiles);
        }

        // The loaded name is not checked against the loaded profiles, so a name with no match
        // makes ActiveProfile null.
        _activeProfileName = data.ActiveName ?? string.Empty;
    }
}

/// <summary>Internal serialization wrapper.</summary>
internal sealed class NetworkProfileData
{
    [JsonPropertyName("profiles")]
    public List<NetworkProfile> Profiles { get; set; } = null!;

    [JsonPropertyName("activeName")]
    public string ActiveName { get; set; } = null!;
}

[JsonSerializable(typeof(NetworkProfileData))]
internal partial class NetworkProfileDataJsonContext : JsonSerializerContext
{
}
