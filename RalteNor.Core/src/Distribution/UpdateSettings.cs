/*
 * Setting keys for update checks, covering feed location, signed-package and TLS requirements,
 * checks at start and on an hourly interval, prereleases and channel, plus the status of an update
 * check.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Distribution;

public static class UpdateSettings
{
    public const string FeedUrl = "Updates.FeedUrl";
    public const string RequireSignedPackages = "Updates.RequireSignedPackages";
    public const string AutoCheckOnStart = "Updates.AutoCheckOnStart";
    public const string CheckIntervalHours = "Updates.CheckIntervalHours";
    public const string RequireTls = "Updates.RequireTls";
    public const string AllowPrerelease = "Updates.AllowPrerelease";
    public const string Channel = "Updates.Channel";
}

/// <summary>
/// The generic string enum converter writes the member name as text, not its number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<UpdateStatus>))]
public enum UpdateStatus
{
    NoUpdate,
    UpdateAvailable,
    Error
}
