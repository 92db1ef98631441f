/*
 * Records the progress of one transfer on disk so it can be rebuilt after a crash. Open starts an
 * appending writer, Append adds each event as one numbered JSON line, SaveSnapshot replaces the
 * state file, and TruncateJournal drops lines a snapshot already covers. Rehydrate reads the
 * snapshot, replays newer journal lines on top of it and resets the next sequence number, so
 * calling it before any Append keeps new numbers past those already on disk. Dispose closes the
 * writer and Cleanup deletes the transfer's directory.
 */
using System.Text;
using System.Text.Json;
using RalteNor.Core.Logging;

namespace RalteNor.Core.Reliability;

/// <summary>
/// Append-only NDJSON journal + snapshot for mid-transfer crash recovery.
///
/// Directory layout: {baseDir}/{transferId}/journal.ndjson   — append-only event log
///                   {baseDir}/{transferId}/state.json        — snapshot
///                   {baseDir}/{transferId}/state.json.tmp    — transient write target
///
/// Single-writer discipline: the transfer pipeline is the sole writer.
/// Append, SaveSnapshot, TruncateJournal and Dispose are serialized via _lock.
/// </summary>
public sealed class TransferStateJournal : IDisposable
{
    private readonly string _baseDir;
    private readonly string _transferId;
    private readonly ILogSink _log;
    /// <summary>
    /// Next number handed out by Append. It starts at 0 and Rehydrate resets it to one past the
    /// highest number found.
    /// </summary>
    private long _sequenceNumber;
    /// <summary>
    /// Null until Open and again after Dispose. Append writes nothing while it is null.
    /// </summary>
    private StreamWriter? _writer;
    private bool _disposed;

    private string JournalPath => Path.Combine(_baseDir, _transferId, "journal.ndjson");
    private string SnapshotPath => Path.Combine(_baseDir, _transferId, "state.json");
    private string SnapshotTmpPath => Path.Combine(_baseDir, _transferId, "state.json.tmp");
    private string TransferDir => Path.Combine(_baseDir, _transferId);
    private readonly object _lock = new();

    public TransferStateJournal(string baseDir, string transferId, ILogSink log)
    {
        _baseDir = baseDir;
        _transferId = transferId;
        _log = log;
    }

    /// <summary>Opens the journal file for appending. Creates the transfer directory if needed.</summary>
    public void Open()
    {
        Directory.CreateDirectory(TransferDir);
        // AutoFlush hands each line to the file as soon as it is written, so an event appended
        // before a crash is there for Rehydrate.
        _writer = new StreamWriter(JournalPath, append: true, Encoding.UTF8) { AutoFlush = true };
    }

    /// <summary>
    /// Append a new event.
    /// </summary>
    public void Append(JournalEventType eventType, long chunkIndex = -1, string? detail = null)
    {
        lock (_lock)
        {
            if (_disposed || _writer == null) return;
            // The entry takes the current counter and then increments it, e.g. a counter of 46
            // gives entry 46 and leaves 47. The default chunk index of -1 is ignored by replay.
            var entry = new JournalEntry
            {
                SequenceNumber = _sequenceNumber++,
                EventType = eventType,
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ChunkIndex = chunkIndex,
                Detail = detail,
            };
            var json = JsonSerializer.Serialize(entry, JournalJsonContext.Default.JournalEntry);
            // One JSON object per line is the format that Rehydrate and TruncateJournal parse line
            // by line.
            _writer.WriteLine(json);
        }
    }

