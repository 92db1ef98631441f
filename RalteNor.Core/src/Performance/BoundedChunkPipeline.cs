using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using RalteNor.Core.Crypto;
using RalteNor.Core.Logging;
using RalteNor.Core.Transfer;

namespace RalteNor.Core.Performance;

/// <summary>
/// Bounded-channel multi-stage pipeline: read → encrypt → upload.
///
/// Each stage is bounded by a fixed-capacity channel with BoundedChannelFullMode.Wait,
/// ensuring backpressure: the reader only reads as fast as the encryptor and uploader
/// can consume. Memory never exceeds the sum of channel capacities + in-flight items.
///
/// This protects the client from memory blowups on large files by ensuring only
/// a bounded number of chunks are ever in memory simultaneously.
/// </summary>
public sealed class BoundedChunkPipeline
{
    private readonly ILogSink _log;
    private readonly int _boundedCapacity;

    public BoundedChunkPipeline(ILogSink log, int boundedCapacity = 4)
    {
        _log = log;
        // Capacity is at least 1 per channel; at most capacity chunks wait in each channel, plus
        // one held by each stage.
        _boundedCapacity = Math.Max(1, boundedCapacity);
    }

    /// <summary>
    /// Process a stream through the read → encrypt → upload pipeline.
    /// Each stage runs as a separate task with its own bounded channel.
    /// 
    /// Backpressure is automatic: if the uploader is slow, the encryptor blocks,
    /// which in turn blocks the reader — preventing memory overflow.
    /// </summary>
    public async Task RunAsync(
        PipelineConfig config,
        CancellationToken ct = default)
    {
        // Channel 1: read → encrypt (bounded)
        var readToEncrypt = Channel.CreateBounded<ChunkItem>(
            new BoundedChannelOptions(_boundedCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleWriter = true,
                SingleReader = false,
            });

        // Channel 2: encrypt → upload (bounded)
        var encryptToUpload = Channel.CreateBounded<EncryptedChunkItem>(
            new BoundedChannelOptions(_boundedCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleWriter = false,
                SingleReader = false,
            });

        // Stage 1: Read
        var readTask = Task.Run(async () =>
        {
            // The finally block completes the writer even on failure or cancellation, so the
            // encrypt stage's loop ends instead of waiting forever. TryComplete, because a failed
            // encrypt stage may have closed this channel already.
            try
            {
                var chunker = new Chunker(config.Hasher);
                for (long i = 0; i < config.Plan.TotalChunks; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    // Chunks already acknowledged are skipped, so a resumed transfer reads and
                    // sends only the rest.
                    if (config.AckedChunks?.Contains(i) == true)
                        continue;

                    var data = await chunker.ReadChunkAsync(config.Source, i, config.Plan.ChunkSize, ct);
                    var hash = config.Hasher.Hash(data);

                    await readToEncrypt.Writer.WriteAsync(
                        new ChunkItem { ChunkIndex = i, Data = data, Hash = hash }, ct);
                }
            }
            finally
            {
                readToEncrypt.Writer.TryComplete();
            }
        }, ct);

        // Stage 2: Encrypt
        var encryptTask = Task.Run(async () =>
        {
            try
            {
                await foreach (var item in readToEncrypt.Reader.ReadAllAsync(ct))
                {
                    // The nonce comes from the chunk index, and the AAD binds each ciphertext to
                    // this session and its position.
                    var nonce = config.NonceGenerator.GenerateForChunk(item.ChunkIndex);
                    var aad = System.Text.Encoding.UTF8.GetBytes($"{config.SessionId}:{item.ChunkIndex}");
                    // The cast requires the configured provider to be CryptoProviderAesGcm; any
                    // other provider throws InvalidCastException here.
                    var result = ((CryptoProviderAesGcm)config.Crypto)
                        .EncryptWithNonce(item.Data, config.SessionKey, nonce, aad);

                    await encryptToUpload.Writer.WriteAsync(new EncryptedChunkItem
                    {
                        ChunkIndex = item.ChunkIndex,
                        Ciphertext = result.Ciphertext,
                        Nonce = result.Nonce,
                        Tag = result.Tag,
                        PlaintextHash = item.Hash,
                    }, ct);
                }
            }
            catch
            {
                // Closing the read channel wakes a read stage blocked on it, so it stops too.
                readToEncrypt.Writer.TryComplete();
                throw;
            }
            finally
            {
                // Completing this writer lets the upload loop finish once every encrypted chunk is
                // drained.
                encryptToUpload.Writer.TryComplete();
            }
        }, ct);

        // Stage 3: Upload — caller provides the upload delegate
        var uploadTask = Task.Run(async () =>
        {
            // Upload calls run one after another in this single loop, not in parallel.
            try
            {
                await foreach (var item in encryptToUpload.Reader.ReadAllAsync(ct))
                {
                    await config.UploadFunc(item, ct);
                    _log.Write(new LogEvent
                    {
                        Level = LogLevel.FullDebug,
                        Module = "Performance",
                        EventCode = "CHUNK_PIPELINE_UPLOADED",
                        Message = $"Chunk {item.ChunkIndex} uploaded via pipeline",
                    });
                }
            }
            catch
            {
                // Closing the encrypt channel wakes an encrypt stage blocked on it, which in turn
                // closes the read channel.
                encryptToUpload.Writer.TryComplete();
                throw;
            }
        }, ct);

        // A failed stage closes the channel feeding it, so the earlier stages stop with
        // ChannelClosedException. Task.WhenAll reports faults in the order they happen, so once all
        // stages have ended they are awaited from the last to the first: the failed stage comes
        // before the ones it stopped and its own exception is the one rethrown.
        await Task.WhenAll(uploadTask, encryptTask, readTask).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        await uploadTask;
        await encryptTask;
        await readTask;

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Performance",
            EventCode = "PIPELINE_COMPLETE",
            Message = $"Pipeline completed: {config.Plan.TotalChunks} chunks",
        });
    }

    /// <summary>
    /// Stream-hash a file without loading the full content into memory.
    /// Uses bounded reads + incremental hashing in a single pass.
    /// </summary>
    public async Task<StreamingHashResult> ComputeHashesAsync(
        Stream source,
        TransferPlan plan,
        IHasher hasher,
        CancellationToken ct = default)
    {
        // One hash slot is allocated per chunk, so only the plaintext of the current chunk is held
        // in memory.
        var chunkHashes = new byte[plan.TotalChunks][];
        var chunker = new Chunker(hasher);
        using var fullHasher = hasher.CreateIncremental();

        for (long i = 0; i < plan.TotalChunks; i++)
        {
            ct.ThrowIfCancellationRequested();

            var data = await chunker.ReadChunkAsync(source, i, plan.ChunkSize, ct);
            chunkHashes[i] = hasher.Hash(data);
            // The same bytes feed both the per-chunk hash and the full-file hash, so the source is
            // read only once.
            fullHasher.Append(data);
        }

        return new StreamingHashResult
        {
            ChunkHashes = chunkHashes,
            FullHash = fullHasher.Finalize(),
        };
    }
}

