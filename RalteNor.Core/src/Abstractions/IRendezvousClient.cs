/*
 * Describes a rendezvous service where two peers meet. One side creates a session and receives a
 * pairing code, and the other joins with that code. Each side polls the peer's presence. Both post
 * and read key-exchange data under a role string, and they exchange a manifest that is tied to a
 * transfer id.
 */
using System.Threading.Channels;

namespace RalteNor.Core.Abstractions;

public interface IRendezvousClient
{
    Task<RendezvousSession> CreateSessionAsync(CancellationToken cancellationToken = default);
    Task<RendezvousSession> JoinSessionAsync(string pairingCode, CancellationToken cancellationToken = default);
    Task<PeerPresence> CheckPresenceAsync(string sessionId, CancellationToken cancellationToken = default);
    Task PutKeyExchangeDataAsync(string sessionId, string role, string data, CancellationToken cancellationToken = default);
    Task<string?> GetKeyExchangeDataAsync(string sessionId, string role, CancellationToken cancellationToken = default);
    Task PutManifestAsync(string sessionId, ManifestExchangeInfo info, CancellationToken cancellationToken = default);
    Task<ManifestExchangeInfo?> GetManifestAsync(string sessionId, CancellationToken cancellationToken = default);
}

public sealed class RendezvousSession
{
    public required string SessionId { get; init; }
    public required string PairingCode { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Unless the initializer sets it, this takes the system clock time when the object is built.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class ManifestExchangeInfo
{
    public required string TransferId { get; init; }
    public required string ManifestJson { get; init; }
}

/// <summary>
/// Peer presence as reported by the rendezvous service. BothOnline is Online; Offline and Expired
/// end the wait for a peer, the rest keep it polling.
/// </summary>
public enum PeerPresence
{
    Unknown,
    Online,
    Offline,
    Connecting,
    PeerOffline,
    Expired,
    /// <summary>
    /// An alias with the same underlying value as Online, so code cannot tell the two apart at
    /// runtime.
    /// </summary>
    BothOnline = Online
}
