/*
 * Unit tests for the pieces a transfer is built from. They cover AES-GCM sealing, ECDSA signing,
 * ECDH session keys from PairingService, the signed manifest and the chunk checks of
 * TransferEngine and Assembler, the archive format of FolderPacker, and BoundedChunkPipeline with
 * its parallelism and memory controls. Each test builds its objects directly, using random keys,
 * InMemoryLogSink, and in-memory streams or temporary folders, with no transport in between.
 */
using System.Security.Cryptography;
using System.Text;
using RalteNor.Core.Crypto;
using RalteNor.Core.Logging;
using RalteNor.Core.Pairing;
using RalteNor.Core.Performance;
using RalteNor.Core.Transfer;
using Xunit;

namespace RalteNor.Tests;

/// <summary>L4: the crypto the transfer rests on.</summary>
public class CryptoTests
{
    private readonly CryptoProviderAesGcm _aes = new();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own random 32-byte key.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    [Fact]
    public void Aes_gcm_round_trips_and_refuses_tampering()
    {
        // The associated data binds the chunk to session "s" and index 0. It has the same form as
        // the "s:3" that the pipeline test uses for chunk 3 of session "s".
        var aad = "s:0"u8.ToArray();
        var sealedChunk = _aes.EncryptWithNonce("hemmelig"u8.ToArray(), _key, new NonceGenerator().GenerateForChunk(0), aad);
        Assert.Equal("hemmelig", Encoding.UTF8.GetString(_aes.Decrypt(sealedChunk.Ciphertext, sealedChunk.Nonce, sealedChunk.Tag, _key, aad)));

        var tampered = (byte[])sealedChunk.Ciphertext.Clone();
        // Flipping one bit of the ciphertext must make the GCM tag check fail.
        tampered[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => _aes.Decrypt(tampered, sealedChunk.Nonce, sealedChunk.Tag, _key, aad));
        // The same chunk under another index (other AAD) is refused too.
        Assert.ThrowsAny<CryptographicException>(() => _aes.Decrypt(sealedChunk.Ciphertext, sealedChunk.Nonce, sealedChunk.Tag, _key, "s:1"u8));
    }

    [Fact]
    public void Ecdsa_refuses_a_wrong_signature_or_key()
    {
        var signer = new SignerEcdsa();
        var keys = SignerEcdsa.GenerateSigningKeyPair();
        var signature = signer.Sign("manifest"u8, keys.PrivateKey);
        Assert.True(signer.Verify("manifest"u8, signature, keys.PublicKey));
        // Changing one character of the message must break verification.
        Assert.False(signer.Verify("manifesT"u8, signature, keys.PublicKey));
        Assert.False(signer.Verify("manifest"u8, signature, SignerEcdsa.GenerateSigningKeyPair().PublicKey));
        // Three bytes are not a valid public key. Verify is expected to return false here rather
        // than throw.
        Assert.False(signer.Verify("manifest"u8, signature, [1, 2, 3]));
    }

    [Fact]
    public void Both_sides_derive_the_same_session_key_bound_to_the_session()
    {
        var ecdh = new KeyAgreementEcdh();
        var pairing = new PairingService(ecdh, new InMemoryLogSink());
        var a = pairing.CreateSession();
        // Both halves come from one service: the receiver's session and the sender's keys. Each
        // side then combines its own private key with the other's public key.
        var b = pairing.PrepareSenderKeys();

        var keyA = pairing.DeriveSessionKey(a.EcdhKeyPair.PrivateKey, b.EcdhKeyPair.PublicKey, a.SessionId);
        var keyB = pairing.DeriveSessionKey(b.EcdhKeyPair.PrivateKey, a.EcdhKeyPair.PublicKey, a.SessionId);
        Assert.Equal(32, keyA.Length);
        Assert.Equal(keyA, keyB);
        // The session id is mixed into the derivation, so the same two keys under another id give
        // another key.
        Assert.NotEqual(keyA, pairing.DeriveSessionKey(a.EcdhKeyPair.PrivateKey, b.EcdhKeyPair.PublicKey, "other-session"));
        Assert.False(PairingService.IsExpired(a));
    }

