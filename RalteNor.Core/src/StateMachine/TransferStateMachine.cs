namespace RalteNor.Core.StateMachine;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Generic interface for a state machine that can transition between states
/// by firing triggers, and can be snapshotted for persistence.
/// </summary>
/// <typeparam name="TState">The enum type representing states.</typeparam>
/// <typeparam name="TTrigger">The enum type representing triggers.</typeparam>
public interface IStateMachine<TState, TTrigger>
    where TState : Enum
    where TTrigger : Enum
{
    /// <summary>
    /// Gets the current state of the machine.
    /// </summary>
    TState CurrentState { get; }

    /// <summary>
    /// Fires a trigger to attempt a state transition.
    /// </summary>
    /// <param name="trigger">The trigger to fire.</param>
    /// <returns><c>true</c> if the transition was valid; <c>false</c> otherwise.</returns>
    bool Fire(TTrigger trigger);

    /// <summary>
    /// Checks whether a given trigger is permitted in the current state.
    /// </summary>
    /// <param name="trigger">The trigger to test.</param>
    /// <returns><c>true</c> if the trigger can be fired; <c>false</c> otherwise.</returns>
    bool CanFire(TTrigger trigger);

    /// <summary>
    /// Gets the set of triggers that are valid from the current state.
    /// </summary>
    IReadOnlySet<TTrigger> PermittedTriggers { get; }

    /// <summary>
    /// Serialises the current state for persistence.
    /// </summary>
    /// <returns>A persistable snapshot.</returns>
    PersistableState<TState> ToPersistable();
}

/// <summary>
/// A serialisable snapshot of a state machine's state, including the state value
/// and a timestamp recording when the state was entered.
/// </summary>
/// <typeparam name="TState">The type representing states.</typeparam>
public sealed class PersistableState<TState>
{
    /// <summary>
    /// Gets the current state value.
    /// </summary>
    [JsonPropertyName("state")]
    public TState State { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when this state was entered.
    /// </summary>
    [JsonPropertyName("stateEnteredAt")]
    public DateTimeOffset StateEnteredAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets the schema version of this persisted state (for forward compatibility).
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;
}

/// <summary>
/// Concrete state machine for the A2A file transfer lifecycle.
/// Encapsulates all legal states and transitions in a single, testable class.
/// </summary>
public sealed class TransferStateMachine : IStateMachine<TransferMachineState, TransferMachineEvent>
{
    /// <summary>
    /// This field is read and written only inside _lock.
    /// </summary>
    private TransferMachineState _currentState;
    /// <summary>
    /// The table is built once per instance and never changed afterwards.
    /// </summary>
    private readonly Dictionary<(TransferMachineState State, TransferMachineEvent Event), TransferMachineState> _transitions;
    private readonly object _lock = new();

    /// <summary>
    /// Initialises a new instance of the <see cref="TransferStateMachine"/> class.
    /// </summary>
    /// <param name="initialState">The starting state. Defaults to <see cref="TransferMachineState.Idle"/>.</param>
    public TransferStateMachine(TransferMachineState initialState = TransferMachineState.Idle)
    {
        // Any state is accepted here, including Failed or Completed, which only Reset can leave.
        _currentState = initialState;
        _transitions = BuildTransitionTable();
    }

    /// <inheritdoc />
    public TransferMachineState CurrentState
    {
        // The lock keeps reads consistent with Fire, but the value can change as soon as it is
        // returned; use Fire's result rather than reading CurrentState and then firing.
        get { lock (_lock) { return _currentState; } }
    }

    /// <inheritdoc />
    public bool Fire(TransferMachineEvent trigger)
    {
        // The lookup and the write happen under one lock, so two threads firing at once cannot
        // both act on the same old state.
        lock (_lock)
        {
            var key = (_currentState, trigger);
            // An unknown pair leaves the state untouched and reports false instead of throwing, so
            // callers must check the result to notice an illegal event such as ChunkAcked while
            // Paused.
            if (_transitions.TryGetValue(key, out var next))
            {
                _currentState = next;
                return true;
            }
            return false;
        }
    }

    /// <inheritdoc />
    public bool CanFire(TransferMachineEvent trigger)
    {
        lock (_lock)
        {
            return _transitions.ContainsKey((_currentState, trigger));
        }
    }

