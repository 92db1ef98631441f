using RalteNor.Core.Settings;

namespace RalteNor.Core.Performance;

/// <summary>
/// Performance tuning settings: in-flight parallelism, adaptive control, compression, memory budget.
/// </summary>
public sealed class PerformanceSettings
{
    /// <summary>Maximum chunks in-flight concurrently (default 4).</summary>
    public int MaxInFlightChunks { get; set; } = 4;

    /// <summary>Enable adaptive parallelism (auto-tune in-flight based on RTT/error rate).</summary>
    public bool AdaptiveParallelismEnabled { get; set; } = true;

    /// <summary>Enable automatic compression (default: false, Stored only).</summary>
    public bool CompressionEnabled { get; set; } = false;

    /// <summary>Minimum compression gain (%) to use compressed variant over stored; below this, stored is used.</summary>
    public int CompressionMinGainPercent { get; set; } = 8;

    /// <summary>Target memory budget for pending chunks in MB (soft limit).</summary>
    public int TargetMemoryMb { get; set; } = 256;

    /// <summary>
    /// Unparsable numbers fall back to their defaults; a flag is true only for the text "true", in
    /// any case.
    /// </summary>
    public static PerformanceSettings LoadFrom(SettingsStore store)
    {
        return new PerformanceSettings
        {
            MaxInFlightChunks = int.TryParse(store.Get(Keys.MaxInFlightChunks, "4"), out var m) ? m : 4,
            AdaptiveParallelismEnabled = store.Get(Keys.AdaptiveParallelismEnabled, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            CompressionEnabled = store.Get(Keys.CompressionEnabled, "false").Equals("true", StringComparison.OrdinalIgnoreCase),
            CompressionMinGainPercent = int.TryParse(store.Get(Keys.CompressionMinGainPercent, "8"), out var cmg) ? cmg : 8,
            TargetMemoryMb = int.TryParse(store.Get(Keys.TargetMemoryMb, "256"), out var tmm) ? tmm : 256,
        };
    }

    public void SaveTo(SettingsStore store)
    {
        store.Set(Keys.MaxInFlightChunks, MaxInFlightChunks.ToString());
        // Booleans are saved in lowercase so they read back as the same text LoadFrom checks for.
        store.Set(Keys.AdaptiveParallelismEnabled, AdaptiveParallelismEnabled.ToString().ToLowerInvariant());
        store.Set(Keys.CompressionEnabled, CompressionEnabled.ToString().ToLowerInvariant());
        store.Set(Keys.CompressionMinGainPercent, CompressionMinGainPercent.ToString());
        store.Set(Keys.TargetMemoryMb, TargetMemoryMb.ToString());
    }

    /// <summary>
    /// These strings are the persisted key names; changing one loses values saved under the old
    /// name.
    /// </summary>
    public static class Keys
    {
        public const string MaxInFlightChunks = "Performance.MaxInFlightChunks";
        public const string AdaptiveParallelismEnabled = "Performance.AdaptiveParallelismEnabled";
        public const string CompressionEnabled = "Performance.CompressionEnabled";
        public const string CompressionMinGainPercent = "Performance.CompressionMinGainPercent";
        public const string TargetMemoryMb = "Performance.TargetMemoryMb";
    }
}