    [Fact]
    public async Task Signed_manifest_verifies_and_a_tampered_chunk_is_refused()
    {
        var hasher = new HasherSha256();
        var signer = new SignerEcdsa();
        var keys = SignerEcdsa.GenerateSigningKeyPair();
        // The chunk size is 4, so the ten bytes "0123456789" split into 4 + 4 + 2, giving 3
        // chunks, and chunk 1 holds "4567".
        var engine = new TransferEngine(_aes, hasher, signer, new InMemoryLogSink(), 4);
        var prepared = await engine.PrepareAsync(new MemoryStream("0123456789"u8.ToArray()), "session1", _key, keys.PublicKey, keys.PrivateKey);

        Assert.Equal(3, prepared.Plan.TotalChunks);
        // The manifest goes through JSON before it is verified, so the signature must survive
        // serialization.
        var manifest = ManifestData.FromJson(prepared.Manifest.ToJson())!;
        Assert.True(manifest.VerifySignature(signer));
        Assert.Equal("4567"u8.ToArray(), engine.DecryptAndVerifyChunk(prepared.EncryptedChunks[1], _key, "session1", prepared.ChunkHashes[1]));
        // Checking chunk 1 against the hash of chunk 0 must fail.
        Assert.ThrowsAny<Exception>(() => engine.DecryptAndVerifyChunk(prepared.EncryptedChunks[1], _key, "session1", prepared.ChunkHashes[0]));

        var assembler = new Assembler(hasher, prepared.ChunkHashes);
        // Writing "xxxx" as chunk 0 must throw, because its hash differs from the one expected for
        // that index.
        await Assert.ThrowsAsync<InvalidOperationException>(() => assembler.WriteChunkAsync(new MemoryStream(), 0, 4, "xxxx"u8.ToArray()));
    }
}

/// <summary>L3: packing files and folders and unpacking them again.</summary>
public class FolderPackerTests
{
    [Fact]
    public async Task Folder_round_trips_with_its_tree()
    {
        var folder = TestSupport.TempDir();
        var a = TestSupport.WriteFile(folder, "a.txt", 100);
        // A 0-byte file two folders deep checks both an empty entry and a path joined with '/'.
        var b = TestSupport.WriteFile(folder, Path.Combine("x", "y", "b.txt"), 0);

        var packed = await FolderPacker.PackAsync(folder);
        using var archive = packed.Stream;
        Assert.Equal(2, packed.EntryCount);
        // PackAsync sorts paths ordinally and writes '/' separators on every OS, so the header
        // order and the names are fixed.
        Assert.Equal(["a.txt", "x/y/b.txt"], (await FolderPacker.ReadHeaderAsync(packed.Stream)).Select(e => e.RelativePath));

        // ReadHeaderAsync left the stream just past the header. UnpackAsync reads the header
        // itself, so the stream is rewound first.
        packed.Stream.Position = 0;
        var output = TestSupport.TempDir();
        await FolderPacker.UnpackAsync(packed.Stream, output);
        TestSupport.AssertSameFile(a, Path.Combine(output, "a.txt"));
        TestSupport.AssertSameFile(b, Path.Combine(output, "x", "y", "b.txt"));
    }

    [Fact]
    public async Task Files_are_packed_by_name_and_an_entry_leaving_the_folder_is_refused()
    {
        var dir = TestSupport.TempDir();
        // The file sits in a subfolder, but PackFilesAsync keeps only its name.
        var packed = await FolderPacker.PackFilesAsync([TestSupport.WriteFile(dir, Path.Combine("deep", "c.bin"), 10)]);
        using var archive = packed.Stream;
        Assert.Equal("c.bin", (await FolderPacker.ReadHeaderAsync(packed.Stream)).Single().RelativePath);

        var evil = new MemoryStream();
        // A hand-built archive: a 4-byte length, then a header whose only path climbs one level
        // out of the destination, then that entry's single data byte.
        var header = Encoding.UTF8.GetBytes("[{\"relativePath\":\"../evil.txt\",\"size\":1}]");
        evil.Write(BitConverter.GetBytes(header.Length));
        evil.Write(header);
        evil.WriteByte(1);
        evil.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => FolderPacker.UnpackAsync(evil, Path.Combine(dir, "out")));
        // dir/out/../evil.txt resolves to dir/evil.txt. UnpackAsync throws before creating it, so
        // the file must not exist.
        Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
    }
}

