/*
 * Applies Pilot Mode on top of the user's own settings. While PilotSettings.Enabled is true and no
 * admin unlock is active, it refuses changes to a fixed set of setting keys and forces TLS,
 * trusted-only authorization and pinning on when the matching Enforce flags are set. It also caps
 * the log level. The unlock flag lives only in this instance, starts false, is set by
 * TryAdminUnlock and cleared by Lock. Every check reads the shared PilotSettings object afresh, so
 * later changes to it take effect without rebuilding the enforcer.
 */
using System.Collections.Generic;
using RalteNor.Core.Logging;
using RalteNor.Core.Settings;

namespace RalteNor.Core.Policies;

/// <summary>
/// Håndterer Pilot Mode låsing og policy-enforcement.
/// Når Pilot = ON: sikkerhetskritiske innstillinger låses til secure/trusted-only.
/// </summary>
public sealed class PilotPolicyEnforcer
{
    /// <summary>
    /// Held by reference and read on each call rather than copied at construction.
    /// </summary>
    private readonly PilotSettings _settings;
    private readonly ILogSink _log;
    /// <summary>
    /// In-memory only: a new enforcer starts locked again regardless of any earlier unlock.
    /// </summary>
    private bool _adminUnlocked;

    public PilotPolicyEnforcer(PilotSettings settings, ILogSink log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Reflects the live settings object, not a value captured when the enforcer was built.
    /// </summary>
    public bool IsActive => _settings.Enabled;
    public bool IsAdminUnlocked => _adminUnlocked;

    // ============================================================
    // Admin-unlock
    // ============================================================

    public bool TryAdminUnlock(string code)
    {
        // Ordinal comparison makes the code case-sensitive and exact. This method does not check
        // Enabled, so a match sets the flag even while Pilot Mode is off.
        if (string.Equals(code, _settings.AdminUnlockCode, StringComparison.Ordinal))
        {
            _adminUnlocked = true;
            // A successful unlock is logged at Normal level, and the failure path below at Light.
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "Pilot",
                EventCode = "PILOT_ADMIN_UNLOCKED",
                Message = "Pilot mode admin unlock activated"
            });
            return true;
        }
        // A wrong code only logs; it does not clear an unlock that is already active.
        _log.Write(new LogEvent
        {
            Level = LogLevel.Light,
            Module = "Pilot",
            EventCode = "PILOT_UNLOCK_FAILED",
            Message = "Invalid pilot admin unlock code"
        });
        return false;
    }

    /// <summary>
    /// Clears the unlock unconditionally and logs even if nothing was unlocked.
    /// </summary>
    public void Lock()
    {
        _adminUnlocked = false;
        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Pilot",
            EventCode = "PILOT_ADMIN_LOCKED",
            Message = "Pilot mode admin unlock deactivated"
        });
    }

    // ============================================================
    // Locked settings
    // ============================================================

    private static readonly HashSet<string> LockedSettingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Network.ServerBaseUrl",
        "Network.UseDevTransport",
        "Network.RequireTls",
        "Security.EnableServerPinning",
        "Security.PinnedServerSpkiSha256",
        "Security.PinFailureMode",
        "AuthZ.Mode",
        "NetworkProfiles.Active"
    };

    /// <summary>
    /// Sjekker om en setting kan endres givet nåværende pilot-status.
    /// Returnerer ArxError hvis låst, ellers null.
    /// </summary>
    public ArxError? CheckSettingChangeAllowed(string settingKey)
    {
        // The order matters: a disabled Pilot Mode or an active unlock returns null before the key
        // is looked up.
        if (!_settings.Enabled) return null;
        if (_adminUnlocked) return null;

        // The set ignores case, so "network.requiretls" is blocked the same as
        // "Network.RequireTls".
        if (LockedSettingKeys.Contains(settingKey))
            return ArxErrorCodes.PilotSettingLocked(settingKey);

        return null;
    }

    // ============================================================
    // Effective values (enforced by pilot)
    // ============================================================

    /// <summary>
    /// Returnerer effective requireTls — true hvis Pilot tvinger det.
    /// </summary>
    public bool GetEffectiveRequireTls(bool userValue)
    {
        // All three conditions must hold. For example, Enabled true with EnforceRequireTls false
        // passes the user's value through unchanged.
        if (_settings.Enabled && _settings.EnforceRequireTls && !_adminUnlocked)
            return true;
        return userValue;
    }

    /// <summary>
    /// Returnerer effective AuthZ-modus — TrustedOnly hvis Pilot tvinger det.
    /// </summary>
    public string GetEffectiveAuthZMode(string userValue)
    {
        // Returns the literal "TrustedOnly"; callers must compare against this exact spelling.
        if (_settings.Enabled && _settings.EnforceTrustedOnly && !_adminUnlocked)
            return "TrustedOnly";
        return userValue;
    }

    /// <summary>
    /// Returnerer effective pinning — true hvis Pilot tvinger det.
    /// </summary>
    public bool GetEffectivePinning(bool userValue)
    {
        // EnforcePinning defaults to false in PilotSettings, so pinning is only forced when it is
        // explicitly enabled.
        if (_settings.Enabled && _settings.EnforcePinning && !_adminUnlocked)
            return true;
        return userValue;
    }

    /// <summary>
    /// Returnerer effective maksimal log-nivå-indeks i Pilot Mode.
    /// </summary>
    public int GetEffectiveMaxLogLevelIndex(int userLevelIndex)
    {
        // With Pilot Mode off or unlocked, the user's index is returned even if it is out of
        // range.
        if (!_settings.Enabled || _adminUnlocked) return userLevelIndex;
        // The match is case-sensitive, so any unlisted spelling, such as "normal", maps to 1.
        var pilotMax = _settings.MaxLogLevel switch
        {
            "Light" => 0,
            "Normal" => 1,
            "Høy" => 2,
            "FullDebug" => 3,
            _ => 1
        };
        // The cap only lowers the level. For example, a user index of 3 with MaxLogLevel "Normal"
        // gives 1, while a user index of 0 stays 0.
        return Math.Min(userLevelIndex, pilotMax);
    }

    public bool AreNetworkProfilesLocked => _settings.Enabled && _settings.LockNetworkProfiles && !_adminUnlocked;

    /// <summary>
    /// Returns the shared static set while Pilot Mode is restrictive, and a fresh empty set
    /// otherwise.
    /// </summary>
    public IReadOnlySet<string> GetLockedKeys() =>
        _settings.Enabled && !_adminUnlocked ? LockedSettingKeys : new HashSet<string>();
}
