namespace RalteNor.Core.Reliability;

/// <summary>
/// Computes retry delays using exponential backoff with optional jitter.
/// Policy: start at 500ms, double each attempt, cap at the maximum retry time.
/// </summary>
public sealed class RetryPolicy
{
    private readonly int _maxRetrySeconds;
    private readonly bool _jitterEnabled;
    /// <summary>
    /// One Random per policy instance; GetDelay is not locked, so sharing an instance across
    /// threads shares this generator.
    /// </summary>
    private readonly Random _random = new();

    public RetryPolicy(int maxRetrySeconds = 300, bool jitterEnabled = true)
    {
        _maxRetrySeconds = maxRetrySeconds;
        _jitterEnabled = jitterEnabled;
    }

    /// <summary>
    /// Returns the delay for the given attempt number (1-based).
    /// Attempt 1: ~500ms, 2: ~1s, 3: ~2s, 4: ~4s, 5: ~8s, capped at MaxRetrySeconds.
    /// </summary>
    public TimeSpan GetDelay(int attempt)
    {
        // Zero and negative attempts are treated as the first attempt rather than producing a
        // sub-500 ms or fractional exponent.
        if (attempt <= 0) attempt = 1;

        // Exponent is clamped at 12, so the uncapped base never exceeds 500 * 4096 = 2,048,000 ms;
        // e.g. attempt 4 gives 500 * 8 = 4000 ms, and with MaxRetrySeconds 300 any attempt past 10
        // is held at 300,000 ms.
        var baseMs = Math.Min(500.0 * Math.Pow(2, Math.Min(attempt - 1, 12)), _maxRetrySeconds * 1000.0);

        if (_jitterEnabled)
        {
            // ±25% jitter
            var jitter = baseMs * 0.25 * (_random.NextDouble() * 2.0 - 1.0);
            // Jitter moves the delay up to 25% either way, so 4000 ms lands in 3000..5000 ms; the
            // floor of 100 ms only bites when the cap itself is tiny or zero.
            baseMs = Math.Max(100, baseMs + jitter);
        }

        return TimeSpan.FromMilliseconds(baseMs);
    }

    /// <summary>
    /// Returns true if the remaining budget (from first attempt) has been exhausted.
    /// </summary>
    public bool IsExhausted(DateTimeOffset firstAttemptAt) =>
        (DateTimeOffset.UtcNow - firstAttemptAt).TotalSeconds >= _maxRetrySeconds;
}