/// <summary>L15: the bounded pipeline and the controls around it.</summary>
public class PerformanceTests
{
    [Fact]
    public async Task Pipeline_encrypts_every_chunk_not_yet_acknowledged()
    {
        var hasher = new HasherSha256();
        var key = RandomNumberGenerator.GetBytes(32);
        var data = RandomNumberGenerator.GetBytes(1000);
        // 1000 bytes in chunks of 300 give (1000 + 299) / 300 = 4 chunks: 0–299, 300–599, 600–899
        // and 900–999.
        var plan = new Chunker(hasher).CreatePlan(data.Length, 300);
        var nonces = new NonceGenerator();
        var uploaded = new List<EncryptedChunkItem>();

        await new BoundedChunkPipeline(new InMemoryLogSink(), 1).RunAsync(new PipelineConfig
        {
            Source = new MemoryStream(data), Plan = plan, SessionId = "s", SessionKey = key,
            Crypto = new CryptoProviderAesGcm(), Hasher = hasher, NonceGenerator = nonces,
            AckedChunks = [1],
            UploadFunc = (item, _) => { uploaded.Add(item); return Task.CompletedTask; },
        });

        // Chunk 1 was already acknowledged, so only chunks 0, 2 and 3 are uploaded, and the test
        // expects them in that order.
        Assert.Equal([0L, 2L, 3L], uploaded.Select(c => c.ChunkIndex));
        var last = uploaded[^1];
        // The last chunk holds the 100 bytes from offset 900 and was sealed with the associated
        // data "s:3".
        Assert.Equal(data[900..], new CryptoProviderAesGcm().Decrypt(last.Ciphertext, last.Nonce, last.Tag, key, "s:3"u8));

        var hashes = await new BoundedChunkPipeline(new InMemoryLogSink()).ComputeHashesAsync(new MemoryStream(data), plan, hasher);
        // The full hash built chunk by chunk must equal SHA-256 of the whole data.
        Assert.Equal(SHA256.HashData(data), hashes.FullHash);
    }

    [Fact]
    public async Task Pipeline_reports_a_failed_upload_or_encryption_instead_of_hanging()
    {
        var hasher = new HasherSha256();
        // 3000 bytes in chunks of 100 give 30 chunks, enough to keep the pipeline busy when a
        // failure arrives.
        PipelineConfig Config(byte[] key, Func<EncryptedChunkItem, CancellationToken, Task> upload) => new()
        {
            Source = new MemoryStream(new byte[3000]), Plan = new Chunker(hasher).CreatePlan(3000, 100), SessionId = "s",
            SessionKey = key, Crypto = new CryptoProviderAesGcm(), Hasher = hasher, NonceGenerator = new NonceGenerator(),
            UploadFunc = upload,
        };
        var pipeline = new BoundedChunkPipeline(new InMemoryLogSink(), 1);

        // WaitAsync limits each run to 10 s, so a pipeline that hangs on a failure fails the test
        // instead of blocking it.
        await Assert.ThrowsAsync<IOException>(() => pipeline.RunAsync(Config(RandomNumberGenerator.GetBytes(32),
            (_, _) => throw new IOException("nettverksfeil"))).WaitAsync(TimeSpan.FromSeconds(10)));
        // A 5-byte key is not a valid AES key length, so encryption fails and the error must come
        // out of RunAsync.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => pipeline.RunAsync(Config(new byte[5],
            (_, _) => Task.CompletedTask)).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void Parallelism_backs_off_on_errors_and_memory_reports_its_budget()
    {
        var controller = new AdaptiveParallelismController(8, true);
        var start = controller.CurrentParallelism;
        // Five errors must lower the parallelism below its starting value, but never below 1.
        for (var i = 0; i < 5; i++) controller.RecordError();
        Assert.True(controller.CurrentParallelism < start);
        Assert.True(controller.CurrentParallelism >= 1);
        // With adaptive off, a ceiling of 0 still leaves one chunk in flight.
        Assert.Equal(1, new AdaptiveParallelismController(0, false).CurrentParallelism);

        // The test expects a budget of 1 to call for backpressure at once.
        var monitor = new MemoryMonitor(1);
        Assert.True(monitor.ShouldApplyBackpressure);
    }
}
