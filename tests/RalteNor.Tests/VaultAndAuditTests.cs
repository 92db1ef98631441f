/*
 * Tests for the receipt vault, the hash-linked audit trail, the retention service that sweeps both
 * plus temp buffers, and proof-time anchoring with its deferred queue. Each test builds its stores
 * over a fresh temp directory with an in-memory log sink and drives them only through their public
 * calls. Several tests edit or corrupt the files a store wrote, then check how the store reacts.
 * The order of calls inside a test matters, because later assertions count what earlier steps
 * stored, removed or enqueued.
 */
using System.Text.Json;
using RalteNor.Core.Audit;
using RalteNor.Core.Logging;
using RalteNor.Core.ProofTime;
using RalteNor.Core.ReceiptVault;
using RalteNor.Core.Serialization;
using RalteNor.Core.Trust;
using Xunit;

namespace RalteNor.Tests;

/// <summary>L6: the receipt vault the client stores its receipts in.</summary>
public class ReceiptVaultTests
{
    /// <summary>
    /// Only the id, role and completion time vary between receipts. CompletedAtUtc uses the
    /// round-trip "O" format, and the retention assertions below depend on that age. FullHash is a
    /// 44-character base64 string, short enough for the small QR versions checked later.
    /// </summary>
    private static StoredReceipt Receipt(string transferId, TransferRole role, DateTimeOffset completed) => new()
    {
        TransferId = transferId,
        SessionId = "session-" + transferId,
        FullHash = Convert.ToBase64String(new byte[32]),
        ManifestHash = new string('a', 64),
        TotalChunks = 2,
        TotalBytes = 1500,
        SenderPubKey = Convert.ToBase64String(Core.Crypto.SignerEcdsa.GenerateSigningKeyPair().PublicKey),
        ReceiptVerified = true,
        CompletedAtUtc = completed.ToString("O"),
        Role = role,
    };

    [Fact]
    public void Stores_lists_filters_exports_deletes_and_keeps_its_retention()
    {
        var dir = TestSupport.TempDir();
        var vault = new ReceiptVaultStore(dir, new ReceiptVaultSettings { RetentionDays = 30 }, new InMemoryLogSink());
        vault.Store(Receipt("sent0001", TransferRole.Sender, DateTimeOffset.UtcNow), null);
        vault.Store(Receipt("recv0002", TransferRole.Receiver, DateTimeOffset.UtcNow), null);
        // A second store of the same transfer replaces the first; a proof-time response fills its status.
        vault.Store(Receipt("recv0002", TransferRole.Receiver, DateTimeOffset.UtcNow),
            new ProofTimeResponse { Status = ProofTimeStatus.Deferred, ProviderName = "tsa" });
        // Forty days old against a 30-day retention, so this is the one receipt RunRetention
        // removes.
        vault.Store(Receipt("old00003", TransferRole.Sender, DateTimeOffset.UtcNow.AddDays(-40)), null);

        // Four stores but three entries, because the second recv0002 store replaced the first.
        Assert.Equal(3, vault.List().Count);
        // The uppercase filter still finds recv0002, so filtering ignores case.
        Assert.Equal("recv0002", vault.List(filter: "RECV").Single().TransferId);
        // "sendt" appears in neither sender id, yet both sender receipts match, so the filter
        // looks at more than the transfer id.
        Assert.Equal(2, vault.List(filter: "sendt").Count);
        Assert.Equal("Deferred", vault.GetReceipt("recv0002")!.ProofTimeStatus);

        using var json = JsonDocument.Parse(vault.ExportJson("sent0001")!);
        Assert.Equal(1500, json.RootElement.GetProperty("totalBytes").GetInt64());
        Assert.True(json.RootElement.GetProperty("senderSignatureOk").GetBoolean());
        Assert.Contains("RALTENOR – OVERFØRINGSBEVIS", vault.ExportProofDocument("recv0002"));
        Assert.Null(vault.ExportJson("missing"));

        // Returns the count removed, which is 1 here (old00003).
        Assert.Equal(1, vault.RunRetention());
        Assert.True(vault.DeleteReceipt("sent0001"));
        // A second delete of the same id reports false instead of throwing.
        Assert.False(vault.DeleteReceipt("sent0001"));
        // HomePage stores through its own instance; the Receipts page's list shows it on refresh.
        new ReceiptVaultStore(dir, new ReceiptVaultSettings(), new InMemoryLogSink())
            .Store(Receipt("home0004", TransferRole.Sender, DateTimeOffset.UtcNow), null);
        // The first vault sees home0004, which was written by another instance over the same
        // directory, so List reads what is on disk. Order() is needed because the listing order is
        // not asserted.
        Assert.Equal(["home0004", "recv0002"], vault.List().Select(e => e.TransferId).Order());
    }

