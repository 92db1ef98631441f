namespace RalteNor.Core.StateMachine;

/// <summary>
/// States of the transfer state machine; Completed, Failed and Cancelled end a transfer.
/// </summary>
public enum TransferMachineState
{
    Idle,
    WaitingForPair,
    Paired,
    SessionReady,
    SendingManifest,
    Transferring,
    WaitingForAck,
    Paused,
    Resuming,
    Verifying,
    ReceiptReceived,
    Completed,
    Failed,
    Cancelled
}
