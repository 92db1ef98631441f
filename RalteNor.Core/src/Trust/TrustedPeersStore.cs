/*
 * Keeps the trusted-peer list in memory, loaded once in the constructor, and rewrites the whole
 * list to TrustedPeers.json after every change. Every public read or mutation takes one lock, and
 * Save runs inside the caller's lock, so each operation sees and leaves a consistent list. With a
 * key protector, the file is protected on write and unprotected on read, and raw bytes are used if
 * unprotecting fails. Load and save errors are logged instead of thrown, so a load failure leaves
 * the store with an empty list.
 */
using RalteNor.Core.Keys;
using RalteNor.Core.Logging;
using System.Text.Json;

namespace RalteNor.Core.Trust;

/// <summary>
/// Persists trusted peer fingerprints as JSON, encrypted when a key protector is given.
/// Thread-safe.
/// </summary>
public sealed class TrustedPeersStore
{
    /// <summary>
    /// Full path of TrustedPeers.json inside the base directory; Save also writes a sibling .tmp
    /// file.
    /// </summary>
    private readonly string _filePath;
    private readonly ILogSink _log;
    /// <summary>
    /// Optional; when null the file holds plain UTF-8 JSON.
    /// </summary>
    private readonly IKeyProtector? _keyProtector;
    /// <summary>
    /// The single in-memory copy of the list; public members read or change it only while holding
    /// _lock.
    /// </summary>
    private TrustedPeersList _peers;
    private readonly object _lock = new();

    public TrustedPeersStore(string basePath, ILogSink log, IKeyProtector? keyProtector = null)
    {
        // Creates the directory, including parents, if absent so Save can write without checking.
        Directory.CreateDirectory(basePath);
        _filePath = Path.Combine(basePath, "TrustedPeers.json");
        _log = log;
        _keyProtector = keyProtector;
        // Load runs last because it uses _filePath, _keyProtector and _log, which must be assigned
        // first.
        _peers = Load();
    }

    public static string GetDefaultPath()
    {
        // Resolves to the current user's application data folder plus two fixed subfolders; the
        // constructor then appends TrustedPeers.json.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalteNor.Filoverforing", "Trust");
    }

