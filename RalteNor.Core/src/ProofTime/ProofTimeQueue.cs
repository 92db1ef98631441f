using System.Text.Json;
using RalteNor.Core.Logging;

namespace RalteNor.Core.ProofTime;

/// <summary>
/// Deferred anchoring queue.
/// If the proof-time provider is unreachable, the anchor request is queued locally.
/// When the provider comes back, the queue is drained.
///
/// This queue is also the retry mechanism for transient provider failures.
/// </summary>
public sealed class ProofTimeQueue
{
    private readonly object _lock = new();
    /// <summary>
    /// This field is not readonly because Load replaces the whole list, and every access goes
    /// through _lock.
    /// </summary>
    private List<DeferredAnchorItem> _items = new();
    private readonly string _queueFilePath;
    private readonly int _maxItems;
    private readonly ILogSink _log;

    public ProofTimeQueue(string baseDirectory, int maxItems, ILogSink log)
    {
        _queueFilePath = Path.Combine(baseDirectory, "proof-time-queue.json");
        _maxItems = maxItems;
        _log = log;
        // The constructor loads any persisted items, so a queue built on an existing directory
        // resumes its earlier state.
        Load();
    }

    /// <summary>Current queue depth.</summary>
    public int Count { get { lock (_lock) return _items.Count; } }

    /// <summary>Get all pending items for retry.</summary>
    public IReadOnlyList<DeferredAnchorItem> GetPendingItems()
    {
        // The result is a snapshot copy, so callers can iterate it while other threads mutate the
        // queue.
        lock (_lock)
            return _items.Where(i => i.Status == DeferredStatus.Pending).ToList().AsReadOnly();
    }

    /// <summary>
    /// Enqueue a proof for deferred anchoring.
    /// Returns false if queue is full.
    /// </summary>
    public bool Enqueue(string transferId, string anchorHash, TransferProofV1 proof)
    {
        lock (_lock)
        {
            // Completed items still count toward _maxItems, so the queue can report full until
            // PurgeCompleted runs. Failed items are never purged, so they do not count.
            if (_items.Count(i => i.Status != DeferredStatus.Failed) >= _maxItems)
            {
                _log.Write(new LogEvent
                {
                    Level = LogLevel.High, Module = "ProofTime", EventCode = "QUEUE_FULL",
                    Message = $"Deferred queue full ({_maxItems} items)"
                });
                return false;
            }

            // Enqueue does not check for an existing TransferId, so the same transfer can be
            // queued twice, and the Mark methods then update only the first match.
            _items.Add(new DeferredAnchorItem
            {
                TransferId = transferId,
                AnchorHash = anchorHash,
                ProofJson = JsonSerializer.Serialize(proof),
                QueuedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                Status = DeferredStatus.Pending
            });

            // Every mutation rewrites the whole file while the lock is held, so disk I/O happens
            // inside the lock.
            Save();
            return true;
        }
    }

    /// <summary>Mark an item as completed.</summary>
    public void MarkCompleted(string transferId, ProofTimeResponse response)
    {
        lock (_lock)
        {
            // An unknown transferId is silently ignored.
            var item = _items.FirstOrDefault(i => i.TransferId == transferId);
            if (item is not null)
            {
                item.Status = DeferredStatus.Completed;
                item.CompletedAtUtc = DateTimeOffset.UtcNow.ToString("O");
                item.ResponseJson = JsonSerializer.Serialize(response);
                Save();
            }
        }
    }

