/*
 * Runs whole transfers through the relay client against a relay server that the fixture starts
 * locally, and checks the device keypair behind the relay fingerprint. Every relay test builds
 * each side with Side(), so sender and receiver share only the one server process that the class
 * fixture starts for the whole class. The chunk-query test drives the relay client directly: it
 * registers a transfer, pushes chunks out of order, and then reads back which chunks are stored
 * and which are missing. The identity tests reload the keypair through separate manager instances,
 * which shows that its state lives on disk and not in memory.
 */
using System.Security.Cryptography;
using RalteNor.Core;
using RalteNor.Core.Crypto;
using RalteNor.Core.Keys;
using RalteNor.Core.Logging;
using RalteNor.Core.Trust;
using RalteNor.Infrastructure;
using RalteNor.Infrastructure.RealTransport;
using Xunit;

namespace RalteNor.Tests;

/// <summary>L2: a whole transfer through the relay client against the relay stand-in.</summary>
public class RelayTransferTests : IClassFixture<RelayServerFixture>
{
    /// <summary>
    /// One server process is shared by every test in this class, so each test opens its own session
    /// and does not depend on what the others left behind.
    /// </summary>
    private readonly RelayServerFixture _server;

    public RelayTransferTests(RelayServerFixture server) => _server = server;

    /// <summary>One side's clients, joined as AppServices.CreateOrchestrator joins them.</summary>
    private (TransferOrchestrator Orchestrator, ArxRelayApiClient Api, RealRelayClient Relay) Side()
    {
        // The fingerprint comes from the device keypair, and the module initializer in TestSupport
        // redirects where default folders resolve before any test runs.
        var api = new ArxRelayApiClient(_server.BaseUrl + "/api/v1", FingerprintService.GetOrCreateFingerprint(), 30);
        var relay = new RealRelayClient(api, maxRetries: 5, baseRetryMs: 1000);
        // Every call creates new clients and a new InMemoryStorage, so two calls give two
        // independent sides.
        return (TestSupport.Orchestrator(new RealRendezvousClient(api), relay, new InMemoryStorage()), api, relay);
    }

    [Fact]
    public async Task Sends_two_files_through_the_relay()
    {
        var source = TestSupport.TempDir();
        // The two files hold 4800 random bytes between them, and the chunk assertion at the end
        // expects them to be stored as chunk indices 0 to 4 at the default chunk size of 1000.
        var a = TestSupport.WriteFile(source, "report.pdf", 4100);
        var b = TestSupport.WriteFile(source, "notes.txt", 700);
        var sender = Side();
        var receiver = Side();

        // Pairing, key exchange, sending and receiving all happen in TransferAsync, and the send
        // and receive run at the same time.
        var (received, receipt) = await TestSupport.TransferAsync(sender.Orchestrator, receiver.Orchestrator, s => s.SendFilesAsync([a, b]));

        var output = await TestSupport.UnpackAsync(received);
        TestSupport.AssertSameFile(a, Path.Combine(output, "report.pdf"));
        TestSupport.AssertSameFile(b, Path.Combine(output, "notes.txt"));
        // The receiver's receipt must carry a valid ECDSA signature, and the sender must have
        // stored that receipt with ReceiptVerified set.
        Assert.True(receipt.VerifySignature(new SignerEcdsa()));
        Assert.True(sender.Orchestrator.LastStoredReceipt!.ReceiptVerified);
        Assert.Equal("complete", await sender.Relay.GetTransferStatusStringAsync());
        // When two loose files are sent, the receiver names the archive after the file count.
        Assert.Equal("2-filer.arx", receiver.Orchestrator.ReceivedFilename);
        // The values are cast to long so that the sequence compares equal to the long indices
        // returned by the relay client.
        Assert.Equal(Enumerable.Range(0, 5).Select(i => (long)i), await sender.Relay.GetStoredChunkIndicesAsync(sender.Orchestrator.SessionId));
    }

    [Fact]
    public async Task Health_check_reads_ok()
    {
        var (_, _, relay) = Side();
        Assert.True(await relay.IsAvailableAsync());
    }

    [Fact]
    public async Task Pairing_code_with_wrong_check_digit_is_refused_before_the_server()
    {
        var sender = Side();
        var code = await sender.Orchestrator.CreateSessionAsync();
        // The code here has eight characters and the check digit is at index 7; swapping '0' and
        // '1' guarantees a different check digit while the first seven characters stay the same.
        var wrong = code[..7] + (code[7] == '0' ? '1' : '0');

        // JoinSessionAsync runs on a new side, and the test expects the invalid code to be
        // rejected with ARX-1005.
        var ex = await Assert.ThrowsAsync<ArxRelayException>(() => Side().Orchestrator.JoinSessionAsync(wrong));
        Assert.Equal("ARX-1005", ex.ErrorCode);
    }