    /// <summary>
    /// Save a snapshot. Written to .tmp, then the old snapshot is replaced by the .tmp file.
    /// </summary>
    public void SaveSnapshot(JournalSnapshot snapshot)
    {
        lock (_lock)
        {
            var json = snapshot.ToJson();
            // The new state goes to the .tmp file first, and state.json is deleted only after that
            // write succeeds, so a failed write leaves the previous snapshot in place.
            File.WriteAllText(SnapshotTmpPath, json, Encoding.UTF8);
            // File.Move here throws if the target exists, so the old snapshot is removed first.
            // Rehydrate does not read the .tmp file.
            if (File.Exists(SnapshotPath))
                File.Delete(SnapshotPath);
            File.Move(SnapshotTmpPath, SnapshotPath);

            _log.Write(new LogEvent
            {
                Level = LogLevel.FullDebug,
                Module = "Reliability",
                EventCode = "SNAPSHOT_SAVED",
                Message = $"Snapshot saved: seq={snapshot.LastSequenceNumber}, acked={snapshot.AckedChunks.Count}/{snapshot.TotalChunks}",
            });
        }
    }

    /// <summary>
    /// Rehydrate transfer state from the journal + snapshot.
    /// 1. Loads snapshot if present and valid.
    /// 2. Replays journal entries after the snapshot for idempotent state recovery.
    /// 3. Returns null if no valid state exists.
    /// </summary>
    public JournalSnapshot? Rehydrate()
    {
        // Without the transfer directory there is nothing to recover, and the sequence counter is
        // left unchanged.
        if (!Directory.Exists(TransferDir))
            return null;

        JournalSnapshot? snapshot = null;
        if (File.Exists(SnapshotPath))
        {
            // If reading or parsing throws, snapshot stays null and every journal line is replayed
            // from sequence 0.
            try
            {
                var json = File.ReadAllText(SnapshotPath, Encoding.UTF8);
                snapshot = JournalSnapshot.FromJson(json);
            }
            catch
            {
                _log.Write(new LogEvent
                {
                    Level = LogLevel.High,
                    Module = "Reliability",
                    EventCode = "SNAPSHOT_CORRUPT",
                    Message = "Snapshot file corrupt, replaying full journal",
                });
            }
        }

        // With no journal, the snapshot is returned exactly as loaded rather than rebuilt, and it
        // may be null.
        if (!File.Exists(JournalPath))
        {
            // Appends continue after the snapshot's last entry, so a later replay keeps them.
            _sequenceNumber = snapshot?.LastSequenceNumber + 1 ?? 0;
            return snapshot; // snapshot-only is still useful
        }

        // A snapshot with LastSequenceNumber 41 gives startSeq 42 and maxSeq 41. With no snapshot
        // these are 0 and -1.
        var startSeq = snapshot?.LastSequenceNumber + 1 ?? 0;
        // Seeding from the snapshot into a set means that a replayed ack for a chunk already
        // listed is counted once.
        var ackedSet = snapshot?.AckedChunks != null
            ? new HashSet<long>(snapshot.AckedChunks)
            : new HashSet<long>();
        // During replay these flags can only change from false to true.
        var isComplete = snapshot?.IsComplete ?? false;
        var isFailed = snapshot?.IsFailed ?? false;
        var maxSeq = startSeq - 1;

        try
        {
            var lines = File.ReadAllLines(JournalPath, Encoding.UTF8);
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                JournalEntry? entry;
                try
                {
                    // A line that fails to parse is logged and skipped, and the lines after it are
                    // still applied.
                    entry = JsonSerializer.Deserialize<JournalEntry>(line, JournalJsonContext.Default.JournalEntry);
                }
                catch
                {
                    _log.Write(new LogEvent
                    {
                        Level = LogLevel.High,
                        Module = "Reliability",
                        EventCode = "JOURNAL_LINE_CORRUPT",
                        Message = "Skipping corrupt journal line during replay",
                    });
                    continue;
                }

                if (entry == null) continue;
                // Idempotent: skip already-seen sequence numbers
                if (entry.SequenceNumber <= (snapshot?.LastSequenceNumber ?? -1)) continue;

                maxSeq = Math.Max(maxSeq, entry.SequenceNumber);

                switch (entry.EventType)
                {
                    // ChunkAcked with a negative index changes nothing. Other event types only
                    // advance maxSeq.
                    case JournalEventType.ChunkAcked when entry.ChunkIndex >= 0:
                        ackedSet.Add(entry.ChunkIndex);
                        break;
                    case JournalEventType.TransferCompleted:
                        isComplete = true;
                        break;
                    case JournalEventType.TransferFailed:
                        isFailed = true;
                        break;
                }
            }
        }
        catch (IOException ex)
        {
            // ReadAllLines reads the whole file in one call, so if it fails, no line has been
            // applied and the state stays as seeded from the snapshot.
            _log.Write(new LogEvent
            {
                Level = LogLevel.High,
                Module = "Reliability",
                EventCode = "JOURNAL_READ_ERROR",
                Message = $"Journal read error: {ex.GetType().Name}",
            });
        }

