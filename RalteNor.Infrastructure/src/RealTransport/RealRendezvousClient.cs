/*
 * Implements the rendezvous contract over an HTTP relay API, turning its response envelopes into
 * session objects, presence states and key exchange strings. Each call forwards to
 * ArxRelayApiClient. Failed creates, joins and puts throw ArxRelayException carrying the server's
 * error code or a fallback. Failed reads of presence, key exchange and manifest return Offline or
 * null instead, and so does an HTTP request exception. The URL constructor builds its own API
 * client with a device fingerprint identity. CurrentSessionId holds the last session created or
 * joined.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RalteNor.Core.Abstractions;
using RalteNor.Core.Protocol;
using RalteNor.Core.Security;

namespace RalteNor.Infrastructure.RealTransport;

/// <summary>
/// Real rendezvous client using ArxRelayApiClient with the device fingerprint.
/// </summary>
public sealed class RealRendezvousClient : IRendezvousClient, IDisposable
{
    private readonly ArxRelayApiClient _api;
    /// <summary>
    /// True only when the URL constructor created _api. A client passed in is left for its owner to
    /// dispose.
    /// </summary>
    private readonly bool _ownsApi;

    public string? CurrentSessionId { get; private set; }

    public RealRendezvousClient(ArxRelayApiClient apiClient)
    {
        _api = apiClient;
        _ownsApi = false;
    }

    public RealRendezvousClient(string serverBaseUrl, int httpTimeoutSeconds = 120, bool requireTls = true)
    {
        // Plain http passes only when TLS is not required or the URL contains localhost or
        // 127.0.0.1. The host test is a substring match.
        if (requireTls &&
            !serverBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !serverBaseUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) &&
            !serverBaseUrl.Contains("127.0.0.1"))
        {
            throw new InvalidOperationException(
                "TLS is required for non-localhost connections. Set Network.RequireTls=false for dev only.");
        }

        // For example, a base of X/ becomes X/api/v1, while a base already ending in /api/v1 is
        // kept as it is.
        var apiBase = serverBaseUrl.TrimEnd('/');
        if (!apiBase.EndsWith("/api/v1"))
            apiBase += "/api/v1";

        // Create device identity for fingerprint-based auth
        var identity = FingerprintService.GetOrCreateFingerprint();
        _api = new ArxRelayApiClient(apiBase, identity, httpTimeoutSeconds);
        _ownsApi = true;
    }

    public async Task<RendezvousSession> CreateSessionAsync(CancellationToken cancellationToken = default)
    {
        var resp = await _api.CreateSessionAsync(cancellationToken);

        // A response counts as success only when Ok is set and Data is present. Missing error
        // fields fall back to ARX-5001 and not retryable.
        if (!resp.Ok || resp.Data == null)
            throw new ArxRelayException(resp.Error?.Code ?? "ARX-5001",
                resp.Error?.Message ?? "Unknown error creating session", resp.Error?.Retryable ?? false);

        CurrentSessionId = resp.Data.SessionId;
        // An expiry that the server omits, or that fails to parse, is replaced with now plus 15
        // minutes.
        var expiresAt = DateTimeOffset.TryParse(resp.Data.ExpiresAt, out var exp) ? exp : DateTimeOffset.UtcNow.AddMinutes(15);

        return new RendezvousSession
        {
            SessionId = resp.Data.SessionId,
            PairingCode = resp.Data.Code,
            ExpiresAt = expiresAt
        };
    }

    public async Task<RendezvousSession> JoinSessionAsync(string pairingCode, CancellationToken cancellationToken = default)
    {
        var resp = await _api.JoinSessionAsync(pairingCode, cancellationToken);

        if (!resp.Ok || resp.Data == null)
            throw new ArxRelayException(resp.Error?.Code ?? "ARX-5001",
                resp.Error?.Message ?? "Join failed", resp.Error?.Retryable ?? false);

        CurrentSessionId = resp.Data.SessionId;

        // Only the session id and the code are filled in, so CreatedAt and ExpiresAt keep their
        // default values.
        return new RendezvousSession
        {
            SessionId = resp.Data.SessionId,
            PairingCode = pairingCode
        };
    }

    public async Task<PeerPresence> CheckPresenceAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            var resp = await _api.GetSessionStatusAsync(sessionId, cancellationToken);
            if (!resp.Ok || resp.Data == null)
                return PeerPresence.Offline;

            // Paired, transferring and completed all map to both peers online. Waiting means the
            // peer has not joined, and any unknown status maps to Offline.
            return resp.Data.Status switch
            {
                "paired" => PeerPresence.BothOnline,
                "transferring" => PeerPresence.BothOnline,
                "completed" => PeerPresence.BothOnline,
                "waiting" => PeerPresence.PeerOffline,
                "expired" => PeerPresence.Expired,
                _ => PeerPresence.Offline
            };
        }
        catch (HttpRequestException)
        {
            // A failed HTTP request reads as Offline instead of throwing.
            return PeerPresence.Offline;
        }
    }

    public async Task PutKeyExchangeDataAsync(string sessionId, string role, string data, CancellationToken cancellationToken = default)
    {
        // The data must hold exactly one pipe, with the ECDH key before it and the ECDSA key after
        // it. For example, A|B sends A and B as separate fields, while A or A|B|C is rejected
        // before any request is made.
        var parts = data.Split('|');
        if (parts.Length != 2)
            throw new ArgumentException("Key exchange data must be 'ecdhPub|ecdsaPub' in Base64.");

        var resp = await _api.PutKeyExchangeAsync(sessionId, role, parts[0], parts[1], cancellationToken);
        if (!resp.Ok)
            throw new ArxRelayException(resp.Error?.Code ?? "ARX-5001",
                resp.Error?.Message ?? "Key exchange PUT failed", resp.Error?.Retryable ?? false);
    }

    public async Task<string?> GetKeyExchangeDataAsync(string sessionId, string role, CancellationToken cancellationToken = default)
    {
        try
        {
            var resp = await _api.GetKeyExchangeAsync(sessionId, role, cancellationToken);
            if (!resp.Ok || resp.Data == null) return null;

            // Both halves must be present; otherwise the peer's keys are treated as not yet
            // posted.
            if (string.IsNullOrEmpty(resp.Data.EcdhPublic) || string.IsNullOrEmpty(resp.Data.EcdsaPublic))
                return null;

            // Joins the two keys back into the same ecdhPub|ecdsaPub form that
            // PutKeyExchangeDataAsync splits.
            return resp.Data.EcdhPublic + "|" + resp.Data.EcdsaPublic;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    public async Task PutManifestAsync(string sessionId, ManifestExchangeInfo info, CancellationToken cancellationToken = default)
    {
        // Only the manifest JSON and the transfer id are sent.
        var resp = await _api.PutManifestAsync(sessionId, info.ManifestJson, info.TransferId, cancellationToken);
        if (!resp.Ok)
            throw new ArxRelayException(resp.Error?.Code ?? "ARX-5001",
                resp.Error?.Message ?? "Manifest PUT failed", resp.Error?.Retryable ?? false);
    }

    public async Task<ManifestExchangeInfo?> GetManifestAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            var resp = await _api.GetManifestAsync(sessionId, cancellationToken);
            if (!resp.Ok || resp.Data == null) return null;

            // A manifest that lacks either field is reported as absent.
            if (string.IsNullOrEmpty(resp.Data.ManifestJson) || string.IsNullOrEmpty(resp.Data.TransferId))
                return null;

            return new ManifestExchangeInfo
            {
                TransferId = resp.Data.TransferId,
                ManifestJson = resp.Data.ManifestJson
            };
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_ownsApi)
            _api.Dispose();
    }
}