    /// <inheritdoc />
    public IReadOnlySet<TransferMachineEvent> PermittedTriggers
    {
        get
        {
            lock (_lock)
            {
                // A fresh set is built on each call, so the caller gets a snapshot that will not
                // follow later transitions. From Transferring it holds SendChunk, AllChunksSent,
                // PeerOffline and Error.
                var triggers = new HashSet<TransferMachineEvent>();
                // This scans the whole table, so its cost grows with the number of transitions
                // rather than with the triggers of one state.
                foreach (var key in _transitions.Keys)
                {
                    if (key.State == _currentState)
                        triggers.Add(key.Event);
                }
                return triggers;
            }
        }
    }

    /// <inheritdoc />
    public PersistableState<TransferMachineState> ToPersistable()
    {
        lock (_lock)
        {
            // StateEnteredAt is stamped with the time of the snapshot, not the time the phase was
            // entered, so a machine sitting in Paused for an hour still reports "now".
            return new PersistableState<TransferMachineState>
            {
                State = _currentState,
                StateEnteredAt = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Restores a state machine from a previously persisted snapshot.
    /// </summary>
    /// <param name="persisted">The persisted state to restore from.</param>
    /// <returns>A new <see cref="TransferStateMachine"/> in the restored state.</returns>
    public static TransferStateMachine FromPersistable(PersistableState<TransferMachineState> persisted)
    {
        // Only the phase is restored; StateEnteredAt and Version are ignored, and every other
        // session detail must be carried separately, as TransferSessionState does.
        return new TransferStateMachine(persisted.State);
    }

    /// <summary>
    /// Each (state, event) pair maps to exactly one next state; a duplicate key in this initializer
    /// would throw at construction, because the indexer form overwrites silently but the pair must
    /// stay unique for Fire to be deterministic. Any pair absent here is rejected by Fire and
    /// CanFire.
    /// </summary>
    private static Dictionary<(TransferMachineState, TransferMachineEvent), TransferMachineState> BuildTransitionTable()
    {
        return new Dictionary<(TransferMachineState, TransferMachineEvent), TransferMachineState>
        {
            // Idle transitions
            [(TransferMachineState.Idle, TransferMachineEvent.CreateSession)]   = TransferMachineState.WaitingForPair,
            [(TransferMachineState.Idle, TransferMachineEvent.JoinSession)]     = TransferMachineState.WaitingForPair,

            // Pairing
            [(TransferMachineState.WaitingForPair, TransferMachineEvent.PeerConnected)] = TransferMachineState.Paired,
            [(TransferMachineState.Paired, TransferMachineEvent.SessionEstablished)]    = TransferMachineState.SessionReady,

            // Transfer start
            [(TransferMachineState.SessionReady, TransferMachineEvent.SendManifest)]    = TransferMachineState.SendingManifest,
            [(TransferMachineState.SendingManifest, TransferMachineEvent.ManifestAcked)] = TransferMachineState.Transferring,

            // Chunk transfer
            [(TransferMachineState.Transferring, TransferMachineEvent.SendChunk)]       = TransferMachineState.WaitingForAck,
            [(TransferMachineState.WaitingForAck, TransferMachineEvent.ChunkAcked)]      = TransferMachineState.Transferring,

            // Completion
            [(TransferMachineState.Transferring, TransferMachineEvent.AllChunksSent)]    = TransferMachineState.Verifying,

            // Pause/resume
            [(TransferMachineState.Transferring, TransferMachineEvent.PeerOffline)]      = TransferMachineState.Paused,
            [(TransferMachineState.WaitingForAck, TransferMachineEvent.PeerOffline)]     = TransferMachineState.Paused,
            [(TransferMachineState.Paused, TransferMachineEvent.PeerOnline)]             = TransferMachineState.Resuming,
            [(TransferMachineState.Paused, TransferMachineEvent.ResumeRequested)]        = TransferMachineState.Resuming,
            [(TransferMachineState.Resuming, TransferMachineEvent.ResumeAccepted)]       = TransferMachineState.Transferring,

            // Verification
            [(TransferMachineState.Verifying, TransferMachineEvent.VerificationPassed)]  = TransferMachineState.ReceiptReceived,
            [(TransferMachineState.ReceiptReceived, TransferMachineEvent.ReceiptReceived)] = TransferMachineState.Completed,

            // Error → Failed from any non-terminal state
            [(TransferMachineState.WaitingForPair, TransferMachineEvent.Error)]    = TransferMachineState.Failed,
            [(TransferMachineState.Paired, TransferMachineEvent.Error)]             = TransferMachineState.Failed,
            [(TransferMachineState.SessionReady, TransferMachineEvent.Error)]       = TransferMachineState.Failed,
            [(TransferMachineState.SendingManifest, TransferMachineEvent.Error)]    = TransferMachineState.Failed,
            [(TransferMachineState.Transferring, TransferMachineEvent.Error)]       = TransferMachineState.Failed,
            [(TransferMachineState.WaitingForAck, TransferMachineEvent.Error)]      = TransferMachineState.Failed,
            [(TransferMachineState.Paused, TransferMachineEvent.Error)]             = TransferMachineState.Failed,
            [(TransferMachineState.Resuming, TransferMachineEvent.Error)]           = TransferMachineState.Failed,
            [(TransferMachineState.Verifying, TransferMachineEvent.Error)]          = TransferMachineState.Failed,
            [(TransferMachineState.ReceiptReceived, TransferMachineEvent.Error)]    = TransferMachineState.Failed,

            // Reset → Idle from terminal states
            [(TransferMachineState.Completed, TransferMachineEvent.Reset)]          = TransferMachineState.Idle,
            [(TransferMachineState.Failed, TransferMachineEvent.Reset)]             = TransferMachineState.Idle,
        };
    }
}

/// <summary>
/// Serialised transfer session context for state machine persistence.
/// Captures the machine's phase plus all derived properties needed to restore
/// automatically on app launch without requiring the user to rescan the QR.
/// </summary>
public sealed class TransferSessionState
{
    /// <summary>
    /// Gets the opaque session identifier that links the sender and receiver to the same transfer.
    /// </summary>
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the state machine phase at the time of persistence.
    /// </summary>
    [JsonPropertyName("machineState")]
    [JsonConverter(typeof(JsonStringEnumConverter<TransferMachineState>))]
    public TransferMachineState MachineState { get; init; }

    /// <summary>
    /// Gets the total number of chunks in the transfer, derived from the manifest.
    /// </summary>
    [JsonPropertyName("totalChunks")]
    public long TotalChunks { get; init; }

    /// <summary>
    /// Gets the 12-byte base nonce used for deterministic per-chunk nonce derivation,
    /// stored as a lowercase hexadecimal string. Eliminates the need to re-derive or
    /// solicit it from the peer on resume.
    /// </summary>
    [JsonPropertyName("baseNonce")]
    public string? BaseNonce { get; init; }

    /// <summary>
    /// Gets the verbatim UTF-8 JSON string of the <see cref="TransferManifest"/>,
    /// stored as a string to guarantee exact Merkle root reproduction — any reserialisation
    /// of the manifest could alter field ordering or whitespace and change the root hash.
    /// </summary>
    [JsonPropertyName("manifestJson")]
    public string? ManifestJson { get; init; }

    /// <summary>
    /// Gets the indices of chunks that have been acknowledged by the peer (ACK received).
    /// On resume these are seeded directly into the transfer engine so already-completed
    /// chunks are skipped rather than retransmitted.
    /// </summary>
    [JsonPropertyName("completedChunks")]
    public long[] CompletedChunks { get; init; } = [];

    /// <summary>
    /// Gets the timestamp when this state was last saved.
    /// </summary>
    [JsonPropertyName("savedAt")]
    public DateTimeOffset SavedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Serialises this instance to a JSON string using the source-generated context
    /// for Native AOT compatibility.
    /// </summary>
    /// <returns>A JSON representation of the session state.</returns>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, TransferSessionStateContext.Default.TransferSessionState);

    /// <summary>
    /// Deserialises a JSON string into a <see cref="TransferSessionState"/> instance
    /// using the source-generated context for Native AOT compatibility.
    /// </summary>
    /// <param name="json">The JSON string to deserialise.</param>
    /// <returns>The deserialised session state, or <c>null</c> if deserialisation fails.</returns>
    public static TransferSessionState? FromJson(string json) => System.Text.Json.JsonSerializer.Deserialize(json, TransferSessionStateContext.Default.TransferSessionState);
}

[JsonSerializable(typeof(TransferSessionState))]
internal partial class TransferSessionStateContext : JsonSerializerContext
{
}
