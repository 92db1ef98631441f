/*
 * Keeps one hash-chained event log per transfer as a JSON file under a base directory, plus one
 * shared index file that summarizes the chains. CreateChain or the first AppendEvent starts a
 * chain. Each appended event stores the previous event's hash and its own SHA-256, taken over that
 * hash followed by a canonical serialization of the event, so VerifyChain can recompute every link
 * and detect altered events or broken links. Every public instance member takes the same lock, so
 * chain file access and the in-memory index never interleave. The index is loaded once in the
 * constructor and rewritten after each change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalteNor.Core.Logging;
using RalteNor.Core.Serialization;

namespace RalteNor.Core.Audit;

/// <summary>
/// Sender-side verifiable event log for transfer receipts.
/// Not performance-critical – delegates all hashing to CanonicalJsonSerializer + SHA-256.
/// Thread-safe via lock.
/// Hash prefixes are truncated when StoreHashPrefixesOnly is enabled.
/// </summary>
public sealed class AuditTrailStore
{
    private readonly string _basePath;
    private readonly AuditTrailSettings _settings;
    private readonly ILogSink _log;
    /// <summary>
    /// In-memory copy of audit-index.json, read only in the constructor and changed only under
    /// _lock; later edits to the file on disk are not picked up.
    /// </summary>
    private AuditIndex _index;
    private readonly object _lock = new();

    public AuditTrailStore(string basePath, AuditTrailSettings settings, ILogSink log)
    {
        _basePath = basePath;
        _settings = settings;
        _log = log;
        // Creates any missing folders and does nothing if they exist; LoadIndex and every chain
        // write depend on the folder being present.
        Directory.CreateDirectory(_basePath);
        _index = LoadIndex();
    }

    public static string GetDefaultPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalteNor.Filoverforing", "Receipts", "Audit");
    }

    // ── Chain creation ──────────────────────────────────────────────

    public void CreateChain(string transferId)
    {
        // When disabled, no chain file or index entry is written, while Verify, the exports and
        // the index operations still run.
        if (!_settings.Enabled) return;
        lock (_lock)
        {
            var chain = new AuditChain
            {
                TransferId = transferId,
                CreatedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            };
            // Writes a chain with no events, replacing any file already stored for this transfer
            // id; its index entry gets an empty last hash.
            SaveChain(chain);
            UpdateIndex(chain, "");
            // The message holds at most the first 8 characters of the id, and the whole id when it
            // is shorter.
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "AuditTrail",
                EventCode = "AUDIT_CHAIN_CREATED",
                Message = $"Audit chain created for transfer {transferId[..Math.Min(8, transferId.Length)]}...",
            });
        }
    }

    // ── Append event ────────────────────────────────────────────────

    public void AppendEvent(
        string transferId,
        string eventType,
        string? eventCode = null,
        long? numericValue = null,
        long? numericValue2 = null,
        string? hashPrefix = null,
        string? label = null)
    {
        if (!_settings.Enabled) return;
        lock (_lock)
        {
            var chain = LoadChain(transferId);
            if (chain is null)
            {
                // A missing chain file yields a fresh chain. That event then becomes the first
                // event with an empty PrevHash. An unreadable file throws in LoadChain instead, so
                // it is never overwritten.
                chain = new AuditChain { TransferId = transferId, CreatedAtUtc = DateTimeOffset.UtcNow.ToString("O") };
            }

            // The first event gets an empty PrevHash, which VerifyChain requires at index 0.
            var prevHash = chain.Events.Count > 0
                ? chain.Events[^1].EventHash
                : "";

            // Truncate hash prefixes for privacy
            var safeHashPrefix = hashPrefix;
            // A 64-character hash is stored as its first 12 characters, while values of 12
            // characters or fewer, null or empty pass unchanged; truncation happens before
            // hashing, so the stored prefix is what the hash covers.
            if (_settings.StoreHashPrefixesOnly && !string.IsNullOrEmpty(safeHashPrefix)
                && safeHashPrefix.Length > 12)
            {
                safeHashPrefix = safeHashPrefix[..12];
            }

            var evt = new AuditEvent
            {
                Type = eventType,
                TimestampUtc = DateTimeOffset.UtcNow.ToString("O"),
                EventCode = eventCode,
                NumericValue = numericValue,
                NumericValue2 = numericValue2,
                HashPrefix = safeHashPrefix,
                Label = label,
                PrevHash = prevHash,
            };

            // Compute event hash: SHA-256(prevHash + serialized event without eventHash)
            evt.EventHash = ComputeEventHash(evt);
            // The event is added only after its hash is set, and the index then records that same
            // hash as the chain's last one.
            chain.Events.Add(evt);
            SaveChain(chain);
            UpdateIndex(chain, chain.Events[^1].EventHash);
        }
    }

    // ── Verification ────────────────────────────────────────────────

    public AuditVerificationResult Verify(string transferId)
    {
        lock (_lock)
        {
            AuditChain? chain;
            // A chain file that cannot be read or parsed fails verification; it is not missing.
            try { chain = LoadChain(transferId); }
            catch (Exception ex)
            {
                return new AuditVerificationResult { IsValid = false, TransferId = transferId, ErrorMessage = $"Audit chain unreadable: {ex.GetType().Name}" };
            }
            if (chain is null)
                return new AuditVerificationResult { IsValid = false, TransferId = transferId, ErrorMessage = "Audit chain not found" };

            return VerifyChain(chain);
        }
    }

    /// <summary>
    /// Static and lock-free because it reads only the given in-memory chain; it stops at the first
    /// failure, and an empty chain counts as valid with EventCount 0.
    /// </summary>
    public static AuditVerificationResult VerifyChain(AuditChain chain)
    {
        for (var i = 0; i < chain.Events.Count; i++)
        {
            var evt = chain.Events[i];

            // Check prevHash linkage
            if (i == 0)
            {
                // A PrevHash of null also fails here, because it is compared with the empty
                // string.
                if (evt.PrevHash != "")
                    return new AuditVerificationResult
                    {
                        IsValid = false, TransferId = chain.TransferId,
                        ErrorMessage = "First event has non-empty prevHash",
                        FailedAtEventIndex = 0,
                    };
            }
            else
            {
                // The link check runs before the hash check: if event 2's content is edited but
                // its EventHash is kept, the hash check fails at index 2; if EventHash is
                // recomputed too, event 3's link check fails instead.
                if (evt.PrevHash != chain.Events[i - 1].EventHash)
                    return new AuditVerificationResult
                    {
                        IsValid = false, TransferId = chain.TransferId,
                        ErrorMessage = $"Event {i} prevHash does not match previous event's hash",
                        FailedAtEventIndex = i,
                    };
            }

            // Verify event hash
            var computed = ComputeEventHash(evt);
            // Slicing computed to 12 characters is within range because SHA-256 hex is 64
            // characters, while the stored hash may be shorter and is clamped with Math.Min.
            if (computed != evt.EventHash)
                return new AuditVerificationResult
                {
                    IsValid = false, TransferId = chain.TransferId,
                    ErrorMessage = $"Event {i} hash mismatch: expected {computed[..12]}..., got {evt.EventHash[..Math.Min(12, evt.EventHash.Length)]}...",
                    FailedAtEventIndex = i,
                };
        }

        return new AuditVerificationResult
        {
            IsValid = true,
            TransferId = chain.TransferId,
            EventCount = chain.Events.Count,
        };
    }

    // ── Export ──────────────────────────────────────────────────────

    public string? ExportJson(string transferId)
    {
        lock (_lock)
        {
            var chain = LoadChain(transferId);
            if (chain is null) return null;
            // Uses the canonical serializer instead of the storage format; a chain file that
            // cannot be read or parsed throws from LoadChain rather than returning null.
            return CanonicalJsonSerializer.Serialize(chain);
        }
    }

    /// <summary>
    /// Builds a Norwegian plain-text report in which optional fields appear only when set and
    /// hashes are cut to 12 characters, ending with a VerifyChain result computed at export time.
    /// </summary>
    public string? ExportText(string transferId)
    {
        lock (_lock)
        {
            var chain = LoadChain(transferId);
            if (chain is null) return null;

            var lines = new List<string>();
            lines.Add("═══════════════════════════════════════════");
            lines.Add("   AREX DIGITALIS – SPORINGSLOGG");
            lines.Add("═══════════════════════════════════════════");
            lines.Add("");
            lines.Add($"Overførings-ID:  {chain.TransferId}");
            lines.Add($"Opprettet:       {chain.CreatedAtUtc}");
            lines.Add($"Hendelser:       {chain.Events.Count}");
            lines.Add("");

            for (var i = 0; i < chain.Events.Count; i++)
            {
                var evt = chain.Events[i];
                lines.Add($"── Hendelse {i + 1}: {evt.Type} ──");
                lines.Add($"  Tidspunkt:     {evt.TimestampUtc}");
                if (evt.EventCode is not null) lines.Add($"  Hendelseskode: {evt.EventCode}");
                if (evt.NumericValue.HasValue) lines.Add($"  Verdi:         {evt.NumericValue}");
                if (evt.NumericValue2.HasValue) lines.Add($"  Verdi2:        {evt.NumericValue2}");
                if (evt.HashPrefix is not null) lines.Add($"  Hash-prefix:   {evt.HashPrefix}");
                if (evt.Label is not null) lines.Add($"  Etikett:       {evt.Label}");
                // The first event, whose PrevHash is empty, shows "(start)" instead of a hash.
                lines.Add($"  Forrige hash:  {(string.IsNullOrEmpty(evt.PrevHash) ? "(start)" : evt.PrevHash[..Math.Min(12, evt.PrevHash.Length)] + "...")}");
                lines.Add($"  Hendelseshash: {evt.EventHash[..Math.Min(12, evt.EventHash.Length)]}...");
                lines.Add("");
            }

            var verification = VerifyChain(chain);
            lines.Add("── Verifisering ──");
            lines.Add($"  Status: {(verification.IsValid ? "OK – Kjeden er intakt" : "FEIL – Kjeden er manipulert")}");
            if (!verification.IsValid && verification.ErrorMessage is not null)
                lines.Add($"  Detaljer: {verification.ErrorMessage}");

            lines.Add("");
            lines.Add("═══════════════════════════════════════════");
            lines.Add("  Generert av RalteNor v1");
            // The export time is stamped into the text, so two exports of the same chain never
            // produce identical output.
            lines.Add($"  Eksportert: {DateTimeOffset.UtcNow:O}");
            lines.Add("═══════════════════════════════════════════");

            return string.Join(Environment.NewLine, lines);
        }
    }

    // ── Index operations ────────────────────────────────────────────

    public AuditChain? GetChain(string transferId)
    {
        // Returns a fresh copy read from disk; changes made to it are not saved.
        lock (_lock) { return LoadChain(transferId); }
    }

    public IReadOnlyList<AuditIndexEntry> List()
    {
        lock (_lock)
        {
            // Sorts the stored CreatedAtUtc strings, newest first, rather than parsed times;
            // ToList gives callers a snapshot that later index changes do not alter.
            return _index.Entries.OrderByDescending(e => e.CreatedAtUtc).ToList().AsReadOnly();
        }
    }

    public int RunRetention()
    {
        lock (_lock)
        {
            // With RetentionDays 30, chains created more than 30 days before now are removed;
            // entries whose time text fails to parse are kept.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-_settings.RetentionDays);
            // Materialized with ToList before the loop, because RemoveChain removes entries from
            // the list being filtered.
            var toRemove = _index.Entries
                .Where(e => DateTimeOffset.TryParse(e.CreatedAtUtc, out var ts) && ts < cutoff)
                .Select(e => e.TransferId)
                .ToList();

            // Only chains listed in the index are removed; a chain file without an index entry
            // stays on disk.
            foreach (var id in toRemove)
                RemoveChain(id);

            if (toRemove.Count > 0)
            {
                _log.Write(new LogEvent
                {
                    Level = LogLevel.Normal,
                    Module = "AuditTrail",
                    EventCode = "AUDIT_RETENTION_RUN",
                    Message = $"Retention removed {toRemove.Count} audit chains older than {_settings.RetentionDays} days",
                });
            }

            return toRemove.Count;
        }
    }

    public bool Delete(string transferId)
    {
        lock (_lock)
        {
            var chainPath = GetChainPath(transferId);
            // Checks the chain file, not the index, so an index entry whose file is gone returns
            // false and stays listed.
            if (!File.Exists(chainPath)) return false;
            RemoveChain(transferId);
            return true;
        }
    }

    /// <summary>
    /// Counts index entries, which can differ from the chain files on disk.
    /// </summary>
    public int Count { get { lock (_lock) { return _index.Entries.Count; } } }

    // ── Hash computation ────────────────────────────────────────────

    internal static string ComputeEventHash(AuditEvent evt)
    {
        // Compute hash over canonical serialization of event WITHOUT eventHash field
        var evtForHash = new AuditEvent
        {
            Type = evt.Type,
            TimestampUtc = evt.TimestampUtc,
            EventCode = evt.EventCode,
            NumericValue = evt.NumericValue,
            NumericValue2 = evt.NumericValue2,
            HashPrefix = evt.HashPrefix,
            Label = evt.Label,
            PrevHash = evt.PrevHash,
            EventHash = "", // Empty for hashing
        };
        // Serializes a copy whose EventHash is empty, so the stored hash never feeds into its own
        // computation.
        var canonical = CanonicalJsonSerializer.SerializeToBytes(evtForHash);
        // PrevHash is both inside the serialized body and prepended as UTF-8 bytes ahead of it.
        var prevBytes = Encoding.UTF8.GetBytes(evt.PrevHash);
        var combined = new byte[prevBytes.Length + canonical.Length];
        Buffer.BlockCopy(prevBytes, 0, combined, 0, prevBytes.Length);
        Buffer.BlockCopy(canonical, 0, combined, prevBytes.Length, canonical.Length);
        // Produces 64 lowercase hex characters; VerifyChain compares them case-sensitively, so an
        // uppercased stored hash fails.
        return Convert.ToHexString(SHA256.HashData(combined)).ToLowerInvariant();
    }

    // ── Storage ─────────────────────────────────────────────────────

    private string GetChainPath(string transferId) =>
        Path.Combine(_basePath, $"{transferId}.audit.json");

    private AuditChain? LoadChain(string transferId)
    {
        var path = GetChainPath(transferId);
        // A missing file means no chain, which lets AppendEvent start a new one.
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            // Only a file gone since the check above reports the chain as absent. Any other read
            // or parse failure is thrown, so AppendEvent never starts a new chain over it.
            return JsonSerializer.Deserialize(json, AuditJsonContext.Default.AuditChain);
        }
        catch (FileNotFoundException) { return null; }
    }

    private void SaveChain(AuditChain chain)
    {
        var path = GetChainPath(chain.TransferId);
        // Storage uses the source-generated JSON context, not the canonical serializer, because
        // the hash is recomputed from the fields and does not depend on how the file is formatted.
        var json = JsonSerializer.Serialize(chain, AuditJsonContext.Default.AuditChain);
        File.WriteAllText(path, json);
    }

    private void UpdateIndex(AuditChain chain, string lastEventHash)
    {
        // Removing the old entry first keeps at most one index entry per transfer id.
        _index.Entries.RemoveAll(e => e.TransferId == chain.TransferId);
        _index.Entries.Add(new AuditIndexEntry
        {
            TransferId = chain.TransferId,
            CreatedAtUtc = chain.CreatedAtUtc,
            EventCount = chain.Events.Count,
            LastEventHash = lastEventHash,
        });
        SaveIndex();
    }

    private void RemoveChain(string transferId)
    {
        var path = GetChainPath(transferId);
        if (File.Exists(path))
        {
            // A failed delete is ignored, but the index entry is still removed, so the file can
            // remain on disk while List and Count no longer include it.
            try { File.Delete(path); } catch { }
        }
        _index.Entries.RemoveAll(e => e.TransferId == transferId);
        SaveIndex();
    }

    private AuditIndex LoadIndex()
    {
        var path = Path.Combine(_basePath, "audit-index.json");
        // A missing, unreadable or null index starts empty; existing chain files then reappear in
        // the index only when they are written again.
        if (!File.Exists(path)) return new AuditIndex();
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize(json, AuditJsonContext.Default.AuditIndex) ?? new AuditIndex();
        }
        catch { return new AuditIndex(); }
    }

    private void SaveIndex()
    {
        // The timestamp is set before the write, so it changes in memory even if the write fails.
        _index.LastUpdatedUtc = DateTimeOffset.UtcNow.ToString("O");
        var path = Path.Combine(_basePath, "audit-index.json");
        // A failed write is logged and not thrown; the in-memory index keeps the change, and the
        // file catches up at the next successful save.
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(_index, AuditJsonContext.Default.AuditIndex));
        }
        catch (Exception ex)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "AuditTrail",
                EventCode = "AUDIT_INDEX_SAVE_FAIL",
                Message = $"Failed to save audit index: {ex.GetType().Name}",
                ErrorCode = "AUDIT_ERR_001",
            });
        }
    }
}

// ── Verification result ─────────────────────────────────────────────

public sealed class AuditVerificationResult
{
    public bool IsValid { get; set; }
    public string TransferId { get; set; } = "";
    /// <summary>
    /// Set only on a valid result; every failure leaves it 0.
    /// </summary>
    public int EventCount { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Zero-based index of the failing event; null on success and for chains that are missing or
    /// unreadable.
    /// </summary>
    public int? FailedAtEventIndex { get; set; }
}