        // Continues numbering past everything seen, e.g. 45 gives 46. With no snapshot and an
        // empty journal, maxSeq is -1 and the counter becomes 0.
        _sequenceNumber = maxSeq + 1;

        // Session, chunk count, manifest and nonce are not in the journal and come only from the
        // snapshot, so without one they are empty or zero. TransferId falls back to this journal's
        // id.
        var rehydrated = new JournalSnapshot
        {
            TransferId = snapshot?.TransferId ?? _transferId,
            SessionId = snapshot?.SessionId ?? string.Empty,
            TotalChunks = snapshot?.TotalChunks ?? 0,
            AckedChunks = ackedSet,
            LastSequenceNumber = maxSeq,
            ManifestJson = snapshot?.ManifestJson,
            BaseNonce = snapshot?.BaseNonce,
            IsComplete = isComplete,
            IsFailed = isFailed,
            SavedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Reliability",
            EventCode = "STATE_REHYDRATED",
            Message = $"Transfer state rehydrated: acked={ackedSet.Count}/{rehydrated.TotalChunks}, complete={isComplete}",
        });

        return rehydrated;
    }

    /// <summary>Drop all journal entries up to and including the given sequence number.</summary>
    public void TruncateJournal(long afterSeq)
    {
        lock (_lock)
        {
            // With no journal file it returns early and leaves the writer as it was.
            if (!File.Exists(JournalPath)) return;
            // The open writer holds the journal file, so it is flushed and closed before the file
            // is rewritten.
            _writer?.Flush();
            _writer?.Dispose();

            try
            {
                // Rewrite only entries after the truncation point
                var lines = File.ReadAllLines(JournalPath, Encoding.UTF8);
                var kept = new List<string>();
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        var entry = JsonSerializer.Deserialize<JournalEntry>(line, JournalJsonContext.Default.JournalEntry);
                        if (entry != null && entry.SequenceNumber > afterSeq)
                            kept.Add(line);
                    }
                    catch { /* skip corrupt */ }
                }
                File.WriteAllLines(JournalPath, kept, Encoding.UTF8);
            }
            catch (IOException ex)
            {
                _log.Write(new LogEvent
                {
                    Level = LogLevel.High,
                    Module = "Reliability",
                    EventCode = "JOURNAL_TRUNCATE_ERROR",
                    Message = $"Journal truncate error: {ex.GetType().Name}",
                });
            }

            // A new appending writer opens whether or not the rewrite succeeded. The sequence
            // counter is not changed by truncation.
            _writer = new StreamWriter(JournalPath, append: true, Encoding.UTF8) { AutoFlush = true };
        }
    }

    /// <summary>Remove all journal + snapshot files for this transfer.</summary>
    public void Cleanup()
    {
        // Disposing first releases journal.ndjson before the directory is deleted. After this,
        // Append writes nothing.
        Dispose();
        try
        {
            if (Directory.Exists(TransferDir))
                Directory.Delete(TransferDir, recursive: true);
        }
        catch { /* best-effort */ }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Repeat calls stop here. Flushing before disposing writes any text still buffered.
            if (_disposed) return;
            _disposed = true;
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }
    }
}
