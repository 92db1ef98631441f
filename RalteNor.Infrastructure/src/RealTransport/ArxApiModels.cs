/*
 * Data types that System.Text.Json maps to and from the relay's JSON: the envelope with ok, data,
 * error and meta, and the request and data bodies of the session, key, manifest, transfer and
 * chunk routes. ArxResponse keeps data as a raw JsonElement, so the envelope can be read before
 * the type of its data is known. ArxResponse<T> carries the same fields with data bound.
 * Properties marked JsonPropertyName keep their camelCase wire names whatever their C# names are.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Infrastructure.RealTransport;

/// <summary>
/// The relay's JSON envelope as it arrives on the wire; Data is bound to its type afterwards.
/// </summary>
public sealed class ArxResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    /// <summary>
    /// Null when data is absent or JSON null, as in an error envelope.
    /// </summary>
    [JsonPropertyName("data")] public JsonElement? Data { get; set; }
    [JsonPropertyName("error")] public ArxApiError? Error { get; set; }
    [JsonPropertyName("meta")] public ArxApiMeta? Meta { get; set; }
}

/// <summary>
/// The envelope with its data bound to T.
/// </summary>
public sealed class ArxResponse<T>
{
    /// <summary>
    /// These properties carry no JsonPropertyName attributes, unlike ArxResponse. If this type is
    /// serialized directly, its JSON names follow the serializer options.
    /// </summary>
    public bool Ok { get; set; }
    public T? Data { get; set; }
    public ArxApiError? Error { get; set; }
    public ArxApiMeta? Meta { get; set; }
}

public sealed class ArxApiError
{
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Retryable is false when the field is absent. RetryAfterSeconds is null when the error gives
    /// no delay.
    /// </summary>
    [JsonPropertyName("retryable")] public bool Retryable { get; set; }
    [JsonPropertyName("retryAfterSeconds")] public int? RetryAfterSeconds { get; set; }
}

public sealed class ArxApiMeta
{
    [JsonPropertyName("requestId")] public string? RequestId { get; set; }
    /// <summary>
    /// Kept as a string and not parsed into a date type.
    /// </summary>
    [JsonPropertyName("serverTime")] public string? ServerTime { get; set; }
}

public sealed class HealthzResponse
{
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
}

public sealed class SessionCreateRequest
{
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = string.Empty;
}

public sealed class SessionCreateData
{
    [JsonPropertyName("sessionId")] public string SessionId { get; set; } = string.Empty;
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Kept as the raw string from the relay. Nothing parses it into a date here.
    /// </summary>
    [JsonPropertyName("expiresAt")] public string? ExpiresAt { get; set; }
}

public sealed class SessionJoinRequest
{
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = string.Empty;
}

public sealed class SessionJoinData
{
    [JsonPropertyName("sessionId")] public string SessionId { get; set; } = string.Empty;
}

public sealed class SessionStatusData
{
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
}

public sealed class TransferCreateRequest
{
    [JsonPropertyName("filename")] public string Filename { get; set; } = string.Empty;
    [JsonPropertyName("mimeType")] public string MimeType { get; set; } = string.Empty;
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("totalChunks")] public int TotalChunks { get; set; }
    [JsonPropertyName("fileHash")] public string FileHash { get; set; } = string.Empty;
}

public sealed class TransferCreateData
{
    [JsonPropertyName("transferId")] public string TransferId { get; set; } = string.Empty;
}

public sealed class TransferStatusData
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("filename")] public string? Filename { get; set; }
}

/// <summary>
/// This type has no properties, so any fields in the data of a chunk upload reply are dropped when
/// it is bound.
/// </summary>
public sealed class ChunkUploadData
{
}

/// <summary>
/// Missing is a list of inclusive [from,to] ranges ("ranges") or a hex bitmap of stored chunks
/// ("bitmap").
/// </summary>
public sealed class MissingChunksData
{
    [JsonPropertyName("totalChunks")] public int TotalChunks { get; set; }
    [JsonPropertyName("missingCount")] public int MissingCount { get; set; }
    [JsonPropertyName("format")] public string Format { get; set; } = string.Empty;
    /// <summary>
    /// Kept as a JsonElement because its shape depends on Format. A reader must switch on Format
    /// before walking it. For example, with format "ranges", [[0,2],[5,5]] means chunks 0, 1, 2 and
    /// 5 are missing, four in all, which should match missingCount.
    /// </summary>
    [JsonPropertyName("missing")] public JsonElement Missing { get; set; }
}

public sealed class KeyExchangeRequest
{
    [JsonPropertyName("ecdhPublic")] public string EcdhPublic { get; set; } = string.Empty;
    [JsonPropertyName("ecdsaPublic")] public string EcdsaPublic { get; set; } = string.Empty;
}

public sealed class KeyExchangeData
{
    /// <summary>
    /// Both keys are nullable, so a reply that lacks one binds it as null rather than failing.
    /// </summary>
    [JsonPropertyName("ecdhPublic")] public string? EcdhPublic { get; set; }
    [JsonPropertyName("ecdsaPublic")] public string? EcdsaPublic { get; set; }
}

public sealed class ManifestStoreRequest
{
    [JsonPropertyName("manifestJson")] public string ManifestJson { get; set; } = string.Empty;
    [JsonPropertyName("transferId")] public string TransferId { get; set; } = string.Empty;
}

public sealed class ManifestExchangeData
{
    /// <summary>
    /// Nullable for the same reason: a reply without these fields binds with nulls.
    /// </summary>
    [JsonPropertyName("manifestJson")] public string? ManifestJson { get; set; }
    [JsonPropertyName("transferId")] public string? TransferId { get; set; }
}