/// <summary>
/// Configuration for the chunk pipeline.
/// </summary>
public sealed class PipelineConfig
{
    public required Stream Source { get; init; }
    public required TransferPlan Plan { get; init; }
    public required string SessionId { get; init; }
    public required byte[] SessionKey { get; init; }
    public required ICryptoProvider Crypto { get; init; }
    public required IHasher Hasher { get; init; }
    public required Crypto.NonceGenerator NonceGenerator { get; init; }
    public required Func<EncryptedChunkItem, CancellationToken, Task> UploadFunc { get; init; }
    public HashSet<long>? AckedChunks { get; init; }
}

/// <summary>
/// Internal pipeline items.
/// </summary>
public sealed class ChunkItem
{
    public long ChunkIndex { get; init; }
    public required byte[] Data { get; init; }
    public required byte[] Hash { get; init; }
}

public sealed class EncryptedChunkItem
{
    public long ChunkIndex { get; init; }
    public required byte[] Ciphertext { get; init; }
    public required byte[] Nonce { get; init; }
    public required byte[] Tag { get; init; }
    public required byte[] PlaintextHash { get; init; }
}

/// <summary>
/// Result of streaming hash computation: per-chunk hashes + full-file hash.
/// </summary>
public sealed class StreamingHashResult
{
    /// <summary>Per-chunk plaintext hashes.</summary>
    public required byte[][] ChunkHashes { get; init; }

    /// <summary>Streaming full-file hash.</summary>
    public required byte[] FullHash { get; init; }
}
