/*
 * Stands in for a rendezvous server by keeping sessions, key exchange data and manifests in
 * memory. CreateSessionAsync makes a session with a ten-minute lifetime, keyed by a six-digit
 * pairing code. JoinSessionAsync looks the session up by that code, rejects it once expired, and
 * marks the joiner online. CheckPresenceAsync then reports that state as both peers online. Key
 * exchange and manifest calls are plain puts and gets on dictionaries keyed by session id, with
 * the role added for keys, and they do not check that the session exists. Only the create, join
 * and presence calls wait the configured latency.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteNor.Core.Abstractions;

namespace RalteNor.Infrastructure.DevTransport;

/// <summary>
/// Simulated rendezvous server for development and testing.
/// Simulates pairing code flow, session lifecycle, and key exchange.
/// </summary>
public sealed class DevRendezvousClient : IRendezvousClient
{
    /// <summary>
    /// Keyed by pairing code, not by session id, so any lookup by session id has to scan the
    /// values.
    /// </summary>
    private readonly ConcurrentDictionary<string, DevSession> _sessions = new();
    /// <summary>
    /// Keys have the form sessionId:role, so each role of a session holds one value and a later put
    /// overwrites it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _keyExchangeStore = new();
    private readonly ConcurrentDictionary<string, ManifestExchangeInfo> _manifestStore = new();
    private readonly int _simulateLatencyMs;
    private readonly double _simulateDropRate;
    private readonly Random _random = new();

    public DevRendezvousClient(int simulateLatencyMs = 50, double simulateDropRate = 0.02)
    {
        _simulateLatencyMs = simulateLatencyMs;
        _simulateDropRate = simulateDropRate;
    }

    /// <summary>Simulate receiver going offline.</summary>
    public bool ReceiverOffline { get; set; }

    public async Task<RendezvousSession> CreateSessionAsync(CancellationToken cancellationToken = default)
    {
        await SimulateLatency(cancellationToken);

        // Uses the first 16 hex characters of a new GUID.
        var sessionId = Guid.NewGuid().ToString("N")[..16];
        var code = GenerateCode(6);
        var session = new DevSession
        {
            SessionId = sessionId,
            PairingCode = code,
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10),
            CreatorOnline = true,
            JoinerOnline = false,
            Joined = false
        };
        // Codes are random, so a new session that draws a code already in use replaces the older
        // session in this map.
        _sessions[code] = session;

        return new RendezvousSession
        {
            SessionId = sessionId,
            PairingCode = code,
            CreatedAt = session.CreatedAt,
            ExpiresAt = session.ExpiresAt
        };
    }

    public async Task<RendezvousSession> JoinSessionAsync(string pairingCode, CancellationToken cancellationToken = default)
    {
        await SimulateLatency(cancellationToken);

        if (!_sessions.TryGetValue(pairingCode, out var session))
            throw new InvalidOperationException("Invalid pairing code or session expired.");

        // Expiry is checked only on join. An expired session is removed from the map before the
        // error is thrown.
        if (DateTimeOffset.UtcNow >= session.ExpiresAt)
        {
            _sessions.TryRemove(pairingCode, out _);
            throw new InvalidOperationException("Pairing code has expired.");
        }

        // Joining again with the same code before expiry succeeds and sets the same flags again.
        session.JoinerOnline = true;
        session.Joined = true;

        return new RendezvousSession
        {
            SessionId = session.SessionId,
            PairingCode = pairingCode,
            CreatedAt = session.CreatedAt,
            ExpiresAt = session.ExpiresAt
        };
    }

    public async Task<PeerPresence> CheckPresenceAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        await SimulateLatency(cancellationToken);

        // An offline receiver reports Expired, not Offline, and this check wins over any session
        // state.
        if (ReceiverOffline) return PeerPresence.Expired;

        // This is a linear scan because the map is keyed by code. An unknown id gives Offline,
        // which differs from PeerOffline for a session still waiting.
        var session = _sessions.Values.FirstOrDefault(s => s.SessionId == sessionId);
        if (session == null) return PeerPresence.Offline;

        // Creator is never marked offline, so after a join this always yields BothOnline; before a
        // join the peer reads as offline, so the creator keeps waiting.
        if (session.CreatorOnline && session.JoinerOnline) return PeerPresence.BothOnline;
        return PeerPresence.PeerOffline;
    }

    public Task PutKeyExchangeDataAsync(string sessionId, string role, string data, CancellationToken cancellationToken = default)
    {
        _keyExchangeStore[$"{sessionId}:{role}"] = data;
        return Task.CompletedTask;
    }

    public Task<string?> GetKeyExchangeDataAsync(string sessionId, string role, CancellationToken cancellationToken = default)
    {
        // A missing entry leaves data null, which the caller sees as not yet posted.
        _keyExchangeStore.TryGetValue($"{sessionId}:{role}", out var data);
        return Task.FromResult(data);
    }

    public Task PutManifestAsync(string sessionId, ManifestExchangeInfo info, CancellationToken cancellationToken = default)
    {
        // Each session holds one manifest, and a second put replaces the first.
        _manifestStore[sessionId] = info;
        return Task.CompletedTask;
    }

    public Task<ManifestExchangeInfo?> GetManifestAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        _manifestStore.TryGetValue(sessionId, out var info);
        return Task.FromResult(info);
    }

    /// <summary>
    /// The lookup is by pairing code, and an unknown code returns null.
    /// </summary>
    public DevSession? GetSessionByCode(string code)
    {
        _sessions.TryGetValue(code, out var s);
        return s;
    }

    private async Task SimulateLatency(CancellationToken ct)
    {
        if (_simulateLatencyMs > 0)
            await Task.Delay(_simulateLatencyMs, ct);
    }

    private string GenerateCode(int length)
    {
        var chars = new char[length];
        for (int i = 0; i < length; i++)
            chars[i] = (char)('0' + _random.Next(0, 10));
        return new string(chars);
    }
}

/// <summary>Internal dev session state.</summary>
public sealed class DevSession
{
    public string SessionId { get; init; } = string.Empty;
    public string PairingCode { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// The client above sets this only at creation.
    /// </summary>
    public bool CreatorOnline { get; set; }
    public bool JoinerOnline { get; set; }
    public bool Joined { get; set; }
}
