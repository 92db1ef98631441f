/*
 * Holds a snapshot of settings values to be serialized to JSON; the attributes fix each key, so
 * renaming a C# property leaves the JSON output unchanged.
 */
using System.Text.Json.Serialization;

namespace RalteNor.Core.Diagnostics;

/// <summary>
/// Summary of application settings state for display in settings page.
/// </summary>
public sealed class SettingsSummaryInfo
{
    [JsonPropertyName("chunkSizeBytes")]
    public int ChunkSizeBytes { get; init; }

    [JsonPropertyName("receiptVaultEnabled")]
    public bool ReceiptVaultEnabled { get; init; }

    [JsonPropertyName("proofTimeEnabled")]
    public bool ProofTimeEnabled { get; init; }

    [JsonPropertyName("autoCheckUpdates")]
    public bool AutoCheckUpdates { get; init; }

    /// <summary>
    /// Starts as an empty string rather than null, so JSON output has "" when no value is set.
    /// </summary>
    [JsonPropertyName("logLevel")]
    public string LogLevel { get; init; } = "";

    /// <summary>
    /// Like LogLevel, an unset channel serializes as "".
    /// </summary>
    [JsonPropertyName("updateChannel")]
    public string UpdateChannel { get; init; } = "";
}
