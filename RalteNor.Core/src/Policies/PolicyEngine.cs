using RalteNor.Core.Logging;

namespace RalteNor.Core.Policies;

/// <summary>
/// Centralized enforcement of transfer policies: size and file count limits.
/// </summary>
public sealed class PolicyEngine
{
    private readonly PolicySettings _settings;
    private readonly ILogSink _log;

    public PolicyEngine(PolicySettings settings, ILogSink log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Check whether a transfer of the given size is allowed.
    /// Returns a failed result with the error if blocked, or an ok result with estimates if allowed.
    /// </summary>
    public PolicyCheckResult CheckBeforeTransfer(long totalBytes, long totalFiles, int chunkSizeBytes)
    {
        // A zero or negative chunk size falls back to 8 MiB so the chunk count below never divides
        // by zero.
        if (chunkSizeBytes <= 0)
            chunkSizeBytes = 8 * 1024 * 1024;

        // Ceiling division: 10 MiB with 4 MiB chunks gives (10 + 4 - 1) / 4 = 3 chunks; zero bytes
        // gives zero chunks.
        long totalChunks = (totalBytes + chunkSizeBytes - 1) / chunkSizeBytes;

        // Size check
        if (totalBytes > _settings.ClientMaxTransferBytes)
        {
            // Size is checked before file count, so a transfer over both limits reports only the
            // size error.
            var error = ArxErrorCodes.TransferTooLarge(totalBytes, _settings.ClientMaxTransferBytes);
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "Policy",
                EventCode = "POLICY_SIZE_EXCEEDED",
                Message = $"Transfer size {totalBytes} exceeds limit {_settings.ClientMaxTransferBytes}",
                ErrorCode = error.Code,
            });
            // Both rejection paths return the requested totals so callers can show them alongside
            // the error.
            return PolicyCheckResult.Fail(error, totalBytes, totalFiles);
        }

        // File count check
        if (totalFiles > _settings.ClientMaxFiles)
        {
            var error = ArxErrorCodes.TooManyFiles(totalFiles, _settings.ClientMaxFiles);
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "Policy",
                EventCode = "POLICY_FILES_EXCEEDED",
                Message = $"File count {totalFiles} exceeds limit {_settings.ClientMaxFiles}",
                ErrorCode = error.Code,
            });
            return PolicyCheckResult.Fail(error, totalBytes, totalFiles);
        }

        // Estimated transfer time (based on a 40 Mbps rate)
        var estimatedTime = TimeSpan.FromSeconds(totalBytes / (40.0 * 1024 * 1024 / 8));
        // The estimate assumes 40 Mbit/s, which is 5 MiB per second here; 50 GiB takes about 10240
        // seconds, roughly 2.8 hours.
        _log.Write(new LogEvent
        {
            Level = LogLevel.High,
            Module = "Policy",
            EventCode = "POLICY_CHECK_PASSED",
            Message = $"Policy check passed: {totalFiles} files, {totalBytes} bytes, ~{totalChunks} chunks",
        });

        return PolicyCheckResult.Ok(totalBytes, totalFiles, totalChunks, estimatedTime);
    }

    /// <summary>
    /// Parse a server error response and return the corresponding ArxError if applicable.
    /// </summary>
    public static ArxError? ParseServerError(string? responseJson)
    {
        // Blank or whitespace bodies return null instead of being passed to the JSON parser.
        if (string.IsNullOrWhiteSpace(responseJson))
            return null;

        return ArxError.FromJson(responseJson);
    }
}

/// <summary>
/// Exception thrown when a policy is violated and cannot be resolved.
/// </summary>
public sealed class PolicyViolationException : Exception
{
    public ArxError ArxError { get; }

    /// <summary>
    /// The exception message is the error's message, and the full error stays available for
    /// serialization.
    /// </summary>
    public PolicyViolationException(ArxError error)
        : base(error.Message)
    {
        ArxError = error;
    }

    public string ToJson() => ArxError.ToJson();
}
