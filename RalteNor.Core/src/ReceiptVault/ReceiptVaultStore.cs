/*
 * Keeps transfer receipts on disk as one JSON file per transfer plus a shared index file, and
 * answers listing, lookup, export, deletion and retention. All file and index work runs under one
 * lock. Store and RunRetention change the in-memory index and then save it, while List reloads the
 * index from disk first and replaces the in-memory copy. When the vault is disabled, Store writes
 * nothing.
 */
using System.Text.Json;
using RalteNor.Core.Logging;
using RalteNor.Core.ProofTime;
using RalteNor.Core.Trust;

namespace RalteNor.Core.ReceiptVault;

/// <summary>
/// Local store of transfer receipts: one JSON file per receipt plus an index, in the same layout
/// as AuditTrailStore. Thread-safe via lock.
/// </summary>
public sealed class ReceiptVaultStore
{
    private readonly string _basePath;
    private readonly ReceiptVaultSettings _settings;
    private readonly ILogSink _log;
    /// <summary>
    /// The in-memory index; List replaces it with the copy on disk.
    /// </summary>
    private ReceiptIndex _index;
    /// <summary>
    /// Guards both the index and the receipt files.
    /// </summary>
    private readonly object _lock = new();

    public ReceiptVaultStore(string basePath, ReceiptVaultSettings settings, ILogSink log)
    {
        _basePath = basePath;
        _settings = settings;
        _log = log;
        // Creates the folder before LoadIndex, so a first run starts with an empty index.
        Directory.CreateDirectory(_basePath);
        _index = LoadIndex();
    }

