/*
 * Kinds of transfer journal entry: start, chunk sends and acknowledgements, retries, receiver
 * availability, manifest, verification, receipt, circuit breaker changes, failure, completion and
 * resume.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Reliability;

public enum JournalEventType
{
    TransferStarted,
    ChunkSent,
    ChunkAcked,
    RetryScheduled,
    ReceiverOffline,
    ReceiverOnline,
    ProofTimeQueued,
    ManifestSent,
    ManifestAcked,
    AllChunksSent,
    VerificationPassed,
    ReceiptReceived,
    TransferFailed,
    TransferCompleted,
    CircuitBreakerTripped,
    CircuitBreakerReset,
    ResumeStarted
}
