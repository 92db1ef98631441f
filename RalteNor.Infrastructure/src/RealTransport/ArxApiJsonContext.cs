using System.Text.Json.Serialization;

namespace RalteNor.Infrastructure.RealTransport
{
    [JsonSerializable(typeof(ArxResponse))]
    [JsonSerializable(typeof(ArxApiError))]
    [JsonSerializable(typeof(ArxApiMeta))]
    [JsonSerializable(typeof(HealthzResponse))]
    [JsonSerializable(typeof(SessionCreateRequest))]
    [JsonSerializable(typeof(SessionCreateData))]
    [JsonSerializable(typeof(SessionJoinRequest))]
    [JsonSerializable(typeof(SessionJoinData))]
    [JsonSerializable(typeof(SessionStatusData))]
    [JsonSerializable(typeof(TransferCreateRequest))]
    [JsonSerializable(typeof(TransferCreateData))]
    [JsonSerializable(typeof(TransferStatusData))]
    [JsonSerializable(typeof(ChunkUploadData))]
    [JsonSerializable(typeof(MissingChunksData))]
    [JsonSerializable(typeof(KeyExchangeRequest))]
    [JsonSerializable(typeof(KeyExchangeData))]
    [JsonSerializable(typeof(ManifestStoreRequest))]
    [JsonSerializable(typeof(ManifestExchangeData))]
    internal partial class ArxApiJsonContext : JsonSerializerContext
    {
    }
}
