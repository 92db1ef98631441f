using RalteNor.Core.Crypto;
using RalteNor.Core.Security;
using RalteNor.Core.StateMachine;
using RalteNor.Core.Transfer;
using RalteNor.Infrastructure;
using RalteNor.Infrastructure.DevTransport;
using Xunit;

namespace RalteNor.Tests;

/// <summary>L1: a whole transfer over the dev transport, both sides sharing it as AppServices does.</summary>
public class DevTransferTests
{
    private readonly DevRendezvousClient _rendezvous = new(50, 0.0);
    private readonly DevRelayClient _relay = new(50, 0.0, 60);
    private readonly InMemoryStorage _storage = new();

    [Fact]
    public async Task Sends_two_files_and_both_receipts_verify()
    {
        var source = TestSupport.TempDir();
        var a = TestSupport.WriteFile(source, "a.txt", 2500);
        var b = TestSupport.WriteFile(source, "b.bin", 10);
        var sender = TestSupport.Orchestrator(_rendezvous, _relay, _storage);
        var receiver = TestSupport.Orchestrator(_rendezvous, _relay, _storage);

        var (received, receipt) = await TestSupport.TransferAsync(sender, receiver, s => s.SendFilesAsync([a, b]));

        received.Position = 0;
        Assert.Equal(["a.txt", "b.bin"], (await FolderPacker.ReadHeaderAsync(received)).Select(e => e.RelativePath));
        var output = await TestSupport.UnpackAsync(received);
        TestSupport.AssertSameFile(a, Path.Combine(output, "a.txt"));
        TestSupport.AssertSameFile(b, Path.Combine(output, "b.bin"));
        Assert.True(receipt.VerifySignature(new SignerEcdsa()));
        Assert.True(receiver.LastStoredReceipt!.ReceiptVerified);
        Assert.True(sender.LastStoredReceipt!.ReceiptVerified);
        // A finished send is saved as such, so HomePage's start-up check reports nothing.
        var state = TransferSessionState.FromJson((await _storage.ReadAsync("transfer_session_state"))!);
        Assert.Equal(TransferMachineState.Completed, state!.MachineState);
        Assert.Null(FailSafeGuard.DetectIncomplete(state));
    }

    [Fact]
    public async Task Wrong_pairing_code_fails_to_join()
    {
        var sender = TestSupport.Orchestrator(_rendezvous, _relay, _storage);
        var code = await sender.CreateSessionAsync();
        var receiver = TestSupport.Orchestrator(_rendezvous, _relay, _storage);

        await Assert.ThrowsAsync<InvalidOperationException>(() => receiver.JoinSessionAsync(code + "9"));
    }

    [Fact]
    public async Task Sender_waits_for_a_peer_and_stops_when_the_session_expires()
    {
        var sender = TestSupport.Orchestrator(_rendezvous, _relay, _storage);
        await sender.CreateSessionAsync();

        // Nobody has joined: the sender keeps polling until its own timeout.
        await Assert.ThrowsAsync<TimeoutException>(() => sender.ExchangeKeysAsync(default, 10, 300));

        _rendezvous.ReceiverOffline = true;
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => sender.ExchangeKeysAsync(default, 10, 5_000));
        Assert.Contains("expired", ex.Message);
    }

    /// <summary>L5: a send stopped during the upload is found as interrupted on start, and resumes.</summary>
    [Fact]
    public async Task Send_stopped_during_the_upload_is_found_as_interrupted_and_resumes()
    {
        var sender = TestSupport.Orchestrator(_rendezvous, _relay, _storage);
        var receiver = TestSupport.Orchestrator(_rendezvous, _relay, _storage);
        await receiver.JoinSessionAsync(await sender.CreateSessionAsync());
        await Task.WhenAll(sender.ExchangeKeysAsync(default, 50, 10_000), receiver.ExchangeKeysAsync(default, 50, 10_000));
        using var stop = new CancellationTokenSource();
        sender.ProgressChanged += p => { if (p.State == TransferState.Transferring) stop.Cancel(); };

        var file = TestSupport.WriteFile(TestSupport.TempDir(), "big.bin", 5000);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => sender.SendFilesAsync([file], stop.Token));

        // HomePage's start-up check reads this key.
        var state = TransferSessionState.FromJson((await _storage.ReadAsync("transfer_session_state"))!);
        Assert.NotNull(FailSafeGuard.DetectIncomplete(state));
        var resumed = TestSupport.Orchestrator(_rendezvous, _relay, _storage);
        Assert.True(await resumed.TryResumeAsync(sender.SessionId));
        Assert.Equal(TransferMachineState.Transferring, resumed.CurrentState);
        Assert.False(await resumed.TryResumeAsync("unknown-session"));
    }
}

/// <summary>
/// L1 with a folder: its tree of relative paths survives the transfer, and the receiver keeps
/// waiting for a chunk the relay holds back for 20 s, as while a sender backs off (up to 30 s).
/// </summary>
public class DevFolderTransferTests
{
    [Fact]
    public async Task Sends_a_folder_with_a_subfolder()
    {
        var rendezvous = new DevRendezvousClient(50, 0.0);
        var relay = new DevRelayClient(50, 0.0, 60) { ReceiverOffline = true };
        var storage = new InMemoryStorage();
        var folder = Path.Combine(TestSupport.TempDir(), "docs");
        var top = TestSupport.WriteFile(folder, "top.txt", 1200);
        var nested = TestSupport.WriteFile(folder, Path.Combine("sub", "nested.txt"), 3000);
        // The sender waits 30 s for the dev relay's status in any case; the receiver sees no chunk for 20 s of it.
        _ = Task.Delay(20_000).ContinueWith(_ => relay.ReceiverOffline = false);

        var (received, _) = await TestSupport.TransferAsync(
            TestSupport.Orchestrator(rendezvous, relay, storage), TestSupport.Orchestrator(rendezvous, relay, storage),
            s => s.SendFolderAsync(folder));

        var output = await TestSupport.UnpackAsync(received);
        TestSupport.AssertSameFile(top, Path.Combine(output, "top.txt"));
        TestSupport.AssertSameFile(nested, Path.Combine(output, "sub", "nested.txt"));
    }
}
