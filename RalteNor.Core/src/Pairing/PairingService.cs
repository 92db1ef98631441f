using RalteNor.Core.Crypto;
using RalteNor.Core.Logging;

namespace RalteNor.Core.Pairing;

/// <summary>
/// Manages pairing sessions between sender and receiver:
/// session creation, key generation and session key derivation.
/// </summary>
public sealed class PairingService
{
    private readonly IKeyAgreement _keyAgreement;
    private readonly ILogSink _log;
    private readonly int _codeTtlSeconds;

    /// <summary>
    /// Create a pairing service.
    /// </summary>
    /// <param name="keyAgreement">Platform key agreement implementation.</param>
    /// <param name="log">Log sink for structured pairing events.</param>
    /// <param name="codeLength">Pairing code length (not used by this service).</param>
    /// <param name="codeTtlSeconds">Seconds until the pairing session expires (default: 600 = 10 min).</param>
    public PairingService(IKeyAgreement keyAgreement, ILogSink log, int codeLength = 6, int codeTtlSeconds = 600)
    {
        _keyAgreement = keyAgreement;
        _log = log;
        _codeTtlSeconds = codeTtlSeconds;
    }

    /// <summary>
    /// Create a new pairing session: generate a fresh ECDH keypair + ECDSA signing keypair.
    /// The session's pairing code is left empty.
    /// </summary>
    public PairingSession CreateSession()
    {
        // The ID is the first 16 hex characters of a GUID, and only the first 8 appear in the log.
        var sessionId = Guid.NewGuid().ToString("N")[..16];

        // Each session gets a new key-agreement pair and a new signing pair; no keys are reused
        // across sessions.
        var ecdhKeyPair = _keyAgreement.GenerateKeyPair();
        var ecdsaKeyPair = SignerEcdsa.GenerateSigningKeyPair();

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Pairing",
            EventCode = "SESSION_CREATED",
            Message = $"Pairing session created: {sessionId[..8]}...",
        });

        return new PairingSession
        {
            SessionId = sessionId,
            PairingCode = string.Empty,
            EcdhKeyPair = ecdhKeyPair,
            EcdsaKeyPair = ecdsaKeyPair,
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(_codeTtlSeconds),
        };
    }

    /// <summary>
    /// Generate sender's half of the key exchange.
    /// </summary>
    public SenderPairingInfo PrepareSenderKeys()
    {
        // The sender's pairs are generated independently of any session and are not stored by this
        // service.
        var ecdhKeyPair = _keyAgreement.GenerateKeyPair();
        var ecdsaKeyPair = SignerEcdsa.GenerateSigningKeyPair();
        return new SenderPairingInfo
        {
            EcdhKeyPair = ecdhKeyPair,
            EcdsaKeyPair = ecdsaKeyPair,
        };
    }

    /// <summary>
    /// Complete ECDH with peer's public key to derive session key.
    /// </summary>
    public byte[] DeriveSessionKey(byte[] myPrivateKey, byte[] peerPublicKey, string sessionId)
    {
        var shared = _keyAgreement.DeriveSharedSecret(myPrivateKey, peerPublicKey);
        // The session ID is fed into derivation, so the same shared secret yields different keys
        // in different sessions.
        return KeyAgreementEcdh.DeriveSessionKey(shared, sessionId);
    }

    /// <summary>
    /// A session counts as expired at its exact expiry instant, not only after it.
    /// </summary>
    public static bool IsExpired(PairingSession session) =>
        DateTimeOffset.UtcNow >= session.ExpiresAt;
}

/// <summary>
/// State of an in-progress pairing session.
/// </summary>
public sealed class PairingSession
{
    /// <summary>Unique session identifier (GUID-based).</summary>
    public required string SessionId { get; init; }

    /// <summary>Human-readable pairing code.</summary>
    public required string PairingCode { get; init; }

    /// <summary>This device's ECDH keypair for key agreement.</summary>
    public required CryptoKeyPair EcdhKeyPair { get; init; }

    /// <summary>This device's ECDSA signing keypair.</summary>
    public required CryptoKeyPair EcdsaKeyPair { get; init; }

    /// <summary>When this session was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>When this session expires.</summary>
    public DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>Keypairs prepared by the sender for key exchange.</summary>
public sealed class SenderPairingInfo
{
    /// <summary>Sender's ECDH keypair (for shared secret derivation).</summary>
    public required CryptoKeyPair EcdhKeyPair { get; init; }

    /// <summary>Sender's ECDSA signing keypair.</summary>
    public required CryptoKeyPair EcdsaKeyPair { get; init; }
}
