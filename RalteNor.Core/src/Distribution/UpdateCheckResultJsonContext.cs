using System.Text.Json.Serialization;

namespace RalteNor.Core.Distribution
{
    /// <summary>
    ///     Source-generated JSON context for UpdateCheckResult — replaces reflection-based serialization.
    /// </summary>
    [JsonSerializable(typeof(UpdateCheckResult))]
    internal partial class UpdateCheckResultJsonContext : JsonSerializerContext
    {
    }
}
