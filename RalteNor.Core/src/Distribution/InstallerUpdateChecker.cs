/*
 * Checks whether the installer at a URL is newer than the installed copy by sending a HEAD request
 * and comparing its Last-Modified header with the installed date. The URL must pass the same rule
 * as the update feed. Every outcome, success or error, is logged once and returned.
 */
using RalteNor.Core.Logging;

namespace RalteNor.Core.Distribution;

/// <summary>
/// Asks the installer URL (HTTP HEAD) whether the installer is newer than the installed date,
/// going by its Last-Modified header.
/// </summary>
public sealed class InstallerUpdateChecker
{
    private readonly ILogSink _log;
    private readonly HttpClient _http;
    private readonly BuildInfo _buildInfo;

    public InstallerUpdateChecker(ILogSink log, HttpClient http, BuildInfo buildInfo)
    {
        _log = log;
        _http = http;
        _buildInfo = buildInfo;
    }

    public async Task<UpdateCheckResult> CheckAsync(string installerUrl, DateTimeOffset installedDate, bool requireTls)
    {
        var current = _buildInfo.Version;
        UpdateCheckResult result;
        // Uses UpdateChecker's URL rule: https anywhere, plain http only when TLS is not required
        // or the host is loopback.
        if (!UpdateChecker.IsAllowedUrl(installerUrl, requireTls))
        {
            result = UpdateCheckResult.Error(current, "UPDATE_TLS_REQUIRED", "Installer URL must use https unless it points at this machine.");
        }
        else
        {
            try
            {
                using var response = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Head, installerUrl));
                // A non-success status throws HttpRequestException, which the catch below turns
                // into INSTALLER_UNREACHABLE.
                response.EnsureSuccessStatusCode();
                var lastModified = response.Content.Headers.LastModified;
                // The comparison is strict: a header one second later than installedDate gives
                // UpdateAvailable, an equal or earlier one gives NoUpdate.
                result = lastModified is null
                    ? UpdateCheckResult.Error(current, "INSTALLER_NO_DATE", "Installer has no Last-Modified date.")
                    : new UpdateCheckResult
                    {
                        Status = lastModified > installedDate ? UpdateStatus.UpdateAvailable : UpdateStatus.NoUpdate,
                        CurrentVersion = current,
                        Message = $"Installer modified {lastModified:O}",
                    };
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // TaskCanceledException also covers an HttpClient timeout; only the exception type
                // name goes into the message.
                result = UpdateCheckResult.Error(current, "INSTALLER_UNREACHABLE", $"Installer could not be checked: {ex.GetType().Name}");
            }
        }

        // Error results are logged at Light level, all others at Normal, with the error code when
        // there is one.
        _log.Write(new LogEvent
        {
            Level = result.Status == UpdateStatus.Error ? LogLevel.Light : LogLevel.Normal,
            Module = "InstallerUpdates",
            EventCode = "INSTALLER_CHECKED",
            Message = $"Installer check: {result.Status}",
            ErrorCode = result.ErrorCode,
        });
        return result;
    }
}
