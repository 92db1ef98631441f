/*
 * Audit event names across a transfer's life, kept as string constants whose values equal their
 * names. They run from session creation and peer confirmation, through relay upload, receipt
 * signing and proof-time anchoring or deferral, to proof export.
 */
namespace RalteNor.Core.Audit;

public static class AuditEventTypes
{
    public const string SessionCreated = "SessionCreated";
    public const string PeerConfirmed = "PeerConfirmed";
    public const string TransferStarted = "TransferStarted";
    public const string ReceiverOfflineDetected = "ReceiverOfflineDetected";
    public const string RelayUploadCompleted = "RelayUploadCompleted";
    public const string TransferCompleted = "TransferCompleted";
    public const string ManifestVerified = "ManifestVerified";
    public const string ReceiptSigned = "ReceiptSigned";
    public const string ProofTimeAnchored = "ProofTimeAnchored";
    public const string ProofTimeDeferred = "ProofTimeDeferred";
    public const string ExportedProof = "ExportedProof";
}
