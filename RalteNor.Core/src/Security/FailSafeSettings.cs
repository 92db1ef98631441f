/*
 * Setting keys for fail-safe behaviour: resuming automatically at start, blocking config changes
 * during a transfer, and the offline prompt delay in minutes.
 */
namespace RalteNor.Core.Security;

public static class FailSafeSettings
{
    public const string AutoResumeOnStart = "FailSafe.AutoResumeOnStart";
    public const string BlockConfigChangesDuringTransfer = "FailSafe.BlockConfigChangesDuringTransfer";
    public const string OfflinePromptMinutes = "FailSafe.OfflinePromptMinutes";
}
