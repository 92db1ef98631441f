using System.Collections.Concurrent;

namespace RalteNor.Core.Performance;

/// <summary>
/// Adaptive in-flight chunk parallelism controller.
/// Monitors RTT and error rate; dynamically adjusts the number of concurrent chunk uploads
/// within configured bounds (MaxInFlightChunks from PerformanceSettings).
/// 
/// Safety: MaxInFlight limits memory pressure.
/// Never exceeds the configured maximum. Reduces parallelism on degradation.
/// </summary>
public sealed class AdaptiveParallelismController
{
    /// <summary>
    /// Every member is accessed under the lock, so callers on several upload threads may report at
    /// once.
    /// </summary>
    private readonly int _maxParallelism;
    private int _currentParallelism;
    private int _recentErrors;
    private int _recentSuccesses;
    private readonly object _lock = new();
    private readonly Queue<RttSample> _rttWindow = new();
    private const int WindowSize = 20;
    private const double ErrorThresholdDown = 0.20;
    private const double LatencyThresholdMs = 5000;
    private readonly bool _enabled;

    public AdaptiveParallelismController(int maxParallelism, bool enabled)
    {
        // The ceiling is at least 1 even if zero or a negative value is configured.
        _maxParallelism = Math.Max(1, maxParallelism);
        _enabled = enabled;
        // Adaptive mode starts at half the ceiling, for example 4 gives 2, and climbs from there;
        // otherwise it starts at the ceiling.
        _currentParallelism = enabled ? Math.Max(1, maxParallelism / 2) : _maxParallelism;
    }

    public int CurrentParallelism
    {
        get { lock (_lock) return _currentParallelism; }
    }

    /// <summary>
    /// Record a successful chunk upload with its RTT.
    /// May increase parallelism if conditions are good.
    /// </summary>
    public void RecordSuccess(TimeSpan rtt)
    {
        // When disabled, no samples are kept and the parallelism never moves.
        if (!_enabled) return;

        lock (_lock)
        {
            _recentSuccesses++;
            _rttWindow.Enqueue(new RttSample { Rtt = rtt, IsError = false });
            TrimWindow();
            Adjust();
        }
    }

    /// <summary>
    /// Record a failed chunk upload.
    /// Decreases parallelism if error rate exceeds threshold.
    /// </summary>
    public void RecordError()
    {
        if (!_enabled) return;

        lock (_lock)
        {
            _recentErrors++;
            // Errors are stored with zero RTT and excluded from the latency average, so they count
            // only toward the error rate.
            _rttWindow.Enqueue(new RttSample { Rtt = TimeSpan.Zero, IsError = true });
            TrimWindow();
            Adjust();
        }
    }

    /// <summary>
    /// Get current metrics (for logging/diagnostics).
    /// </summary>
    public (int currentParallelism, double avgRttMs, double errorRate) GetMetrics()
    {
        lock (_lock)
        {
            var total = _rttWindow.Count;
            if (total == 0) return (_currentParallelism, 0, 0);
            
            var errors = _rttWindow.Count(s => s.IsError);
            // DefaultIfEmpty keeps Average from throwing when the window holds only errors.
            var latencies = _rttWindow.Where(s => !s.IsError && s.Rtt > TimeSpan.Zero)
                                      .Select(s => s.Rtt.TotalMilliseconds).DefaultIfEmpty(0).Average();
            return (_currentParallelism, latencies, (double)errors / total);
        }
    }

    private void Adjust()
    {
        var total = _rttWindow.Count;
        // Fewer than five samples gives no adjustment, so one early failure cannot drop the
        // parallelism.
        if (total < 5) return; // Not enough data for adjustment

        var errors = _rttWindow.Count(s => s.IsError);
        var errorRate = (double)errors / total;
        var avgLatency = _rttWindow.Where(s => !s.IsError && s.Rtt > TimeSpan.Zero)
                                    .Select(s => s.Rtt.TotalMilliseconds).DefaultIfEmpty(0).Average();

        // Decrease if errors are high or latency is very high
        if (errorRate > ErrorThresholdDown || avgLatency > LatencyThresholdMs)
        {
            _currentParallelism = Math.Max(1, _currentParallelism - 1);
            return;
        }

        // Increase if everything is healthy
        if (errorRate < 0.05 && avgLatency < (LatencyThresholdMs / 2) && _recentSuccesses >= WindowSize)
        {
            _currentParallelism = Math.Min(_maxParallelism, _currentParallelism + 1);
            // The success counter resets only on an increase; errors are never reset and never
            // read for decisions.
            _recentSuccesses = 0;
        }
    }

    /// <summary>
    /// The window keeps only the newest 20 samples, and the rates are computed over that window.
    /// </summary>
    private void TrimWindow()
    {
        while (_rttWindow.Count > WindowSize)
            _rttWindow.Dequeue();
    }

    private struct RttSample
    {
        public TimeSpan Rtt;
        public bool IsError;
    }
}