    [Fact]
    public void Max_items_drops_the_oldest_and_a_disabled_vault_stores_nothing()
    {
        var vault = new ReceiptVaultStore(TestSupport.TempDir(), new ReceiptVaultSettings { MaxItems = 2 }, new InMemoryLogSink());
        // With MaxItems 2, the third store evicts the first one stored.
        foreach (var id in new[] { "first001", "second02", "third003" })
            vault.Store(Receipt(id, TransferRole.Sender, DateTimeOffset.UtcNow), null);
        Assert.Equal(["second02", "third003"], vault.List().Select(e => e.TransferId).Order());

        // When Enabled is false, Store does nothing, so List stays empty.
        var disabled = new ReceiptVaultStore(TestSupport.TempDir(), new ReceiptVaultSettings { Enabled = false }, new InMemoryLogSink());
        disabled.Store(Receipt("x0000000", TransferRole.Sender, DateTimeOffset.UtcNow), null);
        Assert.Empty(disabled.List());
    }

    [Fact]
    public void Qr_code_of_a_stored_receipt_reads_back_with_a_qr_reader()
    {
        var vault = new ReceiptVaultStore(TestSupport.TempDir(), new ReceiptVaultSettings(), new InMemoryLogSink());
        vault.Store(Receipt("qr000001", TransferRole.Receiver, DateTimeOffset.UtcNow), null);
        var receipt = vault.GetReceipt("qr000001")!;
        var summary = QrProofSummary.FromReceipt(receipt);
        Assert.Equal("qr000001", QrProofSummary.FromJson(summary.ToJson())!.TransferId);
        Assert.StartsWith("RalteNor bevis | ID: qr000001", summary.ToCopySummary());

        // The Receipts page encodes the summary (version 7 or more), or the full hash (version 1-6).
        Assert.True(QrEncoder.Encode(summary.ToJson()).GetLength(0) >= 45);
        Assert.Equal(summary.ToJson(), ReadQr(QrEncoder.Encode(summary.ToJson())));
        // 41 modules or fewer means version 6 or lower (17 + 4 × 6 = 41).
        Assert.True(QrEncoder.Encode(receipt.FullHash).GetLength(0) <= 41);
        Assert.Equal(receipt.FullHash, ReadQr(QrEncoder.Encode(receipt.FullHash)));
    }

    /// <summary>Draws the matrix as the page does, 4 pixels a module inside a white margin, and scans it.</summary>
    private static string? ReadQr(bool[,] matrix)
    {
        // A 16-pixel margin at 4 pixels a module gives a four-module quiet zone; for example, a
        // 21-module code becomes 21 × 4 + 32 = 116 pixels wide.
        const int scale = 4, margin = 16;
        var width = matrix.GetLength(0) * scale + 2 * margin;
        var pixels = Enumerable.Repeat((byte)255, width * width).ToArray();
        for (var i = 0; i < pixels.Length; i++)
        {
            // Inside the margin, the offsets are negative and integer division truncates toward
            // zero (for example, −3 / 4 = 0), so the next line must test the raw pixel position
            // against the margin as well.
            int y = (i / width - margin) / scale, x = (i % width - margin) / scale;
            // The upper-bound checks keep the right and bottom margin white. Only dark modules set
            // a pixel to 0 in the one-byte-per-pixel Gray8 buffer.
            if (i / width >= margin && i % width >= margin && y < matrix.GetLength(0) && x < matrix.GetLength(0) && matrix[y, x])
                pixels[i] = 0;
        }
        var image = new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(
            new ZXing.RGBLuminanceSource(pixels, width, width, ZXing.RGBLuminanceSource.BitmapFormat.Gray8)));
        // decode yields null when no code is found, and the ?. operator passes that null back.
        return new ZXing.QrCode.QRCodeReader().decode(image)?.Text;
    }
}

