/*
 * Setting keys for requiring TLS and for server pinning: an enable flag, the pinned SPKI SHA-256
 * value and the failure mode.
 */
namespace RalteNor.Core.Security;

public static class SecuritySettings
{
    public const string RequireTls = "Security.RequireTls";
    public const string EnableServerPinning = "Security.EnableServerPinning";
    public const string PinnedServerSpkiSha256 = "Security.PinnedServerSpkiSha256";
    public const string PinFailureMode = "Security.PinFailureMode";
}
