/*
 * Maps the reliability tuning values to and from string entries in a SettingsStore, one key per
 * property. LoadFrom builds a new instance from the stored strings and falls back to built-in
 * defaults, and SaveTo writes every property back in a form LoadFrom reads again.
 */
using RalteNor.Core.Settings;

namespace RalteNor.Core.Reliability;

/// <summary>
/// Persisted settings for the reliability subsystem.
/// All properties are backed by SettingsStore using the "Reliability.*" key namespace.
/// </summary>
public sealed class ReliabilitySettings
{
    /// <summary>
    /// LoadFrom and SaveTo both use these key names, so renaming one leaves values already stored
    /// under the old name unread.
    /// </summary>
    public static class Keys
    {
        public const string StateJournalEnabled        = "Reliability.StateJournalEnabled";
        public const string StateFlushIntervalMs       = "Reliability.StateFlushIntervalMs";
        public const string MaxRetrySeconds            = "Reliability.MaxRetrySeconds";
        public const string RetryJitterEnabled         = "Reliability.RetryJitterEnabled";
        public const string CircuitBreakerTripCount    = "Reliability.CircuitBreakerTripCount";
        public const string CircuitBreakerCooldownSeconds = "Reliability.CircuitBreakerCooldownSeconds";
    }

    /// <summary>
    /// These defaults equal the fallbacks in LoadFrom, so a new instance matches one loaded from an
    /// empty store.
    /// </summary>
    public bool StateJournalEnabled { get; set; } = true;
    public int StateFlushIntervalMs { get; set; } = 250;
    public int MaxRetrySeconds { get; set; } = 300;
    public bool RetryJitterEnabled { get; set; } = true;
    public int CircuitBreakerTripCount { get; set; } = 8;
    public int CircuitBreakerCooldownSeconds { get; set; } = 30;

    /// <summary>
    /// Booleans are true only for "true" in any letter case, so a stored "yes" reads as false.
    /// Integers that fail int.TryParse fall back, e.g. "abc" for the flush interval gives 250,
    /// while any parsable value, including zero or a negative, is taken as is.
    /// </summary>
    public static ReliabilitySettings LoadFrom(SettingsStore store) => new()
    {
        StateJournalEnabled = store.Get(Keys.StateJournalEnabled, "true")
            .Equals("true", StringComparison.OrdinalIgnoreCase),
        StateFlushIntervalMs = int.TryParse(store.Get(Keys.StateFlushIntervalMs, "250"), out var f) ? f : 250,
        MaxRetrySeconds = int.TryParse(store.Get(Keys.MaxRetrySeconds, "300"), out var m) ? m : 300,
        RetryJitterEnabled = store.Get(Keys.RetryJitterEnabled, "true")
            .Equals("true", StringComparison.OrdinalIgnoreCase),
        CircuitBreakerTripCount = int.TryParse(store.Get(Keys.CircuitBreakerTripCount, "8"), out var t) ? t : 8,
        CircuitBreakerCooldownSeconds = int.TryParse(store.Get(Keys.CircuitBreakerCooldownSeconds, "30"), out var c) ? c : 30,
    };

    /// <summary>
    /// Booleans are lower-cased to "true" or "false" so they match the comparison in LoadFrom.
    /// </summary>
    public void SaveTo(SettingsStore store)
    {
        store.Set(Keys.StateJournalEnabled,       StateJournalEnabled.ToString().ToLowerInvariant());
        store.Set(Keys.StateFlushIntervalMs,      StateFlushIntervalMs.ToString());
        store.Set(Keys.MaxRetrySeconds,           MaxRetrySeconds.ToString());
        store.Set(Keys.RetryJitterEnabled,        RetryJitterEnabled.ToString().ToLowerInvariant());
        store.Set(Keys.CircuitBreakerTripCount,   CircuitBreakerTripCount.ToString());
        store.Set(Keys.CircuitBreakerCooldownSeconds, CircuitBreakerCooldownSeconds.ToString());
    }
}
