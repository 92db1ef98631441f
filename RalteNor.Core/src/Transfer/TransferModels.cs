/*
 * Connection modes and an eight-value transfer state, kept separate from the state machine's own
 * states.
 */
using RalteNor.Core.StateMachine;

namespace RalteNor.Core.Transfer;

public enum ConnectionMode { Direct, Relay, Offline }
public enum TransferState { Idle, Connecting, Transferring, Paused, Resuming, Verifying, Completed, Failed }
