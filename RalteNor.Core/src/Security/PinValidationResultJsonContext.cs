using System.Text.Json.Serialization;

namespace RalteNor.Core.Security;

/// <summary>
/// Provides a <see cref="JsonSerializerContext"/> that can be used to serialize or deserialize metadata-based <see cref="System.Text.Json.JsonSerializer"/> invocations.
/// </summary>
[JsonSerializable(typeof(PinValidationResult))]
internal partial class PinValidationResultJsonContext : JsonSerializerContext
{
}
