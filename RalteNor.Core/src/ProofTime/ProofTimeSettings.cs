namespace RalteNor.Core.ProofTime;

/// <summary>
/// Proof-Time provider configuration.
/// </summary>
public sealed class ProofTimeSettings
{
    /// <summary>Whether proof-time anchoring is enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Base URL for the proof-time API.</summary>
    public string ProviderBaseUrl { get; set; } = "";

    /// <summary>Require TLS for provider connections. Must be true in production.</summary>
    public bool RequireTls { get; set; } = true;

    /// <summary>Pinned ARX time key ID. Format: "ed25519:BASE64" or SHA-256 fingerprint.</summary>
    public string? ProviderPublicKeyPin { get; set; }

    /// <summary>Maximum retry attempts before deferring.</summary>
    public int RetryMaxAttempts { get; set; } = 3;

    /// <summary>Backoff between retries (milliseconds).</summary>
    public int RetryBackoffMs { get; set; } = 1000;

    /// <summary>Allow deferred anchoring when provider is unreachable.</summary>
    public bool AllowDeferredAnchoring { get; set; } = true;

    /// <summary>Maximum queue depth for deferred anchors.</summary>
    public int QueueMaxItems { get; set; } = 1_000;

    public static class Keys
    {
        public const string Enabled = "ProofTime.Enabled";
        public const string ProviderBaseUrl = "ProofTime.ProviderBaseUrl";
        public const string RequireTls = "ProofTime.RequireTls";
        public const string ProviderPublicKeyPin = "ProofTime.ProviderPublicKeyPin";
        public const string RetryMaxAttempts = "ProofTime.RetryMaxAttempts";
        public const string RetryBackoffMs = "ProofTime.RetryBackoffMs";
        public const string AllowDeferredAnchoring = "ProofTime.AllowDeferredAnchoring";
        public const string QueueMaxItems = "ProofTime.QueueMaxItems";
    }

    /// <summary>Load from settings store.</summary>
    public static ProofTimeSettings LoadFrom(Settings.SettingsStore store)
    {
        var settings = new ProofTimeSettings
        {
            Enabled = store.Get(Keys.Enabled, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            ProviderBaseUrl = store.Get(Keys.ProviderBaseUrl, ""),
            RequireTls = store.Get(Keys.RequireTls, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            ProviderPublicKeyPin = store.Get(Keys.ProviderPublicKeyPin, "") is { Length: > 0 } pin ? pin : null,
            RetryMaxAttempts = int.TryParse(store.Get(Keys.RetryMaxAttempts, "3"), out var ma) ? ma : 3,
            RetryBackoffMs = int.TryParse(store.Get(Keys.RetryBackoffMs, "1000"), out var bo) ? bo : 1000,
            AllowDeferredAnchoring = store.Get(Keys.AllowDeferredAnchoring, "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            QueueMaxItems = int.TryParse(store.Get(Keys.QueueMaxItems, "1000"), out var mq) ? mq : 1000
        };
        return settings;
    }

    /// <summary>Save to settings store.</summary>
    public void SaveTo(Settings.SettingsStore store)
    {
        // Booleans are written in lowercase so they read back through the "true" comparison in
        // LoadFrom.
        store.Set(Keys.Enabled, Enabled.ToString().ToLowerInvariant());
        store.Set(Keys.ProviderBaseUrl, ProviderBaseUrl);
        store.Set(Keys.RequireTls, RequireTls.ToString().ToLowerInvariant());
        store.Set(Keys.ProviderPublicKeyPin, ProviderPublicKeyPin ?? "");
        store.Set(Keys.RetryMaxAttempts, RetryMaxAttempts.ToString());
        store.Set(Keys.RetryBackoffMs, RetryBackoffMs.ToString());
        store.Set(Keys.AllowDeferredAnchoring, AllowDeferredAnchoring.ToString().ToLowerInvariant());
        store.Set(Keys.QueueMaxItems, QueueMaxItems.ToString());
    }
}
