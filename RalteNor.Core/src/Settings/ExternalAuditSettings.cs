/*
 * Setting keys for external audit bundles: masking hashes and including the commit hash.
 */
namespace RalteNor.Core.Settings;

public static class ExternalAuditSettings
{
    public const string BundleMaskHashes = "ExternalAudit.BundleMaskHashes";
    public const string IncludeCommitHash = "ExternalAudit.IncludeCommitHash";
}
