/*
 * Setting keys for turning network profiles on and storing them as JSON text.
 */
namespace RalteNor.Core.Security;

public static class NetworkProfileSettings
{
    public const string Enabled = "NetworkProfiles.Enabled";
    public const string ProfilesJson = "NetworkProfiles.ProfilesJson";
}
