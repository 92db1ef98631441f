/*
 * Anchors a finished transfer proof with an external time provider. The proof is hashed through
 * ProofTimeAnchor and sent as a request with a fresh nonce, retried with a growing delay. The
 * provider's signature is checked on the first Ok reply. When nothing succeeds, the proof goes to
 * the shared ProofTimeQueue if deferral is allowed. ProcessDeferredQueueAsync later drains that
 * same queue through the same provider.
 */
using RalteNor.Core.Logging;

namespace RalteNor.Core.ProofTime;

/// <summary>
/// Orchestrates proof-time anchoring.
///
/// 1. Build deterministic anchor hash from TransferProofV1
/// 2. Try to anchor via provider with retry
/// 3. Verify provider response
/// 4. If all fail, queue for deferred anchoring
/// </summary>
public sealed class ProofTimeService
{
    /// <summary>
    /// A null provider means no attempt is made: anchoring goes straight to deferral, and draining
    /// returns 0.
    /// </summary>
    private readonly IProofTimeProvider? _provider;
    private readonly ProofTimeQueue _queue;
    private readonly ProofTimeSettings _settings;
    private readonly ILogSink _log;

    public ProofTimeService(
        IProofTimeProvider? provider,
        ProofTimeQueue queue,
        ProofTimeSettings settings,
        ILogSink log)
    {
        _provider = provider;
        _queue = queue;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Anchor a completed transfer proof.
    /// If provider is available → real time.
    /// If provider is unavailable → queue for later.
    /// </summary>
    public async Task<ProofTimeResponse?> AnchorProofAsync(
        TransferProofV1 proof,
        CancellationToken ct = default)
    {
        // When disabled, nothing is hashed or queued, and the returned response carries no anchor
        // hash.
        if (!_settings.Enabled)
        {
            return new ProofTimeResponse
            {
                ProviderName = "disabled",
                Status = ProofTimeStatus.Unavailable
            };
        }

        // Compute deterministic anchor hash
        var anchorHash = ProofTimeAnchor.ComputeAnchorHash(proof);

        // The request is built once, so every retry in this call resends the same nonce.
        var request = new ProofTimeRequest
        {
            AnchorHash = anchorHash,
            ClientNonce = Guid.NewGuid().ToString("N")
        };

        // Try to anchor
        if (_provider is not null)
        {
            ProofTimeResponse? response = null;
            // With the defaults (3 attempts, 1000 ms), the delays are 1000 ms after the first
            // failure, 2000 ms after the second, and none after the third, so 3000 ms in total. A
            // value of 0 or less skips the loop and goes straight to deferral.
            for (int attempt = 0; attempt < _settings.RetryMaxAttempts; attempt++)
            {
                response = await _provider.AnchorAsync(request, ct);

                // A null reply or a non-Ok status counts as a failed attempt and falls through to
                // the backoff.
                if (response is not null && response.Status == ProofTimeStatus.Ok)
                {
                    // Verify provider signature before accepting
                    if (_provider.VerifyResponse(response))
                    {
                        _log.Write(new LogEvent
                        {
                            Level = LogLevel.Normal, Module = "ProofTime", EventCode = "PROOF_ANCHORED",
                            Message = $"Proof anchored successfully via {response.ProviderName}"
                        });
                        // A verified reply is returned as the provider sent it, and nothing is
                        // queued.
                        return response;
                    }
                    else
                    {
                        _log.Write(new LogEvent
                        {
                            Level = LogLevel.Light, Module = "ProofTime", EventCode = "PROVIDER_SIG_VERIFY_FAIL",
                            Message = "Provider signature failed local verification",
                            ErrorCode = "PT_ERR_004"
                        });
                        // A failed signature check ends the call at once, with no further retries
                        // and no deferral. The signature and key-id fields are left empty in this
                        // result.
                        return new ProofTimeResponse
                        {
                            ProviderName = response.ProviderName,
                            Status = ProofTimeStatus.SignatureInvalid,
                            EchoedAnchorHash = response.EchoedAnchorHash,
                            ProviderTimeUtc = response.ProviderTimeUtc
                        };
                    }
                }

                // Backoff before retry
                if (attempt < _settings.RetryMaxAttempts - 1)
                    await Task.Delay(_settings.RetryBackoffMs * (attempt + 1), ct);
            }
        }

        // All attempts failed — defer if allowed
        return DeferIfAllowed(proof, anchorHash);
    }

    /// <summary>
    /// Drain the deferred queue by retrying pending anchors.
    /// </summary>
    public async Task<int> ProcessDeferredQueueAsync(CancellationToken ct = default)
    {
        // Without a provider there is nothing to resubmit to, so the queue is left as it is.
        if (_provider is null)
            return 0;

        return await _queue.ProcessPendingAsync(_provider, ct);
    }

    /// <summary>Number of pending items in the deferred queue.</summary>
    public int PendingCount => _queue.GetPendingItems().Count;

    // ─── Private ───────────────────────────────────────────────────

    private ProofTimeResponse DeferIfAllowed(TransferProofV1 proof, string anchorHash)
    {
        // Whichever branch runs, the computed anchor hash is echoed, so the caller keeps it even
        // without a provider time.
        if (_settings.AllowDeferredAnchoring)
        {
            // Enqueue returns false once the non-failed entries reach QueueMaxItems, and that
            // becomes QueueFull below.
            var queued = _queue.Enqueue(proof.TransferId, anchorHash, proof);

            _log.Write(new LogEvent
            {
                Level = LogLevel.High, Module = "ProofTime", EventCode = queued ? "PROOF_DEFERRED" : "PROOF_DEFER_FAILED",
                Message = queued
                    ? "Provider unavailable, proof queued for deferred anchoring"
                    : "Provider unavailable AND queue full"
            });

            // The provider name falls back to "unknown" when no provider was given.
            return new ProofTimeResponse
            {
                ProviderName = _provider?.ProviderName ?? "unknown",
                Status = queued ? ProofTimeStatus.DeferredPending : ProofTimeStatus.QueueFull,
                EchoedAnchorHash = anchorHash
            };
        }

        return new ProofTimeResponse
        {
            ProviderName = _provider?.ProviderName ?? "unknown",
            Status = ProofTimeStatus.Unavailable,
            EchoedAnchorHash = anchorHash
        };
    }
}
