using System;

namespace RalteNor.Core.Reliability;

/// <summary>
/// Circuit breaker pattern for protecting against cascading failures.
/// </summary>
public sealed class CircuitBreaker
{
    /// <summary>
    /// Closed passes requests, Open rejects them, and HalfOpen lets probes through after the
    /// cooldown.
    /// </summary>
    public enum CircuitState
    {
        /// <summary>Normal operation — requests pass through.</summary>
        Closed,
        /// <summary>Failure threshold exceeded — all requests rejected.</summary>
        Open,
        /// <summary>Cooldown elapsed — probe requests allowed.</summary>
        HalfOpen
    }

    private readonly int _tripCount;
    private readonly TimeSpan _cooldown;
    private int _consecutiveFailures;
    private DateTimeOffset _trippedAt;
    private CircuitState _state;
    private readonly object _lock = new();

    public CircuitBreaker(int tripCount, int cooldownSeconds)
    {
        _tripCount = tripCount;
        _cooldown = TimeSpan.FromSeconds(cooldownSeconds);
    }

    /// <summary>Current breaker state.</summary>
    public CircuitState State
    {
        get
        {
            lock (_lock)
            {
                // Open moves to HalfOpen lazily when the state is read, so no timer is needed;
                // reading State can change it.
                if (_state == CircuitState.Open && DateTimeOffset.UtcNow - _trippedAt >= _cooldown)
                    _state = CircuitState.HalfOpen;
                return _state;
            }
        }
    }

    /// <summary>True if a request should be allowed through.</summary>
    public bool AllowRequest => State is CircuitState.Closed or CircuitState.HalfOpen;

    /// <summary>Records a successful operation — resets failure count and closes breaker.</summary>
    public void RecordSuccess()
    {
        lock (_lock)
        {
            _consecutiveFailures = 0;
            // Any success closes the breaker from any state, including HalfOpen after a good
            // probe.
            _state = CircuitState.Closed;
        }
    }

    /// <summary>
    /// Records a failed operation.
    /// Returns true if the breaker just tripped (transitioned to Open).
    /// </summary>
    public bool RecordFailure()
    {
        lock (_lock)
        {
            _consecutiveFailures++;
            // Trips only from Closed; failures counted while Open keep increasing without
            // re-arming the cooldown.
            if (_consecutiveFailures >= _tripCount && _state == CircuitState.Closed)
            {
                _state = CircuitState.Open;
                _trippedAt = DateTimeOffset.UtcNow;
                return true;
            }
            // A single failed probe in HalfOpen reopens the breaker and restarts the cooldown,
            // whatever the failure count.
            if (_state == CircuitState.HalfOpen)
            {
                // Probe failed — back to Open
                _state = CircuitState.Open;
                _trippedAt = DateTimeOffset.UtcNow;
                return true;
            }
            return false;
        }
    }

    /// <summary>Resets the circuit breaker to initial Closed state.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _consecutiveFailures = 0;
            _state = CircuitState.Closed;
        }
    }

    /// <summary>Current consecutive failure count.</summary>
    public int ConsecutiveFailures { get { lock (_lock) return _consecutiveFailures; } }
}
