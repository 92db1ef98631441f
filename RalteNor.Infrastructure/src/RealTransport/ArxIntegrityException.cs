/*
 * Signals that a downloaded chunk's SHA-256 hash differs from the relay's X-Chunk-Hash header.
 */
namespace RalteNor.Infrastructure.RealTransport;

public sealed class ArxIntegrityException : Exception
{
    public ArxIntegrityException(string message)
        : base(message) { }
}
