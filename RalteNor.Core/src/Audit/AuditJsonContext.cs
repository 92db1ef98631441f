namespace RalteNor.Core.Audit;

using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSerializable(typeof(AuditChain))]
[JsonSerializable(typeof(AuditIndex))]
[JsonSerializable(typeof(AuditEvent))]
[JsonSerializable(typeof(AuditVerificationResult))]
internal partial class AuditJsonContext : JsonSerializerContext
{
}
