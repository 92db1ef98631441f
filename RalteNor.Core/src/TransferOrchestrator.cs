/*
 * Runs one encrypted peer-to-peer transfer from start to finish, either as the side that creates a
 * rendezvous session or as the side that joins it with a pairing code. The expected call order is
 * CreateSessionAsync or JoinSessionAsync, then ExchangeKeysAsync, which ends in CompletePairing
 * and yields the session key. After that the caller runs SendFolderAsync or SendFilesAsync, or
 * else ReceiveTransferAsync. The sender packs and encrypts the payload through TransferEngine,
 * registers it with the relay, publishes the signed manifest through the rendezvous service and
 * pushes chunks concurrently. The receiver polls for that manifest, checks its signer against the
 * paired peer key, fetches and decrypts chunks in order, and verifies the full hash. Instance
 * fields carry keys, session id, prepared transfer and the state machine between these calls, and
 * events report state changes, progress and the final receipt.
 */
using System.Security.Cryptography;
using RalteNor.Core.Abstractions;
using RalteNor.Core.Crypto;
using RalteNor.Core.Logging;
using RalteNor.Core.Pairing;
using RalteNor.Core.ReceiptVault;
using RalteNor.Core.StateMachine;
using RalteNor.Core.Transfer;

namespace RalteNor.Core;

/// <summary>
/// Central orchestrator that drives the full Sender/Receiver transfer lifecycle.
/// Wires together: Rendezvous, pairing/key exchange, chunk transfer, verification, receipt.
/// </summary>
public sealed class TransferOrchestrator
{
    /// <summary>
    /// Injected once. The crypto provider, hasher and signer go to each TransferEngine built per
    /// send or receive, and the key agreement goes to each short-lived PairingService.
    /// </summary>
    private readonly ICryptoProvider _crypto;
    private readonly IHasher _hasher;
    private readonly ISigner _signer;
    private readonly IKeyAgreement _keyAgreement;
    /// <summary>
    /// The rendezvous client handles session create and join, presence checks, key exchange and
    /// manifest publication. The relay client handles transfer registration, chunk bytes and
    /// transfer status.
    /// </summary>
    private readonly IRendezvousClient _rendezvous;
    private readonly IRelayClient _relay;
    /// <summary>
    /// Receives only the JSON snapshots written by PersistStateAsync, and is read back by
    /// TryResumeAsync.
    /// </summary>
    private readonly IStorage _storage;
    private readonly ILogSink _log;
    /// <summary>
    /// Chunk size handed to TransferEngine on both sides. The default 8 * 1024 * 1024 is 8,388,608
    /// bytes.
    /// </summary>
    private readonly int _chunkSize;

    /// <summary>
    /// Set only by CreateSessionAsync. Its presence makes ExchangeKeysAsync act in the "sender"
    /// role and wait for the peer to join.
    /// </summary>
    private PairingSession? _pairingSession;
    /// <summary>
    /// Set only by JoinSessionAsync and holds the joining side's ECDH and ECDSA key pairs.
    /// </summary>
    private SenderPairingInfo? _senderInfo;
    /// <summary>
    /// Derived by CompletePairing. SendPackedAsync and ReceiveTransferAsync both throw while it is
    /// null.
    /// </summary>
    private byte[]? _sessionKey;
    /// <summary>
    /// Set by SendPackedAsync. It also backs the Progress property and the chunk fields saved by
    /// PersistStateAsync, which fall back to empty values while it is null.
    /// </summary>
    private PreparedTransfer? _preparedTransfer;
    private ReceiptData? _receipt;
    /// <summary>
    /// Stored by CompletePairing. The ECDSA key is what IsPeerSigningKey compares a manifest signer
    /// against, and what the sender records as ReceiverPubKey.
    /// </summary>
    private byte[]? _peerEcdhPublicKey;
    private byte[]? _peerEcdsaPublicKey;

    /// <summary>
    /// Starts Idle. TryResumeAsync replaces this instance with one rebuilt from saved state instead
    /// of changing it.
    /// </summary>
    private TransferStateMachine _stateMachine = new(TransferMachineState.Idle);
    /// <summary>
    /// Empty until a session is created, joined or resumed. It is also used in storage keys and as
    /// an input to session key derivation.
    /// </summary>
    private string _sessionId = string.Empty;

    /// <summary>Fires when transfer progress changes.</summary>
    public event Action<TransferProgress>? ProgressChanged;

    /// <summary>Fires when connection mode changes.</summary>
    public event Action<ConnectionMode>? ConnectionModeChanged;

    /// <summary>Fires when a receipt has been generated or received.</summary>
    public event Action<ReceiptData>? ReceiptReceived;

    /// <summary>Fires when the state machine transitions to a new state.</summary>
    public event Action<TransferMachineState>? StateChanged;

    /// <summary>
    /// Only stores its arguments, so no network or storage work happens until a session method is
    /// called.
    /// </summary>
    public TransferOrchestrator(
        ICryptoProvider crypto,
        IHasher hasher,
        ISigner signer,
        IKeyAgreement keyAgreement,
        IRendezvousClient rendezvous,
        IRelayClient relay,
        IStorage storage,
        ILogSink log,
        int chunkSize = 8 * 1024 * 1024)
    {
        _crypto = crypto;
        _hasher = hasher;
        _signer = signer;
        _keyAgreement = keyAgreement;
        _rendezvous = rendezvous;
        _relay = relay;
        _storage = storage;
        _log = log;
        _chunkSize = chunkSize;
    }

