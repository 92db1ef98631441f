/*
 * Keeps encrypted chunks in memory per session so transfer code can run without a relay server. It
 * adds a fixed delay to every call, and a random or forced failure to each chunk store and fetch.
 * StoreChunkAsync writes an entry stamped with an expiry of now plus the TTL, and PushChunkAsync
 * wraps it so that a simulated drop becomes false. FetchChunkAsync and GetStoredChunkIndicesAsync
 * read the same nested dictionary and delete expired entries as they meet them, so chunks vanish
 * lazily and not on a timer. ReceiverOffline and SimulateNextDrop let a test steer the calls that
 * follow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteNor.Core.Abstractions;

namespace RalteNor.Infrastructure.DevTransport;

/// <summary>
/// Simulates TURN relay store in memory.
/// Implements IRelayClient without a real server.
/// Supports chunk TTL and receiver-offline scenarios.
/// </summary>
public sealed class DevRelayClient : IRelayClient
{
    /// <summary>
    /// The outer key is the session id and the inner key is the chunk index. Storing the same index
    /// again replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, RelayChunkEntry>> _store = new();
    private readonly int _simulateLatencyMs;
    /// <summary>
    /// This is the probability, from 0 to 1, that ShouldDrop fires on its own. The default of 0.02
    /// means about one call in fifty.
    /// </summary>
    private readonly double _simulateDropRate;
    private readonly int _relayTtlMinutes;
    private readonly Random _random = new();
    private string? _transferId;

    /// <summary>Simulates an offline receiver: fetches return no chunk.</summary>
    public bool ReceiverOffline { get; set; }

    /// <summary>Force a drop on next write/read operation.</summary>
    public bool SimulateNextDrop { get; set; }

    public DevRelayClient(int simulateLatencyMs = 50, double simulateDropRate = 0.02, int relayTtlMinutes = 60)
    {
        _simulateLatencyMs = simulateLatencyMs;
        _simulateDropRate = simulateDropRate;
        _relayTtlMinutes = relayTtlMinutes;
    }

    public Task<string> RegisterTransferAsync(string sessionId, string filename, string mimeType,
        long sizeBytes, int totalChunks, string fileHash, CancellationToken cancellationToken = default)
    {
        // Takes the first 16 of the 32 hex characters of a new GUID.
        _transferId = Guid.NewGuid().ToString("N")[..16];
        return Task.FromResult(_transferId);
    }

    public void SetTransferId(string transferId) => _transferId = transferId;

    public async Task StoreChunkAsync(string sessionId, long chunkIndex, byte[] ciphertext,
        CancellationToken cancellationToken = default)
    {
        await SimulateLatency(cancellationToken);
        // The drop is checked after the delay and before any write, so a failed store leaves the
        // dictionary unchanged.
        if (ShouldDrop())
            throw new IOException("Simulated network drop during chunk store.");

        // GetOrAdd creates the session's inner dictionary on first use. For example, with the
        // default 60-minute TTL, a chunk stored at time T expires at T plus 60 minutes.
        _store.GetOrAdd(sessionId, _ => new ConcurrentDictionary<long, RelayChunkEntry>())
               [chunkIndex] = new RelayChunkEntry
               {
                   Ciphertext = ciphertext,
                   StoredAt = DateTimeOffset.UtcNow,
                   ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(_relayTtlMinutes)
               };
    }

    /// <summary>
    /// One store attempt. A simulated drop is a refusal the caller retries, so it returns false.
    /// Chunks are keyed by session, so the transfer id and offset are not used.
    /// </summary>
    public async Task<bool> PushChunkAsync(string sessionId, string transferId, long chunkIndex, byte[] data,
        long offset, CancellationToken cancellationToken = default)
    {
        try
        {
            await StoreChunkAsync(sessionId, chunkIndex, data, cancellationToken);
            return true;
        }
        catch (IOException)
        {
            // Only IOException is caught, so a cancellation during the simulated delay still
            // propagates as an exception.
            return false;
        }
    }

    public async Task<byte[]?> FetchChunkAsync(string sessionId, long chunkIndex,
        CancellationToken cancellationToken = default)
    {
        await SimulateLatency(cancellationToken);

        // The offline check comes before the drop check, so an offline receiver never consumes a
        // forced SimulateNextDrop.
        if (ReceiverOffline) return null; // Simulate offline receiver

        if (ShouldDrop())
            throw new IOException("Simulated network drop during chunk fetch.");

        // A missing session or index gives null, which is the same result as an offline receiver
        // or an expired chunk.
        if (!_store.TryGetValue(sessionId, out var sessionChunks)) return null;
        if (!sessionChunks.TryGetValue(chunkIndex, out var entry)) return null;

        // Check TTL
        if (DateTimeOffset.UtcNow >= entry.ExpiresAt)
        {
            // An entry counts as expired from the exact instant of ExpiresAt. It is removed here
            // so that later reads skip it.
            sessionChunks.TryRemove(chunkIndex, out _);
            return null;
        }

        return entry.Ciphertext;
    }

    public async Task<IReadOnlyList<long>> GetStoredChunkIndicesAsync(string sessionId,
        CancellationToken cancellationToken = default)
    {
        await SimulateLatency(cancellationToken);

        if (!_store.TryGetValue(sessionId, out var sessionChunks))
            return Array.Empty<long>();

        // One timestamp is used for the whole scan, so every entry is judged against the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        // Clean up expired entries
        var expired = sessionChunks
            .Where(kv => now >= kv.Value.ExpiresAt)
            .Select(kv => kv.Key)
            .ToList();
        // Expired keys are first copied into a list and only then removed.
        foreach (var k in expired)
            sessionChunks.TryRemove(k, out _);

        // Returns a sorted snapshot. For example, stored indices 5, 0 and 3 come back as 0, 3, 5.
        return sessionChunks.Keys.OrderBy(k => k).ToList();
    }

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        await SimulateLatency(cancellationToken);
        // Always reports the relay as reachable once the delay has passed.
        return true;
    }

    public void ClearSession(string sessionId) => _store.TryRemove(sessionId, out _);

    /// <summary>
    /// Counts entries across all sessions, including expired ones that no read has removed yet.
    /// </summary>
    public int TotalStoredChunks => _store.Values.Sum(s => s.Count);

    private bool ShouldDrop()
    {
        // A forced drop is consumed once and clears itself, and it is tried before the random
        // roll.
        if (SimulateNextDrop) { SimulateNextDrop = false; return true; }
        // NextDouble yields values in [0, 1), so a rate of 0 never drops and a rate of 1 always
        // drops.
        return _random.NextDouble() < _simulateDropRate;
    }

    private async Task SimulateLatency(CancellationToken ct)
    {
        // Zero or negative latency skips the delay. A cancelled token makes Task.Delay throw.
        if (_simulateLatencyMs > 0)
            await Task.Delay(_simulateLatencyMs, ct);
    }
}

/// <summary>
/// Holds one stored chunk together with its write time and expiry instant.
/// </summary>
internal sealed class RelayChunkEntry
{
    public required byte[] Ciphertext { get; init; }
    public DateTimeOffset StoredAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
}
