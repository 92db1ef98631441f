/*
 * Events that drive the transfer state machine, from session creation and pairing through manifest
 * and chunk exchange, offline and resume handling, and verification and receipt, to error and
 * reset.
 */
namespace RalteNor.Core.StateMachine;

public enum TransferMachineEvent
{
    CreateSession,
    JoinSession,
    PeerConnected,
    SessionEstablished,
    SendManifest,
    ManifestAcked,
    SendChunk,
    ChunkAcked,
    AllChunksSent,
    PeerOffline,
    PeerOnline,
    ResumeRequested,
    ResumeAccepted,
    VerificationPassed,
    ReceiptReceived,
    Error,
    Reset
}
