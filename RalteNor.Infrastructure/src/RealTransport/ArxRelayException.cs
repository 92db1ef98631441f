/*
 * Carries a relay error code, whether a retry may help and an optional server-suggested delay in
 * seconds; RealRelayClient's retry loop reads all three to decide whether to wait and for how
 * long.
 */
namespace RalteNor.Infrastructure.RealTransport;

public sealed class ArxRelayException : Exception
{
    public string ErrorCode { get; }
    public bool Retryable { get; }
    public int? RetryAfterSeconds { get; }
    public string? ValidationDetails { get; }

    public ArxRelayException(
        string errorCode,
        string message,
        bool retryable = false,
        int? retryAfterSeconds = null)
        : base(message)
    {
        ErrorCode = errorCode;
        Retryable = retryable;
        RetryAfterSeconds = retryAfterSeconds;
    }
}
