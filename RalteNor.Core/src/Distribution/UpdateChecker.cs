/*
 * Reads a JSON update feed, picks the version listed for one channel and compares it with the
 * running build's version. Every failure goes through Fail, which logs and returns an Error
 * result; a success is logged and returned with both versions.
 */
using System.Text.Json;
using RalteNor.Core.Logging;

namespace RalteNor.Core.Distribution;

/// <summary>
/// Reads the update feed, a JSON object naming the newest version of each channel, for example
/// {"stable": "1.2.0", "preview": "1.3.0"}, and compares it with the running build's version.
/// </summary>
public sealed class UpdateChecker
{
    private readonly ILogSink _log;
    private readonly HttpClient _http;
    private readonly BuildInfo _buildInfo;

    public UpdateChecker(ILogSink log, HttpClient http, BuildInfo buildInfo)
    {
        _log = log;
        _http = http;
        _buildInfo = buildInfo;
    }

    public async Task<UpdateCheckResult> CheckAsync(string feedUrl, bool requireTls, string channel)
    {
        var current = _buildInfo.Version;
        if (!IsAllowedUrl(feedUrl, requireTls))
            return Fail(current, "UPDATE_TLS_REQUIRED", "Feed URL must use https unless it points at this machine.");

        string? latest;
        try
        {
            // The whole feed is read as a string and parsed; network failures, timeouts and
            // malformed JSON all end in the catch below.
            using var feed = JsonDocument.Parse(await _http.GetStringAsync(feedUrl));
            // A missing channel gives null, which the version check below rejects; a channel whose
            // value is not a string makes GetString throw InvalidOperationException, caught as an
            // unreadable feed.
            latest = feed.RootElement.TryGetProperty(channel, out var v) ? v.GetString() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return Fail(current, "UPDATE_FEED_UNREADABLE", $"Update feed could not be read: {ex.GetType().Name}");
        }

        // Version.TryParse needs at least major.minor and fails on null; an unparsable current
        // version fails the same way.
        if (!Version.TryParse(latest, out var latestVersion) || !Version.TryParse(current, out var currentVersion))
            return Fail(current, "UPDATE_FEED_INVALID", $"Feed has no valid version for channel '{channel}'.");

        // Versions compare numerically per part, so 1.10.0 is newer than 1.9.0; an equal version
        // gives NoUpdate.
        var status = latestVersion > currentVersion ? UpdateStatus.UpdateAvailable : UpdateStatus.NoUpdate;
        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Updates",
            EventCode = "UPDATE_CHECKED",
            Message = $"Update check ({channel}): current {current}, latest {latest}: {status}",
        });
        return new UpdateCheckResult { Status = status, CurrentVersion = current, LatestVersion = latest };
    }

    /// <summary>
    /// An absolute http(s) URL; with TLS required, plain http only to this machine.
    /// </summary>
    internal static bool IsAllowedUrl(string url, bool requireTls)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && (!requireTls || uri.IsLoopback)));

    /// <summary>
    /// Logs the failure at Light level with its code, then returns the matching Error result.
    /// </summary>
    private UpdateCheckResult Fail(string current, string code, string message)
    {
        _log.Write(new LogEvent
        {
            Level = LogLevel.Light,
            Module = "Updates",
            EventCode = "UPDATE_CHECK_FAILED",
            Message = message,
            ErrorCode = code,
        });
        return UpdateCheckResult.Error(current, code, message);
    }
}