    /// <summary>
    /// Progress stays null unless this instance has sent, and PairingCode stays null on the joining
    /// side.
    /// </summary>
    public TransferMachineState CurrentState => _stateMachine.CurrentState;
    public string SessionId => _sessionId;
    public string? PairingCode => _pairingSession?.PairingCode;
    public TransferProgress? Progress => _preparedTransfer?.Progress;
    public ReceiptData? Receipt => _receipt;

    /// <summary>
    /// Gets the ECDSA public key of the connected peer, or null if key exchange hasn't completed.
    /// </summary>
    public byte[]? GetPeerPublicKey() => _peerEcdsaPublicKey;

    /// <summary>
    /// The stored receipt (with sender signature + counterpart pubkey) for persistence.
    /// Set after TransferComplete for both sender and receiver roles.
    /// </summary>
    public StoredReceipt? LastStoredReceipt { get; private set; }

    // ═══════════════════════════════════════════════════════════════
    //  SENDER FLOW
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Sender: create a new rendezvous session and generate a pairing code.
    /// </summary>
    public async Task<string> CreateSessionAsync(CancellationToken ct = default)
    {
        // The local session is used only for its key pairs, creation time and fallback expiry. Its
        // id and pairing code are replaced by the relay's values below.
        var pairingService = new PairingService(_keyAgreement, _log);
        var localSession = pairingService.CreateSession();

        // Fired before the relay call. FireAndNotify raises StateChanged only when the machine
        // accepts the event.
        FireAndNotify(TransferMachineEvent.CreateSession);

        // Call relay to create session
        var session = await _rendezvous.CreateSessionAsync(ct);

        // Override pairing code to match relay-generated one
        _pairingSession = new PairingSession
        {
            SessionId = session.SessionId,
            PairingCode = session.PairingCode,
            EcdhKeyPair = localSession.EcdhKeyPair,
            EcdsaKeyPair = localSession.EcdsaKeyPair,
            CreatedAt = localSession.CreatedAt,
            ExpiresAt = session.ExpiresAt != default ? session.ExpiresAt : localSession.ExpiresAt
        };

        // From here on this id identifies the session in logs, key derivation, storage keys and
        // every relay call.
        _sessionId = _pairingSession.SessionId;

        // Only the first eight characters of the id are logged, and the range slice needs an id at
        // least that long.
        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "SESSION_CREATED",
            Message = $"Session created: {_sessionId[..8]}..."
        });

        // Returns the relay-issued code, which the joining peer passes to JoinSessionAsync.
        return _pairingSession.PairingCode;
    }

    /// <summary>
    /// Receiver: join an existing session using a pairing code.
    /// </summary>
    public async Task JoinSessionAsync(string pairingCode, CancellationToken ct = default)
    {
        // Key pairs are generated before the relay join, so they already exist when
        // ExchangeKeysAsync reads them through GetMyPublicKeys.
        var pairingService = new PairingService(_keyAgreement, _log);
        _senderInfo = pairingService.PrepareSenderKeys();

        var session = await _rendezvous.JoinSessionAsync(pairingCode, ct);
        // The session id comes from the relay's answer, not from the pairing code.
        _sessionId = session.SessionId;

        // Fired only after the relay accepted the join. If the join throws, _senderInfo is already
        // set but no JoinSession event is raised.
        FireAndNotify(TransferMachineEvent.JoinSession);

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "SESSION_JOINED",
            Message = $"Joined session: {_sessionId[..8]}..."
        });
    }

    /// <summary>
    /// Exchange public keys via the relay's async key exchange endpoint.
    /// Both sender and receiver call this after session creation/joining.
    /// Sender waits for receiver to join first.
    /// </summary>
    public async Task ExchangeKeysAsync(CancellationToken ct = default, int pollIntervalMs = 2000, int timeoutMs = 120_000)
    {
        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "KEY_EXCHANGE_START",
            Message = $"Starting key exchange. SessionId={_sessionId}, HasPairing={_pairingSession != null}, HasSender={_senderInfo != null}"
        });

        // Throws if neither CreateSessionAsync nor JoinSessionAsync has run on this instance.
        var (myEcdhPub, myEcdsaPub) = GetMyPublicKeys();

        // Determine role: sender has pairingSession, receiver has senderInfo
        var role = _pairingSession != null ? "sender" : "receiver";
        // Each side PUTs under its own role and GETs under the other's, so the two calls meet in
        // the relay's two slots.
        var peerRole = role == "sender" ? "receiver" : "sender";

        // If we're the sender (created the session), wait for receiver to join first
        if (_pairingSession != null)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "Orchestrator",
                EventCode = "WAIT_FOR_PAIR",
                Message = $"Waiting for peer to join session {_sessionId[..8]}..."
            });

            // The presence wait and the later key poll each get a full timeoutMs. With the
            // defaults, the creating side can wait through two 120 s windows.
            var pairDeadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMs);
            var paired = false;

            // Each pass costs one presence call plus pollIntervalMs. With 2000 and 120_000 that is
            // roughly 60 checks before the timeout.
            while (DateTimeOffset.UtcNow < pairDeadline)
            {
                ct.ThrowIfCancellationRequested();
                var presence = await _rendezvous.CheckPresenceAsync(_sessionId, ct);
                if (presence == PeerPresence.Online)
                {
                    paired = true;
                    break;
                }
                // Offline and Expired are terminal, not "not yet joined". Any other presence value
                // keeps polling.
                if (presence is PeerPresence.Offline or PeerPresence.Expired)
                {
                    _log.Write(new LogEvent
                    {
                        Level = LogLevel.Light,
                        Module = "Orchestrator",
                        EventCode = "SESSION_EXPIRED",
                        Message = $"Session {_sessionId[..8]}... expired while waiting for peer"
                    });
                    // Leaving here means no keys are ever published for this session.
                    throw new InvalidOperationException("Session expired while waiting for peer to join.");
                }
                await Task.Delay(pollIntervalMs, ct);
            }

            // Reached only when the deadline passed without an Online answer.
            if (!paired)
            {
                _log.Write(new LogEvent
                {
                    Level = LogLevel.Light,
                    Module = "Orchestrator",
                    EventCode = "PAIR_TIMEOUT",
                    Message = $"Timed out waiting for peer to join session {_sessionId[..8]}..."
                });
                throw new TimeoutException("Timed out waiting for peer to join session.");
            }

            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "Orchestrator",
                EventCode = "PEER_JOINED",
                Message = $"Peer joined session {_sessionId[..8]}..., proceeding with key exchange"
            });
        }

        // The wire format is "ecdhBase64|ecdsaBase64". Because '|' is not a Base64 character, a
        // well-formed value splits into exactly two parts on the peer's side.
        var myPublicKeys = $"{Convert.ToBase64String(myEcdhPub)}|{Convert.ToBase64String(myEcdsaPub)}";

        // PUT our keys
        try
        {
            // A failed PUT is logged and rethrown, so polling never starts unless our keys are on
            // the relay.
            await _rendezvous.PutKeyExchangeDataAsync(_sessionId, role, myPublicKeys, ct);
        }
        catch (Exception ex)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "Orchestrator",
                EventCode = "KEY_PUT_FAILED",
                Message = $"Failed to PUT {role} keys: {ex.GetType().Name}: {ex.Message}"
            });
            throw;
        }
        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "KEYS_PUBLISHED",
            Message = $"Published {role} keys for session {_sessionId[..8]}..."
        });

        // Poll for peer's keys
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMs);
        // Counts every GET attempt, failed ones included, for the throttled logs and the timeout
        // message.
        var pollCount = 0;
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            pollCount++;

            try
            {
                var peerKeysStr = await _rendezvous.GetKeyExchangeDataAsync(_sessionId, peerRole, ct);

                // Logs polls 1, 2 and 3, then every tenth poll (10, 20, ...), so a long wait does
                // not flood the log.
                if (pollCount <= 3 || pollCount % 10 == 0)
                {
                    _log.Write(new LogEvent
                    {
                        Level = LogLevel.Normal,
                        Module = "Orchestrator",
                        EventCode = "KEY_POLL",
                        Message = $"Poll #{pollCount} for {peerRole} keys: {(string.IsNullOrEmpty(peerKeysStr) ? "not found" : $"found ({peerKeysStr.Length} chars)")}"
                    });
                }

                if (!string.IsNullOrEmpty(peerKeysStr))
                {
                    // A value with other than two parts is logged and polling continues rather
                    // than failing.
                    var parts = peerKeysStr.Split('|');
                    if (parts.Length == 2)
                    {
                        // Invalid Base64 throws FormatException here. The catch below logs it as a
                        // poll error and polls again, so a bad value is retried until the
                        // deadline.
                        var peerEcdh = Convert.FromBase64String(parts[0]);
                        var peerEcdsa = Convert.FromBase64String(parts[1]);

                        // Records the peer keys and derives _sessionKey. The method returns right
                        // after this, ending the poll.
                        CompletePairing(peerEcdh, peerEcdsa);

                        _log.Write(new LogEvent
                        {
                            Level = LogLevel.Normal,
                            Module = "Orchestrator",
                            EventCode = "KEYS_EXCHANGED",
                            Message = $"Peer keys received after {pollCount} polls, session key derived. SessionKey={(_sessionKey != null ? "SET" : "NULL")}"
                        });

                        return;
                    }

                    _log.Write(new LogEvent
                    {
                        Level = LogLevel.Light,
                        Module = "Orchestrator",
                        EventCode = "KEY_FORMAT_ERR",
                        Message = $"Unexpected key format: {parts.Length} parts (expected 2)"
                    });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure other than cancellation is treated as transient: it is logged and
                // followed by another poll. Cancellation propagates to the caller.
                _log.Write(new LogEvent
                {
                    Level = LogLevel.Light,
                    Module = "Orchestrator",
                    EventCode = "KEY_POLL_ERR",
                    Message = $"Poll #{pollCount} error: {ex.GetType().Name}: {ex.Message}"
                });
            }

            // The delay also observes ct, so cancelling during the wait ends the method with a
            // cancellation exception.
            await Task.Delay(pollIntervalMs, ct);
        }

        _log.Write(new LogEvent
        {
            Level = LogLevel.Light,
            Module = "Orchestrator",
            EventCode = "KEY_EXCHANGE_TIMEOUT",
            Message = $"Key exchange timed out after {pollCount} polls ({timeoutMs}ms)"
        });

        // No usable peer keys arrived before the deadline. _sessionKey stays null, so the send and
        // receive methods will refuse to run.
        throw new TimeoutException($"Timed out waiting for peer key exchange after {pollCount} polls.");
    }

    /// <summary>
    /// Complete pairing after public keys have been exchanged.
    /// </summary>
    public void CompletePairing(byte[] peerEcdhPublicKey, byte[] peerEcdsaPublicKey)
    {
        // Public, so a key pair obtained another way can be supplied directly. ExchangeKeysAsync
        // calls it once it has decoded the peer's pair. Reading .Length means null arguments throw
        // here.
        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "COMPLETE_PAIRING_START",
            Message = $"CompletePairing called. PeerEcdhLen={peerEcdhPublicKey.Length}, PeerEcdsaLen={peerEcdsaPublicKey.Length}, SessionId={_sessionId}"
        });

        // Stored before derivation, so the ECDSA key is kept for the manifest signer check and for
        // the sender's stored receipt.
        _peerEcdhPublicKey = peerEcdhPublicKey;
        _peerEcdsaPublicKey = peerEcdsaPublicKey;

        // PeerConnected is fired before derivation and SessionEstablished after it. If derivation
        // throws, the machine stays after PeerConnected.
        FireAndNotify(TransferMachineEvent.PeerConnected);

        // Derive session key from our private key, the peer's public key and the session id
        var privateKey = _pairingSession?.EcdhKeyPair.PrivateKey
            ?? _senderInfo?.EcdhKeyPair.PrivateKey
            ?? throw new InvalidOperationException("No private key available.");

        // Both peers pass the same _sessionId, so each derives the same key from its own private
        // ECDH key and the other's public key.
        var pairingService = new PairingService(_keyAgreement, _log);
        _sessionKey = pairingService.DeriveSessionKey(
            privateKey,
            peerEcdhPublicKey,
            _sessionId);

        FireAndNotify(TransferMachineEvent.SessionEstablished);

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "SESSION_ESTABLISHED",
            Message = $"Session key derived ({(_sessionKey != null ? $"{_sessionKey.Length} bytes" : "NULL")}), ready for transfer"
        });
    }

    /// <summary>
    /// Sender: pack and send a folder.
    /// </summary>
    public async Task SendFolderAsync(string folderPath, CancellationToken ct = default)
    {
        // The archive stream produced here is disposed by SendPackedAsync once the chunks are
        // prepared.
        var packResult = await FolderPacker.PackAsync(folderPath, ct);
        // Trailing separators are trimmed so that a path like /data/photos/ yields "photos" rather
        // than an empty name. "bundle" is used only when GetFileName returns null.
        var folderName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "bundle";
        await SendPackedAsync(packResult, folderName, ct);
    }

    public async Task SendFilesAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
    {
        var packResult = await FolderPacker.PackFilesAsync(filePaths, ct);
        // A single file lends its name without extension, so report.pdf gives "report". Otherwise
        // the count is used, so three files give "3-filer". SendPackedAsync then appends ".arx".
        var bundleName = filePaths.Count == 1 ? Path.GetFileNameWithoutExtension(filePaths[0]) : $"{filePaths.Count}-filer";
        await SendPackedAsync(packResult, bundleName, ct);
    }

    /// <summary>
    /// Shared send path: prepare chunks, register with the relay, publish the manifest, upload,
    /// wait for server confirmation, then build and persist the sender receipt.
    /// </summary>
    private async Task SendPackedAsync(FolderPackResult packResult, string bundleName, CancellationToken ct)
    {
        // Validate session key exists
        if (_sessionKey == null)
        {
            // Thrown before any packing-dependent network work when key exchange has not produced
            // a key.
            throw new InvalidOperationException(
                $"Session not established. SessionId={_sessionId}, " +
                $"HasPairingSession={_pairingSession != null}, HasSenderInfo={_senderInfo != null}");
        }

        // Resolve signing keys
        var ecdsaKeyPair = _senderInfo?.EcdsaKeyPair ?? _pairingSession?.EcdsaKeyPair
            ?? throw new InvalidOperationException("No signing keys.");

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "FOLDER_PACKED",
            Message = $"Packed: {packResult.EntryCount} entries, {packResult.TotalSize} bytes"
        });

        // Prepare chunks (compress + encrypt + manifest)
        var engine = new TransferEngine(_crypto, _hasher, _signer, _log, _chunkSize);
        // Encrypts and signs with the session key and this side's ECDSA pair, returning the chunk
        // array, manifest, plan and full payload hash used by every later step.
        _preparedTransfer = await engine.PrepareAsync(
            packResult.Stream, _sessionId, _sessionKey,
            ecdsaKeyPair.PublicKey, ecdsaKeyPair.PrivateKey, ct);
        // The chunks are read; closing the archive deletes its temporary file.
        await packResult.Stream.DisposeAsync();

        // SendManifest is fired before the relay knows about the transfer. ManifestAcked follows
        // only after both relay calls have returned.
        FireAndNotify(TransferMachineEvent.SendManifest);

        // Register transfer on relay — returns transfer_id
        var manifestJson = _preparedTransfer.Manifest.ToJson();
        // The relay is registered with the lowercase hex of the full payload hash as its file hash.
        // The stored receipt's ManifestHash is a different value: the SHA-256 of the manifest JSON.
        var fileHash = Convert.ToHexString(_preparedTransfer.FullHash).ToLowerInvariant();
        // The returned id is used for every chunk push and in the stored receipt. TotalChunks is
        // narrowed to int for this call.
        var transferId = await _relay.RegisterTransferAsync(
            _sessionId,
            bundleName + ".arx",
            "application/octet-stream",
            _preparedTransfer.Plan.TotalSize,
            (int)_preparedTransfer.Plan.TotalChunks,
            fileHash,
            ct);

        // Publish manifest + transfer_id to rendezvous
        await _rendezvous.PutManifestAsync(_sessionId, new ManifestExchangeInfo
        {
            TransferId = transferId,
            ManifestJson = manifestJson
        }, ct);

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "MANIFEST_PUBLISHED",
            Message = $"Manifest and transfer {transferId[..8]}... published to relay"
        });

        FireAndNotify(TransferMachineEvent.ManifestAcked);
        // Saved before the upload too, so a send that stops midway is found as interrupted.
        await PersistStateAsync(ct);

        // Progress switches to Transferring and is announced once before any chunk is pushed.
        _preparedTransfer.Progress.State = TransferState.Transferring;
        NotifyProgress();

        // Upload chunks with concurrency (max 4 concurrent uploads, adaptive backoff)
        var semaphore = new SemaphoreSlim(4, 4);
        long completedChunks = 0;
        long transferredBytes = 0;
        const int max429Retries = 200;
        // This local is captured by every upload task and accessed through Volatile, so all tasks
        // share one backoff. A success in any task resets it to 500 for all of them.
        int retryBackoffMs = 500; // Shared adaptive backoff, grows on failure

        var uploadTasks = new Task[_preparedTransfer.EncryptedChunks.Length];
        for (var i = 0L; i < _preparedTransfer.EncryptedChunks.Length; i++)
        {
            var chunkIndex = i;
            // WaitAsync(ct) sits outside the try block, so Release in the finally runs only after
            // a successful wait.
            uploadTasks[i] = Task.Run(async () =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    var chunk = _preparedTransfer.EncryptedChunks[chunkIndex];

                    // An in-flight push is not cancelled. Cancellation is observed only at the
                    // semaphore wait and the backoff delay.
                    var httpCt = CancellationToken.None;
                    // The chunk is framed once and the same bytes are reused for every retry.
                    var chunkBytes = CombineChunkData(chunk);

                    // Inline retry with shared adaptive backoff
                    for (var attempt = 0; attempt <= max429Retries; attempt++)
                    {
                        // A false result means the push was not accepted and is retried. An
                        // exception from the push ends this task at once and fails Task.WhenAll.
                        var success = await _relay.PushChunkAsync(_sessionId, transferId, chunk.ChunkIndex, chunkBytes, 0L, httpCt);
                        if (success)
                        {
                            // Reset backoff on success
                            Volatile.Write(ref retryBackoffMs, 500);

                            // Interlocked keeps the totals exact across concurrent tasks.
                            // TransferredBytes counts ciphertext only, not the framing added by
                            // CombineChunkData.
                            var done = Interlocked.Increment(ref completedChunks);
                            var bytes = Interlocked.Add(ref transferredBytes, chunk.Ciphertext.Length);
                            _preparedTransfer.Progress.CompletedChunks = done;
                            _preparedTransfer.Progress.TransferredBytes = bytes;

                            // Progress is raised for chunk indexes 0, 100, 200 and so on, plus the
                            // last index. With 250 chunks, that means 0, 100, 200 and 249, each
                            // when it succeeds.
                            if (chunkIndex % 100 == 0 || chunkIndex == _preparedTransfer.EncryptedChunks.Length - 1)
                            {
                                _log.Write(new LogEvent
                                {
                                    Level = LogLevel.Normal,
                                    Module = "Orchestrator",
                                });
                                NotifyProgress();
                            }
                            break;
                        }

                        // Only the first failure of each chunk is logged.
                        if (attempt == 0)
                        {
                            _log.Write(new LogEvent { Level = LogLevel.Light, Module = "Orchestrator", EventCode = "CHUNK_PUSH_FAIL", Message = $"Chunk {chunkIndex}: push failed (success=false), attempt {attempt}" });
                        }
                        // After attempt 200 (201 pushes in total) the loop gives up and throws, so
                        // the send fails before the finished state is saved or a receipt is built.
                        if (attempt >= max429Retries)
                        {
                            _log.Write(new LogEvent { Level = LogLevel.Light, Module = "Orchestrator", EventCode = "CHUNK_PUSH_EXHAUSTED", Message = $"Chunk {chunkIndex}: push exhausted after {max429Retries} retries" });
                            throw new IOException($"Chunk {chunkIndex}: push exhausted after {max429Retries} retries.");
                        }
                        // Bump shared backoff (quieter log: only log chunk 0)
                        if (chunkIndex == 0 && attempt % 10 == 0)
                        {
                            _log.Write(new LogEvent { Level = LogLevel.Light, Module = "Orchestrator", EventCode = "CHUNK_PUSH_429", Message = $"Chunk {chunkIndex}: push failed (backoff={Volatile.Read(ref retryBackoffMs)}ms) after {attempt} retries" });
                        }
                        // Waits for the current shared value, so the delay reflects failures
                        // across all tasks, not only this chunk's own attempts.
                        await Task.Delay(Volatile.Read(ref retryBackoffMs), ct);
                        // Exponential backoff: 500ms -> 1s -> 2s -> ... -> 30s max
                        var currentBackoff = Volatile.Read(ref retryBackoffMs);
                        // Starting from 500 ms, doubling gives 1000, 2000, 4000, 8000 and 16000,
                        // then 32000 is capped to 30000 ms.
                        Volatile.Write(ref retryBackoffMs, Math.Min(currentBackoff * 2, 30_000));
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }, ct);
        }

        // Any chunk that throws (exhausted retries, cancellation or a push exception) makes this
        // await throw. The steps below run only when every chunk was accepted.
        await Task.WhenAll(uploadTasks);

        // Persist state after all chunks sent
        await PersistStateAsync(ct);

        FireAndNotify(TransferMachineEvent.AllChunksSent);

        _preparedTransfer.Progress.State = TransferState.Verifying;
        NotifyProgress();

        // Poll until server confirms complete (up to 30s)
        var verifyDeadline = DateTimeOffset.UtcNow.AddSeconds(30);
        var transferComplete = false;
        // Checks about once a second for 30 s. "complete" ends the wait, "failed" aborts the send,
        // and any other string keeps polling.
        while (DateTimeOffset.UtcNow < verifyDeadline)
        {
            ct.ThrowIfCancellationRequested();
            var status = await _relay.GetTransferStatusStringAsync(ct);
            if (status == "complete")
            {
                transferComplete = true;
                break;
            }
            if (status == "failed")
            {
                throw new InvalidOperationException("Server reports transfer failed after chunk upload.");
            }
            await Task.Delay(1000, ct);
        }

        if (!transferComplete)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "Orchestrator",
                EventCode = "TRANSFER_VERIFY_TIMEOUT",
                Message = "Transfer status verification timed out (expected 'complete')"
            });
        }

        // Build sender receipt (separate from receiver's signature)
        // The sender receipt is built even when the server never confirmed completion. The final
        // log line reflects which case happened.
        _receipt = ReceiptBuilder.BuildSenderReceipt(
            _sessionId, Convert.ToBase64String(_preparedTransfer.FullHash),
            _preparedTransfer.Plan.TotalChunks,
            ecdsaKeyPair.PublicKey, ecdsaKeyPair.PrivateKey, _signer);

        // Hash manifest for the stored receipt
        var manifestHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(_preparedTransfer.Manifest.ToJson()))).ToLowerInvariant();

        // FullHash is stored as Base64 here, while the relay was given hex. ReceiverPubKey is the
        // peer's pairing key, or empty if none was stored, and ReceiptVerified checks the receipt
        // that was just signed.
        LastStoredReceipt = new StoredReceipt
        {
            TransferId = transferId,
            SessionId = _sessionId,
            FullHash = Convert.ToBase64String(_preparedTransfer.FullHash),
            ManifestHash = manifestHash,
            TotalChunks = _preparedTransfer.Plan.TotalChunks,
            TotalBytes = _preparedTransfer.Plan.TotalSize,
            SenderPubKey = Convert.ToBase64String(ecdsaKeyPair.PublicKey),
            ReceiverPubKey = _peerEcdsaPublicKey != null ? Convert.ToBase64String(_peerEcdsaPublicKey) : string.Empty,
            ReceiptSignature = _receipt.ReceiptSignature,
            CompletedAtUtc = _receipt.CompletedAtUtc.ToString("O"),
            ReceiptVerified = _receipt.VerifySignature(_signer),
            Role = TransferRole.Sender
        };

        // Both events are fired back to back and state is saved again, so storage ends in the
        // post-receipt state.
        FireAndNotify(TransferMachineEvent.VerificationPassed);
        FireAndNotify(TransferMachineEvent.ReceiptReceived);
        await PersistStateAsync(ct);

        // Subscribers get the receipt only after it has been persisted.
        ReceiptReceived?.Invoke(_receipt);

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "ALL_CHUNKS_SENT",
            Message = $"All {_preparedTransfer.Plan.TotalChunks} chunks sent{(transferComplete ? ", server confirmed complete" : "")}, sender receipt generated"
        });
    }

    // ═══════════════════════════════════════════════════════════════
    //  RECEIVER FLOW
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// The original filename reported by the relay (set after the manifest is received).
    /// </summary>
    public string? ReceivedFilename { get; private set; }

    /// <summary>
    /// Receiver: poll for manifest on rendezvous, then pull and verify all chunks.
    /// </summary>
    public async Task<ReceiptData> ReceiveTransferAsync(
        Stream outputStream,
        CancellationToken ct = default,
        int pollIntervalMs = 2000,
        int timeoutMs = 300_000)
    {
        // Requires a completed key exchange, and nothing is polled before that.
        if (_sessionKey == null)
        {
            throw new InvalidOperationException(
                $"Session not established (receiver). SessionId={_sessionId}, " +
                $"HasPairingSession={_pairingSession != null}, HasSenderInfo={_senderInfo != null}");
        }

        // Wait for sender to publish manifest
        ManifestExchangeInfo? manifestInfo = null;
        // timeoutMs bounds this manifest wait and, separately, each chunk's fetch wait below.
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMs);

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "WAITING_FOR_MANIFEST",
            Message = $"Polling for manifest on session {_sessionId[..8]}..."
        });

        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();

            // Null means the manifest is not published yet. The first non-null answer ends the
            // loop.
            manifestInfo = await _rendezvous.GetManifestAsync(_sessionId, ct);
            if (manifestInfo != null) break;

            await Task.Delay(pollIntervalMs, ct);
        }

        if (manifestInfo == null)
        {
            throw new TimeoutException("Timed out waiting for sender to publish manifest.");
        }

        // Set transfer_id from manifest info for chunk pulls
        _relay.SetTransferId(manifestInfo.TransferId);

        // Pull original filename from the relay
        try
        {
            // The filename is best-effort: any exception leaves ReceivedFilename null and the
            // transfer continues.
            ReceivedFilename = await _relay.GetOriginalFilenameAsync(ct);
        }
        catch { ReceivedFilename = null; }

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "MANIFEST_RECEIVED",
            Message = $"Manifest received, transfer {manifestInfo.TransferId[..8]}..."
        });

        // A null result from FromJson is treated as an invalid manifest.
        var manifest = ManifestData.FromJson(manifestInfo.ManifestJson)
            ?? throw new InvalidOperationException("Invalid manifest.");

        // Verify manifest signature
        if (!manifest.VerifySignature(_signer))
        {
            throw new InvalidOperationException("Manifest signature verification failed.");
        }

        // The manifest must be signed by the peer key exchanged during pairing
        if (!IsPeerSigningKey(manifest.SenderEcdsaPublicKey))
        {
            throw new InvalidOperationException("Manifest signer does not match the paired peer key.");
        }

        // Expected hashes indexed by chunk number. Invalid Base64 throws here, before any chunk is
        // fetched.
        var chunkHashes = manifest.ChunkHashes
            .Select(static h => Convert.FromBase64String(h))
            .ToArray();

        // Process chunks
        var engine = new TransferEngine(_crypto, _hasher, _signer, _log, _chunkSize);
        // The assembler keeps the expected hashes for the chunk writes and the final full-hash
        // check.
        var assembler = new Assembler(_hasher, chunkHashes);
        var nonceGen = new NonceGenerator(Convert.FromBase64String(manifest.BaseNonce));

        // Chunks are requested one at a time in index order, from 0 to TotalChunks - 1.
        for (var i = 0L; i < manifest.TotalChunks; i++)
        {
            ct.ThrowIfCancellationRequested();

            // Fetch chunk, retrying if not available yet
            byte[]? chunkData = null;
            var retries = 0;
            // Each chunk is retried at 500 ms intervals for up to timeoutMs, as long as the wait for
            // the manifest, so a sender still backing off (up to 30 s between pushes) is waited
            // for. Then the whole receive fails with a timeout. Chunks are fetched strictly in
            // order.
            while (chunkData == null)
            {
                // Null means the relay does not have this chunk yet.
                chunkData = await _relay.FetchChunkAsync(_sessionId, i, ct);
                if (chunkData == null)
                {
                    retries++;
                    // With the default 300_000 ms, the 600th empty fetch still waits, because 600
                    // * 500 = 300000 is not greater. The 601st throws, about 300 s per chunk.
                    if (retries * 500L > timeoutMs)
                    {
                        throw new TimeoutException($"Chunk {i} not available after {retries} retries.");
                    }
                    await Task.Delay(500, ct);
                }
            }

            // Parse encrypted chunk from data
            var encryptedChunk = ParseChunkData(chunkData, i);

            // Decrypt and verify
            var plainChunk = engine.DecryptAndVerifyChunk(
                encryptedChunk, _sessionKey, _sessionId, chunkHashes[i]);

            // Write to output
            await assembler.WriteChunkAsync(outputStream, i, manifest.ChunkSize, plainChunk, ct);

            // Release chunk data reference to help GC
            chunkData = null;
        }

        // Verify full hash
        var expectedFullHash = Convert.FromBase64String(manifest.FullHash);
        // outputStream is passed again for this check, so it must remain open and usable after the
        // last chunk write.
        if (!assembler.VerifyFullHash(outputStream, expectedFullHash))
        {
            throw new InvalidOperationException("Full hash verification failed.");
        }

        // Generate receipt
        var ecdsaKeyPair = _pairingSession?.EcdsaKeyPair ?? _senderInfo?.EcdsaKeyPair
            ?? throw new InvalidOperationException("No signing keys.");

        // The receipt is signed with this side's own ECDSA key, and the creator-side pair is
        // preferred if both exist.
        _receipt = ReceiptBuilder.Build(
            _sessionId,
            manifest.FullHash,
            manifest.TotalChunks,
            ecdsaKeyPair.PublicKey,
            ecdsaKeyPair.PrivateKey,
            _signer);

        // Prepare full receipt data for persistence

        var manifestHash = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(manifestInfo.ManifestJson))).ToLowerInvariant();

        // The manifest hash here is taken over the JSON exactly as received. SenderPubKey is the
        // manifest's signer, which IsPeerSigningKey already matched to the paired peer.
        LastStoredReceipt = new StoredReceipt
        {
            TransferId = manifestInfo.TransferId,
            SessionId = _sessionId,
            FullHash = manifest.FullHash,
            ManifestHash = manifestHash,
            TotalChunks = manifest.TotalChunks,
            TotalBytes = manifest.TotalBytes,
            SenderPubKey = manifest.SenderEcdsaPublicKey,
            ReceiverPubKey = _receipt.ReceiverEcdsaPublicKey,
            ReceiptSignature = _receipt.ReceiptSignature,
            CompletedAtUtc = _receipt.CompletedAtUtc.ToString("O"),
            ReceiptVerified = _receipt.VerifySignature(_signer),
            Role = TransferRole.Receiver
        };

        // Reached only after the full hash matched, so any earlier failure leaves the machine
        // before VerificationPassed.
        FireAndNotify(TransferMachineEvent.VerificationPassed);
        FireAndNotify(TransferMachineEvent.ReceiptReceived);

        ReceiptReceived?.Invoke(_receipt);

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "TRANSFER_COMPLETE",
            Message = $"Transfer verified and receipt generated: {manifest.TotalChunks} chunks"
        });

        // The same object has already been delivered through ReceiptReceived.
        return _receipt;
    }

    // ═══════════════════════════════════════════════════════════════
    //  PERSISTENCE / RESUME
    // ═══════════════════════════════════════════════════════════════

    public async Task PersistStateAsync(CancellationToken ct = default)
    {
        // Completed chunks are recorded as indexes 0 to CompletedChunks - 1, so a count of 3 gives
        // [0, 1, 2]. Without a prepared transfer, the chunk fields are empty, zero or null.
        var state = new TransferSessionState
        {
            MachineState = _stateMachine.CurrentState,
            SessionId = _sessionId,
            CompletedChunks = _preparedTransfer != null
                ? Enumerable.Range(0, (int)_preparedTransfer.Progress.CompletedChunks)
                    .Select(static i => (long)i).ToArray()
                : [],
            TotalChunks = _preparedTransfer?.Plan.TotalChunks ?? 0,
            BaseNonce = _preparedTransfer?.Manifest.BaseNonce,
            ManifestJson = _preparedTransfer?.Manifest.ToJson()
        };

        // The per-session key is the one TryResumeAsync reads for a given session id.
        await _storage.WriteAsync($"transfer-state:{_sessionId}", state.ToJson(), ct);
        // The start-up check for an interrupted transfer reads the latest state under this key.
        await _storage.WriteAsync("transfer_session_state", state.ToJson(), ct);
    }

    /// <summary>
    /// Restores only the session id and the state machine. Keys, the prepared transfer and progress
    /// are not reloaded, so sending or receiving still requires a freshly derived session key.
    /// </summary>
    public async Task<bool> TryResumeAsync(string sessionId, CancellationToken ct = default)
    {
        var json = await _storage.ReadAsync($"transfer-state:{sessionId}", ct);
        // A missing entry or unreadable JSON returns false without changing any field.
        if (json == null) return false;

        var state = TransferSessionState.FromJson(json);
        if (state == null) return false;

        _sessionId = state.SessionId;
        // A new machine replaces the current one, and no StateChanged is raised for the restored
        // state.
        _stateMachine = TransferStateMachine.FromPersistable(new PersistableState<TransferMachineState>
        {
            State = state.MachineState
        });

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Orchestrator",
            EventCode = "RESUME_LOADED",
            Message = $"Resumed state: {state.MachineState}, {state.CompletedChunks.Length}/{state.TotalChunks} chunks"
        });

        return true;
    }

    // ═══════════════════════════════════════════════════════════════
    //  HELPERS
    // ═══════════════════════════════════════════════════════════════

    /// <summary>Returns our own public keys (ECDH + ECDSA) for out-of-band exchange.</summary>
    public (byte[] EcdhPublicKey, byte[] EcdsaPublicKey) GetMyPublicKeys()
    {
        // The creator-side keys are returned first if both kinds exist on this instance.
        if (_pairingSession != null)
            return (_pairingSession.EcdhKeyPair.PublicKey, _pairingSession.EcdsaKeyPair.PublicKey);
        if (_senderInfo != null)
            return (_senderInfo.EcdhKeyPair.PublicKey, _senderInfo.EcdsaKeyPair.PublicKey);
        throw new InvalidOperationException("No keys generated yet.");
    }

    private bool IsPeerSigningKey(string? signerPublicKeyBase64)
    {
        // Before pairing, or when a manifest has no signer key, every manifest is rejected.
        if (_peerEcdsaPublicKey == null || string.IsNullOrEmpty(signerPublicKeyBase64))
            return false;

        try
        {
            var signerKey = Convert.FromBase64String(signerPublicKeyBase64);
            // Compares the raw key bytes in constant time; keys of different lengths compare
            // unequal.
            return CryptographicOperations.FixedTimeEquals(signerKey, _peerEcdsaPublicKey);
        }
        catch (FormatException)
        {
            // Bad Base64 counts as a mismatch rather than an exception.
            return false;
        }
    }

    private void FireAndNotify(TransferMachineEvent evt)
    {
        // Fire reports whether the event was accepted. A rejected event changes nothing and raises
        // no StateChanged.
        if (_stateMachine.Fire(evt))
            StateChanged?.Invoke(_stateMachine.CurrentState);
    }

    private void NotifyProgress()
    {
        // Does nothing until a send has prepared a transfer.
        if (_preparedTransfer?.Progress != null)
            ProgressChanged?.Invoke(_preparedTransfer.Progress);
    }

    /// <summary>
    /// Frame layout: 4-byte nonce length, nonce, 4-byte tag length, tag, then ciphertext with no
    /// length because it runs to the end.
    /// </summary>
    private static byte[] CombineChunkData(EncryptedChunk chunk)
    {
        using var ms = new MemoryStream();
        ms.Write(BitConverter.GetBytes(chunk.Nonce.Length));
        ms.Write(chunk.Nonce);
        ms.Write(BitConverter.GetBytes(chunk.Tag.Length));
        ms.Write(chunk.Tag);
        ms.Write(chunk.Ciphertext);
        return ms.ToArray();
    }

    /// <summary>
    /// Reverses CombineChunkData. The chunk index comes from the caller's fetch loop because the
    /// frame does not carry it.
    /// </summary>
    private static EncryptedChunk ParseChunkData(byte[] data, long chunkIndex)
    {
        using var ms = new MemoryStream(data);
        using var reader = new BinaryReader(ms);

        var nonceLen = reader.ReadInt32();
        var nonce = reader.ReadBytes(nonceLen);

        var tagLen = reader.ReadInt32();
        var tag = reader.ReadBytes(tagLen);

        // For example, a 12-byte nonce, a 16-byte tag and 1000 bytes of ciphertext make a
        // 1036-byte frame. After reading 4 + 12 + 4 + 16 = 36 bytes, cipherLen is 1036 - 36 =
        // 1000.
        var cipherLen = data.Length - (int)ms.Position;
        var ciphertext = reader.ReadBytes(cipherLen);

        return new EncryptedChunk
        {
            ChunkIndex = chunkIndex,
            Nonce = nonce,
            Tag = tag,
            Ciphertext = ciphertext
        };
    }
}