    /// <summary>Mark an item as failed.</summary>
    public void MarkFailed(string transferId, string reason)
    {
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.TransferId == transferId);
            if (item is not null)
            {
                item.Status = DeferredStatus.Failed;
                item.FailureReason = reason;
                Save();
            }
        }
    }

    /// <summary>
    /// Remove completed items older than retention period.
    /// </summary>
    public int PurgeCompleted(TimeSpan olderThan)
    {
        lock (_lock)
        {
            var cutoff = DateTimeOffset.UtcNow - olderThan;
            int before = _items.Count;
            // Completed items whose timestamp fails to parse are kept rather than removed.
            _items.RemoveAll(i =>
                i.Status == DeferredStatus.Completed &&
                DateTimeOffset.TryParse(i.CompletedAtUtc, out var completed) &&
                completed < cutoff);
            int removed = before - _items.Count;
            if (removed > 0) Save();
            return removed;
        }
    }

    /// <summary>
    /// Attempt to drain the queue by re-submitting pending items to a provider.
    /// Called when provider becomes available again.
    /// </summary>
    public async Task<int> ProcessPendingAsync(IProofTimeProvider provider, CancellationToken ct = default)
    {
        // This iterates a snapshot, so items enqueued while draining wait for the next call.
        var pending = GetPendingItems();
        int anchored = 0;

        foreach (var item in pending)
        {
            ct.ThrowIfCancellationRequested();

            var request = new ProofTimeRequest
            {
                AnchorHash = item.AnchorHash,
                ClientNonce = Guid.NewGuid().ToString("N")
            };

            // Exceptions from the provider or cancellation propagate and stop the drain; items
            // that have not yet been processed remain Pending.
            var response = await provider.AnchorAsync(request, ct);

            if (response is not null && response.Status == ProofTimeStatus.Ok)
            {
                // Verify provider signature before accepting
                if (!provider.VerifyResponse(response))
                {
                    // A signature failure is terminal, because Failed items are never offered for
                    // retry again.
                    MarkFailed(item.TransferId, "Provider signature failed local verification");

                    _log.Write(new LogEvent
                    {
                        Level = LogLevel.Light, Module = "ProofTime", EventCode = "PROVIDER_SIG_VERIFY_FAIL",
                        Message = $"Provider signature failed local verification for transfer {item.TransferId[..Math.Min(8, item.TransferId.Length)]}...",
                        ErrorCode = "PT_ERR_004"
                    });
                    continue;
                }

                MarkCompleted(item.TransferId, response);
                anchored++;

                _log.Write(new LogEvent
                {
                    Level = LogLevel.Normal, Module = "ProofTime", EventCode = "DEFERRED_ANCHORED",
                    Message = $"Deferred anchor completed for transfer {item.TransferId[..Math.Min(8, item.TransferId.Length)]}..."
                });
            }
            else
            {
                // A non-Ok response or null leaves the item Pending, so it is retried on the next
                // drain.
                _log.Write(new LogEvent
                {
                    Level = LogLevel.High, Module = "ProofTime", EventCode = "DEFERRED_RETRY_FAIL",
                    Message = $"Deferred anchor still failing for transfer {item.TransferId[..Math.Min(8, item.TransferId.Length)]}..."
                });
            }
        }

        return anchored;
    }

    // ─── Persistence ───────────────────────────────────────────────

    private void Load()
    {
        lock (_lock)
        {
            if (!File.Exists(_queueFilePath))
                return;

            try
            {
                var json = File.ReadAllText(_queueFilePath);
                // A JSON null in the file yields an empty queue instead of a null list.
                _items = JsonSerializer.Deserialize<List<DeferredAnchorItem>>(json) ?? new();
            }
            catch (Exception ex)
            {
                // An unreadable file is logged and moved aside, so the next Save does not overwrite
                // the proofs it holds. The queue starts empty.
                _log.Write(new LogEvent
                {
                    Level = LogLevel.Light, Module = "ProofTime", EventCode = "QUEUE_LOAD_FAIL",
                    Message = "Failed to load queue, kept as .corrupt: " + ex.GetType().Name
                });
                File.Move(_queueFilePath, _queueFilePath + ".corrupt", overwrite: true);
                _items = new();
            }
        }
    }

    /// <summary>
    /// The caller must hold _lock, since this serializes _items without locking.
    /// </summary>
    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_queueFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true });
            // Written to a .tmp file first and then moved over the queue file, so a crash partway
            // through leaves the previous file whole.
            File.WriteAllText(_queueFilePath + ".tmp", json);
            File.Move(_queueFilePath + ".tmp", _queueFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // A save failure is only logged; the in-memory state stays ahead of the file.
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light, Module = "ProofTime", EventCode = "QUEUE_SAVE_FAIL",
                Message = "Failed to save queue: " + ex.GetType().Name,
                ErrorCode = "PT_ERR_003"
            });
        }
    }
}