    /// <summary>Check if a fingerprint is trusted.</summary>
    public bool IsTrusted(string fingerprint)
    {
        // Fingerprints are matched case-insensitively, so strings that differ only in letter case
        // count as the same peer.
        lock (_lock)
            return _peers.Peers.Any(p => p.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Add or update a trusted peer.</summary>
    public void AddOrUpdate(string fingerprint, byte[] publicKey, string alias = "")
    {
        lock (_lock)
        {
            // Only the first match is updated; the lookup uses the same case-insensitive rule as
            // IsTrusted.
            var existing = _peers.Peers.FirstOrDefault(p =>
                p.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase));

            // The round-trip "O" format keeps the offset and sub-second precision in the stored
            // string.
            var now = DateTimeOffset.UtcNow.ToString("O");
            if (existing is not null)
            {
                existing.LastSeenUtc = now;
                // A blank or whitespace alias keeps the current one, so callers can refresh
                // LastSeenUtc without erasing a name; publicKey is not used for known peers.
                if (!string.IsNullOrWhiteSpace(alias))
                    existing.Alias = alias;
            }
            else
            {
                // New entries store the fingerprint exactly as passed, with its original casing,
                // and both timestamps set to the same instant.
                _peers.Peers.Add(new TrustedPeer
                {
                    Fingerprint = fingerprint,
                    Alias = alias,
                    AddedAtUtc = now,
                    LastSeenUtc = now,
                    PublicKeyBase64 = Convert.ToBase64String(publicKey),
                });
            }

            // Save swallows its own errors, so the in-memory change stands and the event below is
            // logged even if writing the file failed.
            Save();
            // Only the first ten characters are logged: a 64-character fingerprint yields its
            // first 10, a 6-character one is logged whole, each followed by "...".
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "Trust",
                EventCode = "PEER_TRUSTED",
                Message = $"Peer trust updated: {fingerprint[..Math.Min(10, fingerprint.Length)]}...",
            });
        }
    }

    /// <summary>Remove a peer by fingerprint.</summary>
    public bool Remove(string fingerprint)
    {
        lock (_lock)
        {
            // RemoveAll drops every case-insensitive match, so entries differing only in case are
            // all removed.
            var removed = _peers.Peers.RemoveAll(p =>
                p.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase));
            // The file is rewritten and the removal logged only when at least one entry was
            // removed.
            if (removed > 0)
            {
                Save();
                _log.Write(new LogEvent
                {
                    Level = LogLevel.Normal,
                    Module = "Trust",
                    EventCode = "PEER_REMOVED",
                    Message = $"Peer removed: {fingerprint[..Math.Min(10, fingerprint.Length)]}...",
                });
            }
            return removed > 0;
        }
    }

    /// <summary>Update alias for a peer.</summary>
    public bool SetAlias(string fingerprint, string alias)
    {
        lock (_lock)
        {
            var peer = _peers.Peers.FirstOrDefault(p =>
                p.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase));
            if (peer is null) return false;
            // Unlike AddOrUpdate, an empty alias is accepted here and clears the name.
            peer.Alias = alias;
            Save();
            return true;
        }
    }

    /// <summary>List all trusted peers.</summary>
    public IReadOnlyList<TrustedPeer> GetAll()
    {
        // Returns a snapshot copy of the list, so later additions or removals do not show in it,
        // though the TrustedPeer objects themselves are shared.
        lock (_lock)
            return _peers.Peers.ToList().AsReadOnly();
    }

    /// <summary>Find a peer by fingerprint.</summary>
    public TrustedPeer? Find(string fingerprint)
    {
        // Returns the stored object itself, so changing its properties alters the in-memory list
        // directly without triggering a save.
        lock (_lock)
            return _peers.Peers.FirstOrDefault(p =>
                p.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Search peers by alias or fingerprint prefix.</summary>
    public IReadOnlyList<TrustedPeer> Search(string query)
    {
        // Null, empty or whitespace queries return the full list; this is checked before taking
        // the lock because GetAll takes it itself.
        if (string.IsNullOrWhiteSpace(query)) return GetAll();
        // The fingerprint must start with the query, while the alias may contain it anywhere, both
        // case-insensitively; e.g. "ab" matches fingerprint "AB12..." and alias "Lab laptop".
        lock (_lock)
            return _peers.Peers
                .Where(p => p.Fingerprint.StartsWith(query, StringComparison.OrdinalIgnoreCase) ||
                           p.Alias.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList().AsReadOnly();
    }

    public int Count
    {
        get { lock (_lock) return _peers.Peers.Count; }
    }

    private TrustedPeersList Load()
    {
        // A missing file is treated as a first run and yields an empty list without logging.
        if (!File.Exists(_filePath)) return new TrustedPeersList();
        try
        {
            var encrypted = File.ReadAllBytes(_filePath);
            byte[] data;
            if (_keyProtector is not null)
            {
                try { data = _keyProtector.Unprotect(encrypted); }
                catch { data = encrypted; } // Legacy plaintext
            }
            else
            {
                data = encrypted;
            }
            // A JSON literal null deserializes to null and is replaced by an empty list.
            return JsonSerializer.Deserialize(System.Text.Encoding.UTF8.GetString(data),
                TrustedPeersJsonContext.Default.TrustedPeersList) ?? new TrustedPeersList();
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged; any read or JSON error leaves the store
            // empty, and the next save overwrites the unreadable file.
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "Trust",
                EventCode = "TRUST_LOAD_ERROR",
                Message = $"Failed to load trusted peers: {ex.GetType().Name}",
                ErrorCode = "ARX-5001",
            });
            return new TrustedPeersList();
        }
    }

    private void Save()
    {
        try
        {
            // The timestamp is set on the live object before serializing, so it changes even if
            // the write later fails.
            _peers.LastUpdatedUtc = DateTimeOffset.UtcNow.ToString("O");
            var json = JsonSerializer.Serialize(_peers, TrustedPeersJsonContext.Default.TrustedPeersList);
            var plaintext = System.Text.Encoding.UTF8.GetBytes(json);

            byte[] toWrite;
            if (_keyProtector is not null)
            {
                toWrite = _keyProtector.Protect(plaintext);
            }
            else
            {
                toWrite = plaintext;
            }

            // The full content goes to a temporary file first, then the old file is deleted and
            // the new one moved into place, so a failure while writing leaves the previous file
            // intact.
            var tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, toWrite);
            if (File.Exists(_filePath)) File.Delete(_filePath);
            File.Move(tmp, _filePath);
        }
        catch (Exception ex)
        {
            // Errors are logged but not rethrown, so callers such as SetAlias still return true
            // after a failed write.
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "Trust",
                EventCode = "TRUST_SAVE_ERROR",
                Message = $"Failed to save trusted peers: {ex.GetType().Name}",
                ErrorCode = "ARX-5002",
            });
        }
    }
}