/// <summary>L7: the hash-linked audit trail.</summary>
public class AuditTrailTests
{
    [Fact]
    public void Chain_is_appended_verified_exported_and_detects_an_altered_event()
    {
        var dir = TestSupport.TempDir();
        var store = new AuditTrailStore(dir, new AuditTrailSettings(), new InMemoryLogSink());
        store.CreateChain("transfer1");
        store.AppendEvent("transfer1", "TransferStarted", numericValue: 3, hashPrefix: new string('f', 64));
        store.AppendEvent("transfer1", "TransferCompleted", label: "ok");

        Assert.True(store.Verify("transfer1").IsValid);
        Assert.Equal(2, store.GetChain("transfer1")!.Events.Count);
        Assert.Equal("ffffffffffff", store.GetChain("transfer1")!.Events[0].HashPrefix);
        Assert.Equal(["transfer1"], store.List().Select(e => e.TransferId));
        Assert.Contains("OK – Kjeden er intakt", store.ExportText("transfer1"));
        using (var exported = JsonDocument.Parse(store.ExportJson("transfer1")!))
            Assert.Equal(2, exported.RootElement.GetProperty("events").GetArrayLength());

        var path = Path.Combine(dir, "transfer1.audit.json");
        // The edit matches only if the store writes compact JSON with no space after the colon.
        // Otherwise nothing changes and Verify would still pass.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"numericValue\":3", "\"numericValue\":4"));
        var result = store.Verify("transfer1");
        Assert.False(result.IsValid);
        // The altered value belongs to the first event, so verification fails at index 0.
        Assert.Equal(0, result.FailedAtEventIndex);

        // A chain file that cannot be parsed is neither replaced by a new chain nor reported as missing.
        File.WriteAllText(path, "{\"transferId\":\"transfer1\",\"events\":[{");
        // Appending to an unparseable chain throws rather than starting a new chain, and the next
        // line shows that the file was left untouched.
        Assert.ThrowsAny<JsonException>(() => store.AppendEvent("transfer1", "TransferFailed"));
        Assert.Equal("{\"transferId\":\"transfer1\",\"events\":[{", File.ReadAllText(path));
        Assert.False(store.Verify("transfer1").IsValid);
        // The chain is reported invalid, but with a different error from the one for a chain that
        // does not exist.
        Assert.NotEqual("Audit chain not found", store.Verify("transfer1").ErrorMessage);

        Assert.True(store.Delete("transfer1"));
        Assert.Equal(0, store.Count);
    }

    [Fact]
    public void Canonical_json_sorts_members_and_is_stable()
    {
        // The Type field holds a newline and quotes to check escaping. The empty PrevHash checks
        // that empty strings stay distinct from null.
        var evt = new AuditEvent { Type = "t\n\"x\"", TimestampUtc = "2026", NumericValue = 5, PrevHash = "" };
        var json = CanonicalJsonSerializer.Serialize(evt);
        // Members come out camelCase in ordinal order, and null members are written rather than
        // left out. EventHash, which was never set, serializes as an empty string.
        Assert.Equal("{\"eventCode\":null,\"eventHash\":\"\",\"hashPrefix\":null,\"label\":null,\"numericValue\":5,\"numericValue2\":null,\"prevHash\":\"\",\"timestampUtc\":\"2026\",\"type\":\"t\\n\\\"x\\\"\"}", json);
    }
}

/// <summary>L8: retention across the receipt vault, the audit trail and the temp buffers.</summary>
public class RetentionServiceTests
{
    [Fact]
    public void Run_all_removes_what_is_past_its_age_and_delete_all_empties_each_store()
    {
        var vault = new ReceiptVaultStore(TestSupport.TempDir(), new ReceiptVaultSettings { RetentionDays = 30 }, new InMemoryLogSink());
        // At 31 days this receipt is one day past the 30-day limit, while "new" is not.
        vault.Store(new StoredReceipt { TransferId = "old", CompletedAtUtc = DateTimeOffset.UtcNow.AddDays(-31).ToString("O") }, null);
        vault.Store(new StoredReceipt { TransferId = "new", CompletedAtUtc = DateTimeOffset.UtcNow.ToString("O") }, null);
        // With RetentionDays 0, even a chain created a moment ago is old enough to remove.
        var audit = new AuditTrailStore(TestSupport.TempDir(), new AuditTrailSettings { RetentionDays = 0 }, new InMemoryLogSink());
        audit.CreateChain("chain");
        var temp = TestSupport.TempDir();
        Directory.CreateDirectory(Path.Combine(temp, "buffer"));
        File.WriteAllText(Path.Combine(temp, "loose.tmp"), "x");
        // TempBuffersDays 0 makes both the buffer directory and the loose file eligible, which
        // gives the count of 2 below.
        var service = new RetentionService(vault, audit, new RetentionSettings { TempBuffersDays = 0 }, new InMemoryLogSink(), temp);

        var report = service.RunAll();

        Assert.Equal(1, report.ReceiptsRemoved);
        Assert.Equal(1, report.AuditChainsRemoved);
        Assert.Equal(2, report.TempBuffersRemoved);
        Assert.Equal(["new"], vault.List().Select(e => e.TransferId));
        // Only "new" survives RunAll, so deleting everything removes one receipt.
        Assert.Equal(1, service.DeleteAllReceipts());
        Assert.Empty(vault.List(null, null, null));
    }
}