    [Fact]
    public async Task Stored_chunk_query_lists_what_is_uploaded_and_a_duplicate_counts_as_stored()
    {
        var (orchestrator, api, relay) = Side();
        var sessionId = (await new RealRendezvousClient(api).CreateSessionAsync()).SessionId;
        // The transfer is registered with three chunks, indices 0 to 2, as the missing-chunk query
        // with a total of 3 and the rejected push of index 7 both show.
        var transferId = await relay.RegisterTransferAsync(sessionId, "x.arx", "application/octet-stream", 30, 3, "00");

        // Chunks are pushed out of order, and chunk 0 is pushed twice; the repeated push must also
        // report success.
        Assert.True(await relay.PushChunkAsync(sessionId, transferId, 2, [1, 2, 3], 0));
        Assert.True(await relay.PushChunkAsync(sessionId, transferId, 0, [4], 0));
        Assert.True(await relay.PushChunkAsync(sessionId, transferId, 0, [4], 0));

        // The stored list comes back ascending and without duplicates, even though chunk 0 was
        // pushed twice.
        Assert.Equal([0L, 2L], await relay.GetStoredChunkIndicesAsync(sessionId));
        // Missing chunks are the set {0,1,2} minus the stored {0,2}, which leaves [1].
        Assert.Equal([1L], await relay.GetMissingChunksAsync(sessionId, 3));
        // Fetching a chunk that was never uploaded returns null rather than throwing.
        Assert.Null(await relay.FetchChunkAsync(sessionId, 1));
        Assert.Equal([1, 2, 3], await relay.FetchChunkAsync(sessionId, 2));
        // Index 7 lies outside the three registered chunks, so the push is refused with
        // ArxRelayException.
        await Assert.ThrowsAsync<ArxRelayException>(() => relay.PushChunkAsync(sessionId, transferId, 7, [1], 0));

        // A transfer the relay does not know (expired, say) has every chunk still to send.
        relay.SetTransferId("unknown");
        // After switching to a transfer id the server does not know, all three indices from 0 to 2
        // are reported as missing.
        Assert.Equal([0L, 1L, 2L], await relay.GetMissingChunksAsync(sessionId, 3));
    }
}

/// <summary>L11: the device identity behind the relay fingerprint.</summary>
public class DeviceIdentityTests
{
    [Fact]
    public void Fingerprint_stays_the_same_across_runs()
    {
        // The first call creates and stores the keypair if none exists yet.
        var first = FingerprintService.GetOrCreateFingerprint();

        // A second run loads the same keypair, stored under the user's application data.
        var keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalteNor.Filoverforing", "Keys", "device-keypair.json");
        // A separate manager reads the file from disk, so a match here proves the keypair was
        // persisted and not just held in memory.
        var reloaded = new DeviceKeypairManager(keyPath, new InMemoryLogSink()).GetOrCreate();
        Assert.Equal(first, FingerprintCalculator.Compute(reloaded.PublicKey));
    }

    [Fact]
    public void Device_keypair_is_created_rotated_and_exported()
    {
        // The test uses its own temporary key file, so it never touches the default device
        // keypair.
        var path = Path.Combine(TestSupport.TempDir(), "keys", "device.json");
        var manager = new DeviceKeypairManager(path, new InMemoryLogSink());
        var created = manager.GetOrCreate();
        // A new key is not due within 365 days, but a threshold of zero days already counts it as
        // due.
        Assert.False(manager.NeedsRotation(365));
        Assert.True(manager.NeedsRotation(0));

        // Rotate replaces the keypair, and the reload two lines later shows the new public key has
        // been written to the file.
        var rotated = manager.Rotate();
        Assert.NotEqual(created.PublicKey, rotated.PublicKey);
        Assert.Equal(rotated.PublicKey, manager.ExportPublicKey());
        Assert.Equal(rotated.PublicKey, new DeviceKeypairManager(path, new InMemoryLogSink()).GetOrCreate().PublicKey);

        var signer = new SignerEcdsa();
        // Signing with the rotated private key and verifying with the exported public key proves
        // the two belong to the same pair.
        Assert.True(signer.Verify("x"u8, signer.Sign("x"u8, rotated.PrivateKey), manager.ExportPublicKey()));

        // A key protector that fails for a moment leaves the stored keypair as it is.
        var stored = File.ReadAllText(path);
        // Unprotect always throws here, so loading the existing file fails; the next assertion
        // shows the failure does not overwrite the file with a new keypair.
        Assert.ThrowsAny<CryptographicException>(() => new DeviceKeypairManager(path, new InMemoryLogSink(), new FailingProtector()).GetOrCreate());
        Assert.Equal(stored, File.ReadAllText(path));
    }

    /// <summary>
    /// Protect hands the bytes back unchanged and Unprotect always throws, which simulates a locked
    /// key store during load.
    /// </summary>
    private sealed class FailingProtector : IKeyProtector
    {
        public byte[] Protect(byte[] plaintext) => plaintext;
        public byte[] Unprotect(byte[] protectedData) => throw new CryptographicException("Nøkkellageret er låst.");
    }
}
