/*
 * Creates the app's shared services once, on first access, from values kept in local settings, and
 * builds a transfer orchestrator for each transfer. The lazily created services read their
 * settings only when first created, so later changes to those keys do not reach them. The plain
 * properties read or write the setting on every access. CreateOrchestrator takes the dev clients
 * or resolves the server settings, overlaid by the active network profile and then by the pilot
 * enforcer. On the server path it replaces the static API, rendezvous and relay clients, and on
 * both paths it marks a transfer active on the fail-safe guard before returning.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using System;
using RalteNor.Core;
using RalteNor.Core.Abstractions;
using RalteNor.Core.Crypto;
using RalteNor.Core.Logging;
using RalteNor.Core.Security;
using RalteNor.Core.Policies;
using RalteNor.Core.ReceiptVault;
using RalteNor.Infrastructure;
using RalteNor.Infrastructure.DevTransport;
using RalteNor.Infrastructure.RealTransport;

namespace RalteNor.Client.Services;

public static class AppServices
{
    /// <summary>
    /// The log level saved in an earlier session is applied before the sink is handed out, so the
    /// first write already uses it.
    /// </summary>
    private static readonly Lazy<InMemoryLogSink> _logSink = new(() =>
    {
        var sink = new InMemoryLogSink(500);
        var savedLevel = LocalSettingsHelper.LoadLogLevel();
        sink.CurrentLevel = savedLevel;
        return sink;
    });

    /// <summary>
    /// Both dev clients read the same latency and drop-rate keys with the same defaults. LoadDouble
    /// accepts only a stored double, so a drop rate saved as an int falls back to 0.0.
    /// </summary>
    private static readonly Lazy<DevRendezvousClient> _devRendezvous = new(() =>
        new DevRendezvousClient(
            LocalSettingsHelper.LoadInt("DevTransport.LatencyMs", 50),
            LocalSettingsHelper.LoadDouble("DevTransport.DropRate", 0.0)));

    private static readonly Lazy<DevRelayClient> _devRelay = new(() =>
        new DevRelayClient(
            LocalSettingsHelper.LoadInt("DevTransport.LatencyMs", 50),
            LocalSettingsHelper.LoadDouble("DevTransport.DropRate", 0.0),
            LocalSettingsHelper.LoadInt("DevTransport.RelayTtlMinutes", 60)));

    private static readonly Lazy<InMemoryStorage> _storage = new(() => new InMemoryStorage());

    /// <summary>
    /// The flag is stored as a string, and any value other than "true" (in any case) turns blocking
    /// off. A missing key yields "true", so blocking is on by default.
    /// </summary>
    private static readonly Lazy<FailSafeGuard> _failSafeGuard = new(() =>
    {
        var guard = new FailSafeGuard();
        var blockConfigChanges = LocalSettingsHelper.LoadString("FailSafe.BlockConfigChangesDuringTransfer", "true")
            .Equals("true", StringComparison.OrdinalIgnoreCase);
        guard.SetBlockConfigChanges(blockConfigChanges);
        return guard;
    });

    private static readonly Lazy<NetworkProfileStore> _profileStore = new(() =>
    {
        var store = new NetworkProfileStore();
        // The JSON written by SaveProfiles is read back here; a missing or empty value leaves the
        // store as constructed, without calling Load.
        var saved = LocalSettingsHelper.LoadString("NetworkProfiles.ProfilesJson", "");
        if (!string.IsNullOrEmpty(saved))
        {
            store.Load(saved);
        }
        return store;
    });

    /// <summary>
    /// Every Pilot.* key is read once, when the enforcer is first used, so changes made later in
    /// the process, including through PilotModeEnabled, do not reach it. Building the enforcer also
    /// creates the log sink.
    /// </summary>
    private static readonly Lazy<PilotPolicyEnforcer> _pilotEnforcer = new(() =>
    {
        var policies = new PilotSettings
        {
            Enabled = LocalSettingsHelper.LoadString("Pilot.Enabled", "false").Equals("true", StringComparison.OrdinalIgnoreCase),
            AdminUnlockCode = LocalSettingsHelper.LoadString("Pilot.AdminUnlockCode", "0000"),
            EnforceTrustedOnly = LocalSettingsHelper.LoadString("Pilot.EnforceTrustedOnly", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            EnforceRequireTls = LocalSettingsHelper.LoadString("Pilot.EnforceRequireTls", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            EnforcePinning = LocalSettingsHelper.LoadString("Pilot.EnforcePinning", "false").Equals("true", StringComparison.OrdinalIgnoreCase),
            LockNetworkProfiles = LocalSettingsHelper.LoadString("Pilot.LockNetworkProfiles", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            MaxLogLevel = LocalSettingsHelper.LoadString("Pilot.MaxLogLevel", "Normal")
        };
        return new PilotPolicyEnforcer(policies, LogSink);
    });

    public static PilotPolicyEnforcer PilotEnforcer => _pilotEnforcer.Value;
    public static bool PilotModeEnabled
    {
        // Read fresh on every access, so after a change within the same session this can differ
        // from what PilotEnforcer captured.
        get => LocalSettingsHelper.LoadString("Pilot.Enabled", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
        set => LocalSettingsHelper.SaveSetting("Pilot.Enabled", value ? "true" : "false");
    }
    public static bool UseDevTransport
    {
        // Stored as an int, so only an int 1 selects dev transport; a string "1" or a missing key
        // means server transport.
        get => LocalSettingsHelper.LoadInt("Network.UseDevTransport", 0) == 1;
        set => LocalSettingsHelper.SaveSetting("Network.UseDevTransport", value ? 1 : 0);
    }

    public static string ServerBaseUrl
    {
        get => LocalSettingsHelper.LoadString("Network.ServerBaseUrl", "https://transfer.example");
        set => LocalSettingsHelper.SaveSetting("Network.ServerBaseUrl", value);
    }

    public static bool RequireTls
    {
        // A missing key defaults to 1, so TLS is required until it is turned off explicitly.
        get => LocalSettingsHelper.LoadInt("Network.RequireTls", 1) == 1;
        set => LocalSettingsHelper.SaveSetting("Network.RequireTls", value ? 1 : 0);
    }

    public static int HttpTimeoutSeconds
    {
        get => LocalSettingsHelper.LoadInt("Network.HttpTimeoutSeconds", 30);
        set => LocalSettingsHelper.SaveSetting("Network.HttpTimeoutSeconds", value);
    }

    /// <summary>
    /// The receipt vault settings chosen in Settings, read on every access.
    /// </summary>
    public static ReceiptVaultSettings VaultSettings => new()
    {
        Enabled = LocalSettingsHelper.LoadString("ReceiptVault.Enabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
        MaxItems = LocalSettingsHelper.LoadInt("ReceiptVault.MaxItems", 5000),
        RetentionDays = LocalSettingsHelper.LoadInt("ReceiptVault.RetentionDays", 365),
    };

    /// <summary>
    /// Lazy&lt;T&gt; built with only a factory is thread-safe, so each of these services is created
    /// at most once, even under concurrent first access.
    /// </summary>
    public static InMemoryLogSink LogSink => _logSink.Value;
    public static DevRendezvousClient DevRendezvous => _devRendezvous.Value;
    public static DevRelayClient DevRelay => _devRelay.Value;
    public static InMemoryStorage Storage => _storage.Value;
    public static FailSafeGuard FailSafe => _failSafeGuard.Value;
    public static NetworkProfileStore ProfileStore => _profileStore.Value;

    public static bool EnableServerPinning
    {
        // Stored as the strings "true" and "false", unlike the Network flags, which are stored as
        // ints.
        get => LocalSettingsHelper.LoadString("Security.EnableServerPinning", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
        set => LocalSettingsHelper.SaveSetting("Security.EnableServerPinning", value ? "true" : "false");
    }

    public static string PinnedServerSpkiSha256
    {
        get => LocalSettingsHelper.LoadString("Security.PinnedServerSpkiSha256", "");
        set => LocalSettingsHelper.SaveSetting("Security.PinnedServerSpkiSha256", value);
    }

    public static string PinFailureMode
    {
        get => LocalSettingsHelper.LoadString("Security.PinFailureMode", "block");
        set => LocalSettingsHelper.SaveSetting("Security.PinFailureMode", value);
    }

    /// <summary>
    /// These stay null until CreateOrchestrator runs on the server path; a dev-transport call
    /// leaves them as they were.
    /// </summary>
    public static RealRendezvousClient RealRendezvous { get; private set; } = null!;
    public static ArxRelayApiClient RelayApi { get; private set; } = null!;
    public static RealRelayClient RealRelay { get; private set; } = null!;

    /// <summary>
    /// The default chunk size is 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    public static TransferOrchestrator CreateOrchestrator(int chunkSize = 8 * 1024 * 1024)
    {
        IRendezvousClient rendezvous;
        IRelayClient relay;

        if (UseDevTransport)
        {
            rendezvous = DevRendezvous;
            relay = DevRelay;
        }
        else
        {
            // Select network profile
            var baseUrl = ServerBaseUrl;
            var requireTls = RequireTls;
            var enablePinning = EnableServerPinning;
            var pinnedSpki = PinnedServerSpkiSha256;
            var pinningFailureMode = PinFailureMode;

            // Use active profile if available
            var activeProfile = ProfileStore.ActiveProfile;
            // An active profile replaces all five values, including an empty pin, rather than only
            // the fields it sets.
            if (activeProfile != null)
            {
                baseUrl = activeProfile.BaseUrl;
                requireTls = activeProfile.RequireTls;
                enablePinning = activeProfile.EnablePinning;
                pinnedSpki = activeProfile.PinnedSpkiSha256;
                pinningFailureMode = activeProfile.PinFailureMode;
            }

            // Pilot mode can force TLS and pinning on, whatever the settings or profile say.
            requireTls = PilotEnforcer.GetEffectiveRequireTls(requireTls);
            // Pilot overrides apply after the profile, so they take precedence over both the
            // settings and the profile.
            enablePinning = PilotEnforcer.GetEffectivePinning(enablePinning);

            // TLS enforcement
            if (requireTls && !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !baseUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) &&
                !baseUrl.Contains("127.0.0.1"))
            {
                throw new InvalidOperationException("TLS is required for non-localhost connections. Set Network.RequireTls=false for dev only.");
            }

            // Normalize base URL
            var normalizedBaseUrl = baseUrl.TrimEnd('/');
            // A trailing "/" is trimmed first, so a base ending in "/api/v1/" is kept as it is,
            // while a bare host gets "/api/v1" appended.
            if (!normalizedBaseUrl.EndsWith("/api/v1"))
            {
                normalizedBaseUrl += "/api/v1";
            }

            // Each call replaces the shared API client. The previous one is disposed only when no
            // transfer is running, so an orchestrator still using it keeps its client.
            if (!FailSafe.IsTransferActive) RelayApi?.Dispose();
            var fingerprint = FingerprintService.GetOrCreateFingerprint();
            // On a pin mismatch the handler logs at Light level under "Security", with the failure
            // mode in the message and the result's error code and JSON as details.
            RelayApi = new ArxRelayApiClient(normalizedBaseUrl, fingerprint, HttpTimeoutSeconds,
                ServerPinValidator.CreatePinnedHandler(enablePinning, pinnedSpki, pinningFailureMode,
                    onMismatch: result => Log(LogLevel.Light, "Security", "PIN_MISMATCH",
                        $"Server pin mismatch ({pinningFailureMode})", result.ErrorCode, result.ToJson())));
            RealRendezvous = new RealRendezvousClient(RelayApi);
            // Relay calls retry up to 5 times, waiting 1000 ms and doubling the wait each time.
            RealRelay = new RealRelayClient(RelayApi, maxRetries: 5, baseRetryMs: 1000);
            // The new clients become both the static properties and this orchestrator's transport,
            // so a later call replaces the statics but not what this orchestrator already holds.
            rendezvous = RealRendezvous;
            relay = RealRelay;
        }

        // Mark transfer as active for fail-safe protection
        FailSafe.MarkTransferActive();

        // Crypto components are created fresh for each orchestrator, while Storage and LogSink are
        // the shared singletons.
        return new TransferOrchestrator(
            new CryptoProviderAesGcm(),
            new HasherSha256(),
            new SignerEcdsa(),
            new KeyAgreementEcdh(),
            rendezvous,
            relay,
            Storage,
            LogSink,
            chunkSize);
    }

    public static void SaveProfiles()
    {
        var json = ProfileStore.Serialize();
        LocalSettingsHelper.SaveSetting("NetworkProfiles.ProfilesJson", json);
    }

    public static string CurrentTransportMode
    {
        get
        {
            // Reflects the current setting, which may differ from the transport used by
            // orchestrators created earlier.
            return UseDevTransport ? "DevTransport" : "Server";
        }
    }

    public static void Log(LogLevel level, string module, string eventCode, string message, string? errorCode = null, string? details = null)
    {
        LogSink.Write(new LogEvent
        {
            Level = level,
            Module = module,
            EventCode = eventCode,
            Message = message,
            ErrorCode = errorCode,
            Details = details
        });
    }
}
