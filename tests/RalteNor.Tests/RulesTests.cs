/*
 * Unit tests for the rules that sit around a transfer: policy limits, pilot and fail-safe setting
 * locks, the transfer state machine, network profiles and certificate pins, the journal, retry and
 * circuit breaker, logging, the settings store, pairing check digits, ops alerts and peer
 * authorization. Each test builds its objects directly, with an InMemoryLogSink and temporary
 * folders, and needs no server. Several tests round-trip state through Serialize, ToJson,
 * ToPersistable or a store, and then check the reloaded copy rather than the original.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RalteNor.Core.Audit;
using RalteNor.Core.Logging;
using RalteNor.Core.Pairing;
using RalteNor.Core.Policies;
using RalteNor.Core.Reliability;
using RalteNor.Core.ReceiptVault;
using RalteNor.Core.Security;
using RalteNor.Core.Settings;
using RalteNor.Core.StateMachine;
using RalteNor.Core.Trust;
using Xunit;

namespace RalteNor.Tests;

/// <summary>L12: the checks made before a transfer and before a setting changes.</summary>
public class PolicyTests
{
    [Fact]
    public void Transfer_is_checked_for_size_then_file_count()
    {
        // Limits are set to 1000 bytes and 2 files, so the cases below sit exactly on each limit
        // or one step past it.
        var engine = new PolicyEngine(new PolicySettings { ClientMaxTransferBytes = 1000, ClientMaxFiles = 2 }, new InMemoryLogSink());
        // The values exactly at the limits pass; with 300 as the third argument, 1000 bytes give 4
        // estimated chunks, which matches rounding 1000/300 = 3.33 up.
        var ok = engine.CheckBeforeTransfer(1000, 2, 300);
        Assert.True(ok.Passed);
        Assert.Equal(4, ok.EstimatedChunks);
        // Both limits are exceeded here (1001 bytes and 9 files), but the size error is the one
        // reported, which shows size is checked before file count.
        Assert.Equal(ArxErrorCodes.TransferTooLarge(1001, 1000).Code, engine.CheckBeforeTransfer(1001, 9, 300).Error!.Code);
        // 10 bytes is within the limit, so only the count of 3 files against the limit of 2 fails.
        Assert.Equal(ArxErrorCodes.TooManyFiles(3, 2).Code, engine.CheckBeforeTransfer(10, 3, 300).Error!.Code);

        // An error serialized with ToJson parses back to the same code, which is how a server
        // error body is read.
        var parsed = PolicyEngine.ParseServerError(ArxErrorCodes.TooManyFiles(3, 2).ToJson());
        Assert.Equal(ArxErrorCodes.TooManyFiles(3, 2).Code, parsed!.Code);
        // A body that is blank or only whitespace yields null instead of an error.
        Assert.Null(PolicyEngine.ParseServerError("  "));
    }

    [Fact]
    public void Pilot_mode_locks_network_settings_until_an_admin_unlocks()
    {
        var pilot = new PilotPolicyEnforcer(new PilotSettings { Enabled = true, AdminUnlockCode = "test-code" }, new InMemoryLogSink());
        // A lower-case network key is still locked, and the mixed-case key checked after the
        // unlock shows matching ignores case; the UI key is not locked.
        Assert.NotNull(pilot.CheckSettingChangeAllowed("network.requiretls"));
        Assert.Null(pilot.CheckSettingChangeAllowed("UI.Theme"));
        // While pilot mode is locked, TLS is required even when the caller asks for false.
        Assert.True(pilot.GetEffectiveRequireTls(false));
        Assert.True(pilot.AreNetworkProfilesLocked);

        // A wrong code leaves the lock in place; only the configured code unlocks it.
        Assert.False(pilot.TryAdminUnlock("wrong"));
        Assert.True(pilot.TryAdminUnlock("test-code"));
        Assert.Null(pilot.CheckSettingChangeAllowed("Network.RequireTls"));
        // Lock restores the lock after an admin unlock.
        pilot.Lock();
        Assert.NotNull(pilot.CheckSettingChangeAllowed("Network.RequireTls"));

        // With default PilotSettings nothing is locked.
        Assert.Null(new PilotPolicyEnforcer(new PilotSettings(), new InMemoryLogSink()).CheckSettingChangeAllowed("Network.RequireTls"));
    }

    [Fact]
    public void Fail_safe_blocks_config_changes_only_during_a_transfer()
    {
        var guard = new FailSafeGuard();
        guard.SetBlockConfigChanges(true);
        // Turning on blocking by itself allows changes; blocking only takes effect while a
        // transfer is marked active.
        Assert.Null(guard.CheckConfigChangeAllowed("Network.ServerBaseUrl"));
        guard.MarkTransferActive();
        Assert.Equal(ArxErrorCodes.ConfigChangeDuringTransfer().Code, guard.CheckConfigChangeAllowed("Network.ServerBaseUrl")!.Code);
        guard.MarkTransferInactive();
        // Once the transfer is inactive, changes are no longer blocked, even though blocking is
        // still switched on.
        Assert.False(guard.AreConfigChangesBlocked);
    }
}

/// <summary>L5: the transfer state machine and what counts as an interrupted transfer.</summary>
public class StateMachineTests
{
    [Fact]
    public void Moves_only_along_its_transitions_and_persists()
    {
        var machine = new TransferStateMachine();
        // A new machine refuses AllChunksSent, and Fire reports a refused event by returning
        // false.
        Assert.False(machine.Fire(TransferMachineEvent.AllChunksSent));
        Assert.True(machine.Fire(TransferMachineEvent.CreateSession));
        // CreateSession followed by PeerConnected reaches Paired.
        Assert.True(machine.Fire(TransferMachineEvent.PeerConnected));
        Assert.Equal(TransferMachineState.Paired, machine.CurrentState);
        // In Paired, exactly SessionEstablished and Error are allowed; this is a set comparison,
        // so order does not matter.
        Assert.Equal(new HashSet<TransferMachineEvent> { TransferMachineEvent.SessionEstablished, TransferMachineEvent.Error }, machine.PermittedTriggers);
        Assert.True(machine.Fire(TransferMachineEvent.Error));
        // The Failed state survives a round trip through ToPersistable and FromPersistable.
        Assert.Equal(TransferMachineState.Failed, TransferStateMachine.FromPersistable(machine.ToPersistable()).CurrentState);

        // A machine restored directly into ReceiptReceived can still move to Failed on Error.
        var verified = TransferStateMachine.FromPersistable(new PersistableState<TransferMachineState> { State = TransferMachineState.ReceiptReceived });
        Assert.True(verified.Fire(TransferMachineEvent.Error));
        Assert.Equal(TransferMachineState.Failed, verified.CurrentState);
    }

    [Fact]
    public void Finished_states_are_not_reported_as_interrupted()
    {
        // This local helper builds a saved state with 2 of 4 chunks done, in whichever machine
        // state is given.
        TransferSessionState State(TransferMachineState s) => new() { SessionId = "s", MachineState = s, TotalChunks = 4, CompletedChunks = [0, 1] };
        // Null saved state means there is nothing to resume.
        Assert.Null(FailSafeGuard.DetectIncomplete(null));
        Assert.Null(FailSafeGuard.DetectIncomplete(State(TransferMachineState.Completed)));
        Assert.Null(FailSafeGuard.DetectIncomplete(State(TransferMachineState.Cancelled)));
        // The state goes through ToJson and FromJson before detection, so the reported counts also
        // prove the JSON round trip keeps them.
        var incomplete = FailSafeGuard.DetectIncomplete(TransferSessionState.FromJson(State(TransferMachineState.Transferring).ToJson()));
        Assert.Equal(2, incomplete!.CompletedChunks);
        Assert.Equal(4, incomplete.TotalChunks);
    }
}

/// <summary>L13: network profiles and server certificate pinning.</summary>
public class NetworkSecurityTests
{
    [Fact]
    public void Profiles_are_saved_activated_and_deleted()
    {
        var store = new NetworkProfileStore();
        store.Upsert(new NetworkProfile { Name = "kontor", BaseUrl = "https://relay.local" });
        store.Upsert(new NetworkProfile { Name = "hjemme", BaseUrl = "https://home.local" });
        // SetActive returns false for a name that was never upserted.
        Assert.True(store.SetActive("kontor"));
        Assert.False(store.SetActive("ukjent"));

        var loaded = new NetworkProfileStore();
        // Loading from Serialize keeps the active selection as well as the profiles.
        loaded.Load(store.Serialize());
        Assert.Equal("https://relay.local", loaded.ActiveProfile!.BaseUrl);
        // Removing the active profile also clears the active selection, and the other profile
        // remains.
        Assert.True(loaded.Remove("kontor"));
        Assert.Null(loaded.ActiveProfile);
        Assert.Single(loaded.Profiles);
    }

    [Fact]
    public void Pin_matches_the_certificate_key_or_reports_a_mismatch()
    {
        // A P-256 self-signed certificate valid for one day gives a real public key to pin
        // against.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=relay", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var pin = ServerPinValidator.ComputeSpkiHash(cert);
        // The pin is the Base64 of the SHA-256 of the certificate's SubjectPublicKeyInfo.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(key.ExportSubjectPublicKeyInfo())), pin);

        Assert.True(ServerPinValidator.Validate(cert, pin).Valid);
        // An empty pin counts as valid.
        Assert.True(ServerPinValidator.Validate(cert, "").Valid);
        // A 32-byte hash that is not the certificate's is reported as a mismatch, passing "warn"
        // as the third argument.
        var mismatch = ServerPinValidator.Validate(cert, Convert.ToBase64String(new byte[32]), "warn");
        Assert.False(mismatch.Valid);
        // ToJson writes the result with a lower-case "valid" property.
        Assert.Contains("\"valid\":false", mismatch.ToJson());
    }
}

/// <summary>L14: the journal, retry policy and circuit breaker.</summary>
public class ReliabilityTests
{
    [Fact]
    public void Journal_rehydrates_acked_chunks_after_a_snapshot()
    {
        var dir = TestSupport.TempDir();
        using (var journal = new TransferStateJournal(dir, "t1", new InMemoryLogSink()))
        {
            journal.Open();
            journal.Append(JournalEventType.ChunkAcked, 0);
            // The snapshot covers chunk 0 only; the acknowledgement of chunk 2 and the completion
            // come after it, so rehydration has to replay the events written after the snapshot.
            journal.SaveSnapshot(new JournalSnapshot { TransferId = "t1", TotalChunks = 3, AckedChunks = [0], LastSequenceNumber = 0 });
            journal.Append(JournalEventType.ChunkAcked, 2);
            journal.Append(JournalEventType.TransferCompleted);
        }

        // A new journal instance reads back from the folder once the first one has been disposed.
        var state = new TransferStateJournal(dir, "t1", new InMemoryLogSink()).Rehydrate()!;
        // The acknowledged set is {0, 2}: 0 from the snapshot and 2 from the replayed event.
        Assert.Equal(new HashSet<long> { 0, 2 }, state.AckedChunks);
        Assert.Equal(3, state.TotalChunks);
        Assert.True(state.IsComplete);
        // A transfer id with nothing written in the folder rehydrates to null.
        Assert.Null(new TransferStateJournal(dir, "none", new InMemoryLogSink()).Rehydrate());
    }

    [Fact]
    public void Retry_delay_doubles_up_to_its_cap()
    {
        // Jitter is turned off so the delays are exact, and the cap is 3 seconds.
        var policy = new RetryPolicy(maxRetrySeconds: 3, jitterEnabled: false);
        // The asserted delays are 500 ms at attempt 0 and 2000 ms at attempt 3; at attempt 20 the
        // delay is held at the 3000 ms cap.
        Assert.Equal(500, policy.GetDelay(0).TotalMilliseconds);
        Assert.Equal(2000, policy.GetDelay(3).TotalMilliseconds);
        Assert.Equal(3000, policy.GetDelay(20).TotalMilliseconds);
        // The policy counts as exhausted once the full 3 seconds have passed since the given
        // start, and not at the start itself.
        Assert.True(policy.IsExhausted(DateTimeOffset.UtcNow.AddSeconds(-3)));
        Assert.False(policy.IsExhausted(DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task Circuit_breaker_trips_cools_down_and_closes_on_success()
    {
        // The breaker trips on the second failure, and with a cooldown of zero it reopens for a
        // trial straight away.
        var breaker = new CircuitBreaker(tripCount: 2, cooldownSeconds: 0);
        Assert.False(breaker.RecordFailure());
        // RecordFailure returns true on the failure that trips the breaker.
        Assert.True(breaker.RecordFailure());
        var slow = new CircuitBreaker(2, 60);
        slow.RecordFailure(); slow.RecordFailure();
        // With a 60-second cooldown the tripped breaker still refuses requests.
        Assert.False(slow.AllowRequest);

        // The short wait lets the zero cooldown pass, so the first breaker reports HalfOpen.
        await Task.Delay(10);
        Assert.Equal(CircuitBreaker.CircuitState.HalfOpen, breaker.State);
        // A failure while half-open trips the breaker again.
        Assert.True(breaker.RecordFailure());
        // A single success closes the breaker.
        breaker.RecordSuccess();
        Assert.Equal(CircuitBreaker.CircuitState.Closed, breaker.State);
    }
}

/// <summary>L16: the in-memory log sink and its sanitizer.</summary>
public class LoggingTests
{
    [Fact]
    public void Sink_keeps_events_up_to_its_level_sanitized_and_exports_them()
    {
        // The sink keeps at most two events and records nothing above the Normal level.
        var sink = new InMemoryLogSink(maxEvents: 2) { CurrentLevel = LogLevel.Normal };
        // A High event is above the current level, so it is never stored.
        sink.Write(new LogEvent { Level = LogLevel.High, Module = "T", EventCode = "DROPPED", Message = "x" });
        sink.Write(new LogEvent { Level = LogLevel.Light, Module = "T", EventCode = "A", Message = @"feil i C:\Users\ola\hemmelig.pdf" });
        sink.Write(new LogEvent { Level = LogLevel.Normal, Module = "T", EventCode = "B", Message = "mail ola@example.no" });
        sink.Write(new LogEvent { Level = LogLevel.Normal, Module = "T", EventCode = "C", Message = "ok" });

        // A, B and C are all stored, but the cap of two evicts the oldest, which leaves B and C.
        Assert.Equal(["B", "C"], sink.GetEvents().Select(e => e.EventCode));
        // Email addresses are masked when an event is written to the sink.
        Assert.Equal("mail [REDACTED-EMAIL]", sink.GetEvents()[0].Message);
        Assert.Contains("\"C\"", sink.ExportJson());
        sink.Clear();
        Assert.Empty(sink.GetEvents());

        // User names in both Windows and Unix home paths are removed.
        Assert.DoesNotContain("ola", LogSanitizer.Sanitize(@"feil i C:\Users\ola\hemmelig.pdf og /home/ola/doc.txt"));
        // A phone number with a country code is detected as PII.
        Assert.True(LogSanitizer.ContainsPii("ring +47 912 34 567"));
    }

    [Fact]
    public void Log_level_setting_round_trips()
    {
        var setting = LogLevelSetting.Deserialize(new LogLevelSetting { Level = LogLevel.FullDebug, MaxStoredEvents = 10 }.Serialize());
        Assert.Equal(LogLevel.FullDebug, setting.Level);
        Assert.Equal(10, setting.MaxStoredEvents);
        // The JSON literal null deserializes to a setting with level Normal.
        Assert.Equal(LogLevel.Normal, LogLevelSetting.Deserialize("null").Level);
    }
}

/// <summary>L19: settings classes through the settings store.</summary>
public class SettingsStoreTests
{
    [Fact]
    public void Settings_are_saved_to_and_loaded_from_the_store()
    {
        var store = new SettingsStore();
        // An empty store loads the default MaxItems of 5000.
        Assert.Equal(5000, ReceiptVaultSettings.LoadFrom(store).MaxItems);

        new ReceiptVaultSettings { Enabled = false, MaxItems = 12, RetentionDays = 3 }.SaveTo(store);
        new AuthZSettings { Mode = AuthZMode.TrustedOnly }.SaveTo(store);
        // A null unlock code saves without error, and the Enabled flag still loads back.
        new PilotSettings { Enabled = true, AdminUnlockCode = null! }.SaveTo(store);
        // The value here is not a number, so loading falls back to the default of 7 days.
        store.Set(RetentionSettings.Keys.TempBuffersDays, "ikke et tall");

        var vault = ReceiptVaultSettings.LoadFrom(store);
        Assert.False(vault.Enabled);
        Assert.Equal(12, vault.MaxItems);
        Assert.Equal(3, vault.RetentionDays);
        Assert.Equal(AuthZMode.TrustedOnly, AuthZSettings.LoadFrom(store).Mode);
        Assert.True(PilotSettings.LoadFrom(store).Enabled);
        Assert.Equal(7, RetentionSettings.LoadFrom(store).TempBuffersDays);
    }
}

/// <summary>L20, L21 and L10: pairing codes, ops alerts, trusted peers and authorization.</summary>
public class PairingTrustAndAlertTests
{
    [Fact]
    public void Luhn_mod_36_check_digit_catches_a_changed_character()
    {
        // The check digit is computed from the seven-character body and appended to it.
        var code = "AB12CD3" + LuhnMod36.ComputeCheckDigit("AB12CD3");
        Assert.True(LuhnMod36.IsValid(code));
        // Changing one body character (D to E) while keeping the old check digit makes the code
        // invalid.
        Assert.False(LuhnMod36.IsValid("AB12CE3" + code[^1]));
        // An empty string is invalid rather than throwing.
        Assert.False(LuhnMod36.IsValid(""));
    }

    [Fact]
    public void Ops_alerts_fire_at_their_thresholds()
    {
        // The thresholds are 10 errors per minute and 2048 MB of free disk.
        var evaluator = new OpsAlertEvaluator(errorRatePerMin: 10, diskFreeMb: 2048);
        // At 9 errors and exactly 2048 MB no alert fires; at 10 errors and 2047 MB both fire, so
        // the error threshold counts at its value and the disk threshold only below it.
        Assert.Empty(evaluator.Evaluate(9, 2048));
        var alerts = evaluator.Evaluate(10, 2047);
        // The error-rate alert comes first and the disk alert second.
        Assert.Equal(["ARX-8001", "ARX-8002"], alerts.Select(a => a.ArxCode));
        // The disk alert carries the measured free space as its value.
        Assert.Equal(2047, alerts[1].Value);
    }

    [Fact]
    public void Authz_trusts_known_peers_and_gates_unknown_ones_by_mode()
    {
        var store = new TrustedPeersStore(TestSupport.TempDir(), new InMemoryLogSink());
        var known = Core.Crypto.SignerEcdsa.GenerateSigningKeyPair().PublicKey;
        var stranger = Core.Crypto.SignerEcdsa.GenerateSigningKeyPair().PublicKey;
        // The peer is keyed by its fingerprint and stored with an alias.
        store.AddOrUpdate(FingerprintCalculator.Compute(known), known, "Kari");

        // With default settings a known peer is trusted and reported with its alias, while an
        // unknown peer is let through only with confirmation.
        var open = new AuthZChecker(store, new AuthZSettings(), new InMemoryLogSink());
        Assert.True(open.Check(known).IsTrusted);
        Assert.Equal("Kari", open.Check(known).PeerAlias);
        Assert.True(open.Check(stranger).RequiresConfirmation);

        var strict = new AuthZChecker(store, new AuthZSettings { Mode = AuthZMode.TrustedOnly }, new InMemoryLogSink());
        // TrustedOnly refuses the unknown peer and also refuses an empty public key.
        Assert.False(strict.Check(stranger).Allowed);
        Assert.False(strict.Check([]).Allowed);
        // The formatted fingerprint is three groups of five Base32 characters joined by hyphens.
        Assert.Matches("^[A-Z2-7]{5}-[A-Z2-7]{5}-[A-Z2-7]{5}$", FingerprintCalculator.ComputeFormatted(known));
        // Removal is by fingerprint and leaves the store empty.
        Assert.True(store.Remove(FingerprintCalculator.Compute(known)));
        Assert.Equal(0, store.Count);
    }
}
