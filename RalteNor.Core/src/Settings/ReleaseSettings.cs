/*
 * Setting keys for release builds: deterministic builds and whether artifacts include an SBOM.
 */
namespace RalteNor.Core.Settings;

public static class ReleaseSettings
{
    public const string DeterministicBuilds = "Release.DeterministicBuilds";
    public const string IncludeSbomInArtifacts = "Release.IncludeSbomInArtifacts";
}
