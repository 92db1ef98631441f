namespace RalteNor.Core.Trust;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(TrustedPeersList))]
internal partial class TrustedPeersJsonContext : JsonSerializerContext
{
}
