/*
 * Turns a readable stream into encrypted, hash-checked chunks for sending, and reverses that for
 * one chunk on receipt. PrepareAsync plans the chunk layout and reads every chunk and its hash. It
 * builds a signed manifest carrying those hashes and the base nonce. It then encrypts each chunk
 * with a per-index nonce and AAD made from the session id and index. DecryptAndVerifyChunk
 * rebuilds that AAD, decrypts, and compares the plaintext hash with the expected one.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteNor.Core.Crypto;
using RalteNor.Core.Logging;
using RalteNor.Core.Protocol;

namespace RalteNor.Core.Transfer;

public sealed class TransferEngine
{
    private readonly ICryptoProvider _crypto;
    private readonly IHasher _hasher;
    private readonly ISigner _signer;
    private readonly ILogSink _log;
    private readonly int _chunkSize;

    /// <summary>
    /// chunkSize defaults to 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    public TransferEngine(
        ICryptoProvider crypto,
        IHasher hasher,
        ISigner signer,
        ILogSink log,
        int chunkSize = 8 * 1024 * 1024)
    {
        _crypto = crypto;
        _hasher = hasher;
        _signer = signer;
        _log = log;
        _chunkSize = chunkSize;
    }

    public async Task<PreparedTransfer> PrepareAsync(
        Stream source,
        string sessionId,
        byte[] sessionKey,
        byte[] senderEcdsaPublicKey,
        byte[] senderEcdsaPrivateKey,
        CancellationToken cancellationToken = default)
    {
        var chunker = new Chunker(_hasher);
        // source.Length is read up front, so the stream must support Length. Non-seekable streams
        // throw NotSupportedException here.
        var plan = chunker.CreatePlan(source.Length, _chunkSize);

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Transfer",
            EventCode = "TRANSFER_PREPARE",
            Message = $"Preparing transfer: {plan.TotalChunks} chunks, {plan.TotalSize} bytes"
        });

        // readResult holds the plaintext of every chunk at once, which the encryption loop below
        // indexes by chunk number.
        var readResult = await chunker.ReadAllChunksAsync(source, plan, cancellationToken);

        var nonceGen = new NonceGenerator();
        var manifest = ManifestBuilder.Build(
            sessionId, plan,
            readResult.FullHash, readResult.ChunkHashes, nonceGen.BaseNonce,
            senderEcdsaPublicKey, senderEcdsaPrivateKey, _signer);

        var encryptedChunks = new EncryptedChunk[plan.TotalChunks];
        for (long i = 0; i < plan.TotalChunks; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var chunkNonce = nonceGen.GenerateForChunk(i);
            // The AAD binds each ciphertext to this session and its position, e.g. "abc:3" for
            // chunk 3 of session "abc". DecryptAndVerifyChunk builds the identical string; under
            // AES-GCM a ciphertext moved to another index or session will not authenticate.
            var aad = Encoding.UTF8.GetBytes($"{sessionId}:{i}");

            // This cast requires _crypto to be a CryptoProviderAesGcm. Any other ICryptoProvider
            // throws InvalidCastException here.
            var encrypted = ((CryptoProviderAesGcm)_crypto).EncryptWithNonce(
                readResult.Chunks[i], sessionKey, chunkNonce, aad);

            encryptedChunks[i] = new EncryptedChunk
            {
                ChunkIndex = i,
                Ciphertext = encrypted.Ciphertext,
                Nonce = encrypted.Nonce,
                Tag = encrypted.Tag
            };
        }

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Transfer",
            EventCode = "TRANSFER_PREPARED",
            Message = $"Transfer prepared: {plan.TotalChunks} chunks encrypted"
        });

        return new PreparedTransfer
        {
            Plan = plan,
            Manifest = manifest,
            EncryptedChunks = encryptedChunks,
            ChunkHashes = readResult.ChunkHashes,
            FullHash = readResult.FullHash,
            Progress = new TransferProgress
            {
                TotalChunks = plan.TotalChunks,
                TotalBytes = plan.TotalSize,
                State = TransferState.Idle
            }
        };
    }

    public byte[] DecryptAndVerifyChunk(
        EncryptedChunk encryptedChunk,
        byte[] sessionKey,
        string sessionId,
        byte[] expectedChunkHash)
    {
        var aad = Encoding.UTF8.GetBytes($"{sessionId}:{encryptedChunk.ChunkIndex}");

        var plaintext = _crypto.Decrypt(
            encryptedChunk.Ciphertext,
            encryptedChunk.Nonce,
            encryptedChunk.Tag,
            sessionKey,
            aad);

        // Beyond the authenticated decryption, the plaintext hash must byte-for-byte equal the
        // caller's expected hash for this chunk.
        var computedHash = _hasher.Hash(plaintext);
        if (!computedHash.AsSpan().SequenceEqual(expectedChunkHash))
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "Transfer",
                EventCode = "CHUNK_HASH_MISMATCH",
                Message = $"Chunk {encryptedChunk.ChunkIndex} hash mismatch after decryption",
                ErrorCode = "TRANSFER_ERR_001"
            });
            // A mismatch is logged and then thrown, so callers handling a bad chunk must catch
            // InvalidOperationException.
            throw new InvalidOperationException($"Chunk {encryptedChunk.ChunkIndex} hash verification failed.");
        }

        return plaintext;
    }
}

public sealed class PreparedTransfer
{
    public required TransferPlan Plan { get; init; }
    public required ManifestData Manifest { get; init; }
    public required EncryptedChunk[] EncryptedChunks { get; init; }
    public required byte[][] ChunkHashes { get; init; }
    public required byte[] FullHash { get; init; }
    public required TransferProgress Progress { get; init; }
}

public sealed class EncryptedChunk
{
    public long ChunkIndex { get; init; }
    public required byte[] Ciphertext { get; init; }
    public required byte[] Nonce { get; init; }
    public required byte[] Tag { get; init; }

    /// <summary>
    /// Byte arrays become Base64 strings for the wire message. FromMessage reverses this and throws
    /// FormatException on malformed Base64.
    /// </summary>
    public ChunkDataMessage ToMessage(string sessionId) => new()
    {
        SessionId = sessionId,
        ChunkIndex = ChunkIndex,
        Ciphertext = Convert.ToBase64String(Ciphertext),
        Nonce = Convert.ToBase64String(Nonce),
        Tag = Convert.ToBase64String(Tag)
    };

    public static EncryptedChunk FromMessage(ChunkDataMessage msg) => new()
    {
        ChunkIndex = msg.ChunkIndex,
        Ciphertext = Convert.FromBase64String(msg.Ciphertext),
        Nonce = Convert.FromBase64String(msg.Nonce),
        Tag = Convert.FromBase64String(msg.Tag)
    };
}
