/*
 * Statuses for proof-time anchoring and for deferred work. The provider contract anchors a
 * request, verifies a response and tests its connection.
 */
namespace RalteNor.Core.ProofTime;

public enum ProofTimeStatus
{
    Ok,
    Unavailable,
    SignatureInvalid,
    HashMismatch,
    Deferred,
    Error,
    DeferredPending,
    QueueFull
}

public enum DeferredStatus
{
    Pending,
    Completed,
    Failed
}

public interface IProofTimeProvider
{
    string ProviderName { get; }
    Task<ProofTimeResponse> AnchorAsync(ProofTimeRequest request, CancellationToken ct = default);
    bool VerifyResponse(ProofTimeResponse response);
    Task<bool> TestConnectionAsync(CancellationToken ct = default);
}
