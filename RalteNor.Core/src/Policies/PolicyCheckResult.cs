/*
 * Carries the pass or fail outcome of a pre-transfer policy check together with the measured
 * totals and estimates.
 */
namespace RalteNor.Core.Policies;

/// <summary>
/// Resultat av policy-sjekk før overføring.
/// </summary>
public sealed class PolicyCheckResult
{
    public bool Passed { get; init; }
    public ArxError? Error { get; init; }
    public long TotalBytes { get; init; }
    public long TotalFiles { get; init; }
    public long EstimatedChunks { get; init; }
    public TimeSpan? EstimatedDuration { get; init; }

    /// <summary>
    /// Leaves Error null, so Passed true and a null Error go together when built through this
    /// factory.
    /// </summary>
    public static PolicyCheckResult Ok(long totalBytes, long totalFiles, long estimatedChunks, 
        TimeSpan? estimatedDuration = null) => new()
    {
        Passed = true,
        TotalBytes = totalBytes,
        TotalFiles = totalFiles,
        EstimatedChunks = estimatedChunks,
        EstimatedDuration = estimatedDuration
    };

    /// <summary>
    /// The totals default to zero for failures found before counting, and EstimatedChunks and
    /// EstimatedDuration stay 0 and null.
    /// </summary>
    public static PolicyCheckResult Fail(ArxError error, long totalBytes = 0, long totalFiles = 0) => new()
    {
        Passed = false,
        Error = error,
        TotalBytes = totalBytes,
        TotalFiles = totalFiles
    };
}
