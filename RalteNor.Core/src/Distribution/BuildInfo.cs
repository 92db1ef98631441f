/*
 * Describes which build of an assembly is running and on what, as a record that can be written as
 * JSON. FromAssembly reads the version, commit, build date and configuration from the assembly's
 * attributes, and uses "0.0.0" or "unknown" when one is absent. ToJson then writes the result
 * through a source-generated serializer context.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Distribution;

public sealed class BuildInfo
{
    [JsonPropertyName("version")] public string Version { get; init; } = "0.0.0";
    [JsonPropertyName("gitCommit")] public string GitCommit { get; init; } = "unknown";
    [JsonPropertyName("buildDate")] public string BuildDate { get; init; } = "unknown";
    [JsonPropertyName("configuration")] public string Configuration { get; init; } = "unknown";
    [JsonPropertyName("runtime")] public string Runtime { get; init; } = RuntimeInformation.RuntimeIdentifier;
    [JsonPropertyName("dotnetVersion")] public string DotnetVersion { get; init; } = Environment.Version.ToString();
    [JsonPropertyName("os")] public string Os { get; init; } = RuntimeInformation.OSDescription;

    public static BuildInfo FromAssembly(Assembly? assembly = null)
    {
        assembly ??= Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? version;
        var gitCommit = "unknown";
        var plusIdx = informational.IndexOf('+');
        // The commit is the text after the first '+', cut to eight characters: "1.2.3+abcdef1234"
        // yields "abcdef12", while a trailing '+' or no '+' leaves "unknown".
        if (plusIdx >= 0 && plusIdx + 1 < informational.Length)
        {
            gitCommit = informational[(plusIdx + 1)..];
            if (gitCommit.Length > 8) gitCommit = gitCommit[..8];
        }
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate");
        var buildDate = metadata?.Key == "BuildDate" ? metadata.Value ?? "unknown" : "unknown";
        // The configuration that built the assembly, as the SDK records it.
        var configuration = assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "unknown";
        // Runtime, DotnetVersion and Os are not set here, so they keep their initializers and
        // describe the current process rather than the build machine.
        return new BuildInfo { Version = version, GitCommit = gitCommit, BuildDate = buildDate, Configuration = configuration };
    }

    public string ToJson() => JsonSerializer.Serialize(this, BuildInfoJsonContext.Default.BuildInfo);
}

[JsonSerializable(typeof(BuildInfo))]
internal partial class BuildInfoJsonContext : JsonSerializerContext
{
}
