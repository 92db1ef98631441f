/*
 * Setting keys for supply-chain checks: whether vulnerabilities fail the check, the minimum
 * severity that fails it, and SBOM generation.
 */
namespace RalteNor.Core.Settings;

public static class SupplyChainSettings
{
    public const string FailOnVulnerabilities = "SupplyChain.FailOnVulnerabilities";
    public const string MinSeverityToFail = "SupplyChain.MinSeverityToFail";
    public const string GenerateSbom = "SupplyChain.GenerateSbom";
}