    public static string GetDefaultPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalteNor.Filoverforing", "Receipts");
    }

    /// <summary>
    /// Stores a receipt, replacing an earlier one for the same transfer. A proof-time response,
    /// when given, fills the receipt's proof-time status and JSON.
    /// </summary>
    public void Store(StoredReceipt receipt, ProofTimeResponse? proofTime)
    {
        // With the vault disabled the receipt is dropped silently, with no file and no log event.
        if (!_settings.Enabled) return;
        if (proofTime is not null)
        {
            // Copies the listed receipt fields into a new receipt with ProofTimeStatus taken from
            // the response's Status and ProofTimeJson from the serialized response.
            receipt = new StoredReceipt
            {
                TransferId = receipt.TransferId, SessionId = receipt.SessionId, FullHash = receipt.FullHash,
                ManifestHash = receipt.ManifestHash, TotalChunks = receipt.TotalChunks, TotalBytes = receipt.TotalBytes,
                SenderPubKey = receipt.SenderPubKey, ReceiverPubKey = receipt.ReceiverPubKey,
                ReceiptSignature = receipt.ReceiptSignature, ReceiptVerified = receipt.ReceiptVerified,
                CompletedAtUtc = receipt.CompletedAtUtc, Role = receipt.Role,
                ProofTimeStatus = proofTime.Status.ToString(),
                ProofTimeJson = JsonSerializer.Serialize(proofTime),
            };
        }

        lock (_lock)
        {
            // The file name comes from the transfer id, so a second store for the same transfer
            // overwrites the first file.
            File.WriteAllText(GetReceiptPath(receipt.TransferId), receipt.ToJson());
            // Removing any old entry first keeps one index entry per transfer.
            _index.Entries.RemoveAll(e => e.TransferId == receipt.TransferId);
            // FullHashPrefix keeps the first 12 characters of the hash, or the whole hash when
            // shorter; CreatedAtUtc is the store time, which drives trimming.
            _index.Entries.Add(new ReceiptIndexEntry
            {
                TransferId = receipt.TransferId,
                SessionId = receipt.SessionId,
                CompletedAtUtc = receipt.CompletedAtUtc,
                TotalChunks = receipt.TotalChunks,
                TotalBytes = receipt.TotalBytes,
                FullHashPrefix = receipt.FullHash[..Math.Min(12, receipt.FullHash.Length)],
                ReceiptVerified = receipt.ReceiptVerified,
                ProofTimeStatus = receipt.ProofTimeStatus,
                CreatedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                Role = receipt.Role,
            });
            // The newest entries beyond MaxItems push out the oldest.
            var excess = _index.Entries.OrderBy(e => e.CreatedAtUtc, StringComparer.Ordinal)
                .Take(Math.Max(0, _index.Entries.Count - _settings.MaxItems)).Select(e => e.TransferId).ToList();
            // Excess is count minus MaxItems, oldest CreatedAtUtc first: with MaxItems 100 and 101
            // entries one oldest entry goes; with MaxItems zero or below every entry goes, the new
            // one included.
            foreach (var id in excess)
                RemoveReceipt(id, save: false);
            // Saved once after all removals, since RemoveReceipt was called with save false.
            SaveIndex();
            // Only the first 8 characters of the transfer id are logged.
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "ReceiptVault",
                EventCode = "RECEIPT_STORED",
                Message = $"Receipt stored for transfer {receipt.TransferId[..Math.Min(8, receipt.TransferId.Length)]}...",
            });
        }
    }

    /// <summary>
    /// Lists entries newest first, from the index as it is on disk now, so receipts stored by
    /// another instance show. Each filter left null matches everything: the text is looked for in
    /// the transfer id, session id, hash prefix and role label.
    /// </summary>
    public IReadOnlyList<ReceiptIndexEntry> List(string? filter = null, TransferRole? role = null, DateTimeOffset? since = null)
    {
        lock (_lock)
        {
            _index = LoadIndex();
            // The filter is trimmed and matched case-insensitively; with since given, entries
            // whose CompletedAtUtc does not parse are left out. Sorting compares the
            // CompletedAtUtc strings ordinally, newest first.
            return _index.Entries
                .Where(e => string.IsNullOrWhiteSpace(filter)
                    || e.TransferId.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)
                    || e.SessionId.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)
                    || e.FullHashPrefix.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)
                    || e.RoleLabel.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase))
                .Where(e => role is null || e.Role == role)
                .Where(e => since is null || (DateTimeOffset.TryParse(e.CompletedAtUtc, out var ts) && ts >= since))
                .OrderByDescending(e => e.CompletedAtUtc, StringComparer.Ordinal)
                .ToList().AsReadOnly();
        }
    }

    public StoredReceipt? GetReceipt(string transferId)
    {
        lock (_lock)
        {
            var path = GetReceiptPath(transferId);
            // Returns null when no file exists for the transfer.
            return File.Exists(path) ? StoredReceipt.FromJson(File.ReadAllText(path)) : null;
        }
    }

    /// <summary>
    /// Both exports return null when no receipt is stored for the transfer.
    /// </summary>
    public string? ExportJson(string transferId) => ToExportData(GetReceipt(transferId))?.ToJson();

    public string? ExportProofDocument(string transferId) => ToExportData(GetReceipt(transferId))?.ToProofDocument();

    public bool DeleteReceipt(string transferId)
    {
        lock (_lock)
        {
            // Goes by the receipt file: an index entry without a file is not deleted and gives
            // false.
            if (!File.Exists(GetReceiptPath(transferId))) return false;
            RemoveReceipt(transferId, save: true);
            return true;
        }
    }

    /// <summary>Removes receipts completed more than RetentionDays ago; returns how many.</summary>
    public int RunRetention()
    {
        lock (_lock)
        {
            // Works on the in-memory index; entries whose CompletedAtUtc does not parse are kept.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-_settings.RetentionDays);
            var toRemove = _index.Entries
                .Where(e => DateTimeOffset.TryParse(e.CompletedAtUtc, out var ts) && ts < cutoff)
                .Select(e => e.TransferId)
                .ToList();
            foreach (var id in toRemove)
                RemoveReceipt(id, save: false);
            // The index is saved and the run logged only when something was removed.
            if (toRemove.Count > 0)
            {
                SaveIndex();
                _log.Write(new LogEvent
                {
                    Level = LogLevel.Normal,
                    Module = "ReceiptVault",
                    EventCode = "VAULT_RETENTION_RUN",
                    Message = $"Retention removed {toRemove.Count} receipts older than {_settings.RetentionDays} days",
                });
            }
            return toRemove.Count;
        }
    }

    private static ProofExportData? ToExportData(StoredReceipt? receipt)
    {
        if (receipt is null) return null;
        // A receipt has one role, so at most one of the two signature flags can be true.
        return new ProofExportData
        {
            TransferId = receipt.TransferId,
            FullHash = receipt.FullHash,
            ManifestHash = receipt.ManifestHash,
            TotalChunks = receipt.TotalChunks,
            TotalBytes = receipt.TotalBytes,
            SenderFingerprint = Fingerprint(receipt.SenderPubKey),
            ReceiverFingerprint = Fingerprint(receipt.ReceiverPubKey),
            SenderSignatureOk = receipt.Role == TransferRole.Sender && receipt.ReceiptVerified,
            ReceiverSignatureOk = receipt.Role == TransferRole.Receiver && receipt.ReceiptVerified,
            ProofTimeStatus = receipt.ProofTimeStatus,
            CompletedAtUtc = receipt.CompletedAtUtc,
            ExportedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
        };
    }

    /// <summary>
    /// An empty key gives an empty fingerprint; a key that is not valid Base64 makes
    /// Convert.FromBase64String throw.
    /// </summary>
    private static string Fingerprint(string publicKeyBase64)
        => string.IsNullOrEmpty(publicKeyBase64)
            ? string.Empty
            : FingerprintCalculator.ComputeFormatted(Convert.FromBase64String(publicKeyBase64));

    private string GetReceiptPath(string transferId) =>
        Path.Combine(_basePath, $"{transferId}.receipt.json");

    /// <summary>
    /// A failed file delete is ignored and the index entry is removed anyway; save false lets
    /// callers remove several entries and save once.
    /// </summary>
    private void RemoveReceipt(string transferId, bool save)
    {
        try { File.Delete(GetReceiptPath(transferId)); } catch { }
        _index.Entries.RemoveAll(e => e.TransferId == transferId);
        if (save) SaveIndex();
    }

    /// <summary>
    /// A missing, unreadable or null index gives a new empty index instead of an error.
    /// </summary>
    private ReceiptIndex LoadIndex()
    {
        var path = Path.Combine(_basePath, "receipt-index.json");
        if (!File.Exists(path)) return new ReceiptIndex();
        try { return ReceiptIndex.FromJson(File.ReadAllText(path)) ?? new ReceiptIndex(); }
        catch { return new ReceiptIndex(); }
    }

    /// <summary>
    /// A failed write is logged, not thrown, so the in-memory index keeps its changes until a later
    /// save.
    /// </summary>
    private void SaveIndex()
    {
        _index.LastUpdatedUtc = DateTimeOffset.UtcNow.ToString("O");
        try
        {
            File.WriteAllText(Path.Combine(_basePath, "receipt-index.json"), _index.ToJson());
        }
        catch (Exception ex)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "ReceiptVault",
                EventCode = "VAULT_INDEX_SAVE_FAIL",
                Message = $"Failed to save receipt index: {ex.GetType().Name}",
                ErrorCode = "VAULT_ERR_001",
            });
        }
    }
}
