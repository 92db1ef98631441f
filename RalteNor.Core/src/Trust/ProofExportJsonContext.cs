using System.Text.Json.Serialization;

namespace RalteNor.Core.Trust;

[JsonSerializable(typeof(ProofExportData))]
internal partial class ProofExportJsonContext : JsonSerializerContext
{
}