/// <summary>L9: anchoring a transfer proof in external time.</summary>
public class ProofTimeTests
{
    /// <summary>
    /// Calls counts anchoring attempts. Status can be changed mid-test to simulate the provider
    /// going down and coming back. The provider echoes the anchor hash so the test can compare it,
    /// and signatureOk fixes what VerifyResponse reports.
    /// </summary>
    private sealed class Provider(ProofTimeStatus status, bool signatureOk = true) : IProofTimeProvider
    {
        public int Calls;
        public ProofTimeStatus Status { get; set; } = status;
        public string ProviderName => "test-tsa";
        public Task<ProofTimeResponse> AnchorAsync(ProofTimeRequest request, CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult(new ProofTimeResponse { Status = Status, ProviderName = ProviderName, EchoedAnchorHash = request.AnchorHash });
        }
        public bool VerifyResponse(ProofTimeResponse response) => signatureOk;
        public Task<bool> TestConnectionAsync(CancellationToken ct = default) => Task.FromResult(true);
    }

    private static TransferProofV1 Proof() => ProofTimeAnchor.BuildProof(
        "session1", "transfer1", "mh", "fh", "spk", "rpk", DateTimeOffset.Parse("2026-01-01T00:00:00Z"), "sig", 2, 1500);

    private static ProofTimeService Service(IProofTimeProvider? provider, ProofTimeQueue queue, bool defer = true) =>
        new(provider, queue, new ProofTimeSettings { RetryMaxAttempts = 2, RetryBackoffMs = 1, AllowDeferredAnchoring = defer }, new InMemoryLogSink());

    [Fact]
    public async Task Anchors_through_the_provider_or_queues_until_it_is_back()
    {
        Assert.Equal(ProofTimeAnchor.ComputeAnchorHash(Proof()), ProofTimeAnchor.ComputeAnchorHash(Proof()));
        var queue = new ProofTimeQueue(TestSupport.TempDir(), 10, new InMemoryLogSink());

        var anchored = await Service(new Provider(ProofTimeStatus.Ok), queue).AnchorProofAsync(Proof());
        Assert.Equal(ProofTimeStatus.Ok, anchored!.Status);
        Assert.Equal(ProofTimeAnchor.ComputeAnchorHash(Proof()), anchored.EchoedAnchorHash);

        var down = new Provider(ProofTimeStatus.Unavailable);
        var service = Service(down, queue);
        // After both attempts return Unavailable and deferral is allowed, the proof goes into the
        // shared queue. The earlier successful anchor added nothing, so PendingCount is 1.
        Assert.Equal(ProofTimeStatus.DeferredPending, (await service.AnchorProofAsync(Proof()))!.Status);
        Assert.Equal(2, down.Calls);
        Assert.Equal(1, service.PendingCount);

        down.Status = ProofTimeStatus.Ok;
        // With the provider back, processing the queue anchors the one pending proof and empties
        // the queue.
        Assert.Equal(1, await service.ProcessDeferredQueueAsync());
        Assert.Equal(0, service.PendingCount);
    }

    [Fact]
    public void Unreadable_queue_file_is_logged_and_kept()
    {
        var dir = TestSupport.TempDir();
        const string broken = "[{\"TransferId\":\"t1\",\"AnchorHash\":";
        File.WriteAllText(Path.Combine(dir, "proof-time-queue.json"), broken);
        var log = new InMemoryLogSink();

        var queue = new ProofTimeQueue(dir, 10, log);
        // A load failure does not block the queue, which still accepts new entries.
        Assert.True(queue.Enqueue("t2", "hash", Proof()));

        Assert.Contains(log.GetEvents(), e => e.EventCode == "QUEUE_LOAD_FAIL");
        // The broken content is checked across every file in the directory, not under its original
        // name, so it may survive under any file name.
        Assert.Contains(Directory.GetFiles(dir), f => File.ReadAllText(f) == broken);
    }

    [Fact]
    public async Task Bad_provider_signature_and_no_deferral_are_reported()
    {
        var queue = new ProofTimeQueue(TestSupport.TempDir(), 10, new InMemoryLogSink());
        Assert.Equal(ProofTimeStatus.SignatureInvalid, (await Service(new Provider(ProofTimeStatus.Ok, false), queue).AnchorProofAsync(Proof()))!.Status);
        // With no provider and deferral off, the result is Unavailable. The zero count that
        // follows shows that neither this case nor the bad signature was queued.
        Assert.Equal(ProofTimeStatus.Unavailable, (await Service(null, queue, defer: false).AnchorProofAsync(Proof()))!.Status);
        Assert.Equal(0, queue.Count);
    }
}
