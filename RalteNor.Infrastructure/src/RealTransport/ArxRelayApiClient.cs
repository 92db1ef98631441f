/*
 * Speaks the relay's JSON HTTP API for session creation and joining, key and manifest exchange,
 * transfer registration, chunk upload and download, and missing-chunk queries. Each JSON call goes
 * through GetAsync, PostAsync or PutJsonAsync. These join a path to the trimmed base URL and pass
 * the reply to ParseResponseAsync, which unwraps the common envelope into a typed ArxResponse.
 * When the body gives no delay, ParseResponseAsync copies a Retry-After header into the error.
 * Chunks travel as raw bytes with a SHA-256 hex hash header in both directions. One HttpClient
 * carries the fingerprint and Accept headers, is shared by all calls and is released by Dispose.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalteNor.Infrastructure.RealTransport;

public sealed class ArxRelayApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    /// <summary>
    /// Device fingerprint, sent as the X-Fingerprint header on every request and also inside the
    /// session create and join bodies.
    /// </summary>
    private readonly string _fingerprint;

    public string Fingerprint => _fingerprint;

    public ArxRelayApiClient(
        string baseUrl,
        string fingerprint,
        int httpTimeoutSeconds = 120,
        HttpMessageHandler? handler = null)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _fingerprint = fingerprint;

        // A handler, when given, carries the server certificate pinning.
        _http = new HttpClient(handler ?? new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(httpTimeoutSeconds),
        };
        // Default headers go out on every request from this client, so the fingerprint also
        // reaches chunk, status and health calls, which have no body field for it.
        _http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.Add("X-Fingerprint", fingerprint);
    }

    public async Task<HealthzResponse?> CheckHealthAsync(
        CancellationToken ct = default)
    {
        var healthUrl = _baseUrl.Replace("/api/v1", "") + "/healthz";
        var response = await _http.GetAsync(healthUrl, ct);

        // A non-success status yields a synthetic 'down' result instead of throwing, but network
        // failures still surface as exceptions from GetAsync.
        if (!response.IsSuccessStatusCode)
            return new HealthzResponse { Status = "down" };

        return await response.Content.ReadFromJsonAsync(
            ArxApiJsonContext.Default.HealthzResponse, ct);
    }

    public async Task<ArxResponse<SessionCreateData>> CreateSessionAsync(
        CancellationToken ct = default)
    {
        var request = new SessionCreateRequest { Fingerprint = _fingerprint };

        return await PostAsync<SessionCreateData>(
            "/session/create",
            request,
            ArxApiJsonContext.Default.SessionCreateRequest,
            ct);
    }

    public async Task<ArxResponse<SessionJoinData>> JoinSessionAsync(
        string code, CancellationToken ct = default)
    {
        // Spaces are stripped and letters upper-cased before the check, so 'ab12 cd34' is
        // validated and sent as 'AB12CD34'.
        var clean = code.Replace(" ", "").ToUpperInvariant();
        // A code rejected by LuhnMod36.IsValid gets a non-retryable ARX-1005 failure envelope
        // built locally, and no request reaches the server.
        if (!Core.Pairing.LuhnMod36.IsValid(clean))
        {
            return new ArxResponse<SessionJoinData>
            {
                Ok = false,
                Error = new ArxApiError
                {
                    Code = "ARX-1005",
                    Message = "Ugyldig paringskode (kontrollsiffer feil)",
                    Retryable = false,
                },
            };
        }

        var request = new SessionJoinRequest
        {
            Code = clean,
            Fingerprint = _fingerprint,
        };

        return await PostAsync<SessionJoinData>(
            "/session/join",
            request,
            ArxApiJsonContext.Default.SessionJoinRequest,
            ct);
    }

    public async Task<ArxResponse<SessionStatusData>> GetSessionStatusAsync(
        string sessionId, CancellationToken ct = default)
    {
        // Ids are escaped with Uri.EscapeDataString so that a '/' or '?' inside an id stays within
        // one path segment.
        return await GetAsync<SessionStatusData>(
            $"/session/{Uri.EscapeDataString(sessionId)}/status", ct);
    }

    public async Task<ArxResponse<TransferCreateData>> CreateTransferAsync(
        string sessionId,
        string filename,
        string mimeType,
        long sizeBytes,
        int totalChunks,
        string fileHash,
        CancellationToken ct = default)
    {
        var request = new TransferCreateRequest
        {
            Filename = filename,
            MimeType = mimeType,
            SizeBytes = sizeBytes,
            TotalChunks = totalChunks,
            FileHash = fileHash,
        };

        return await PostAsync<TransferCreateData>(
            $"/session/{Uri.EscapeDataString(sessionId)}/transfer",
            request,
            ArxApiJsonContext.Default.TransferCreateRequest,
            ct);
    }

    public async Task<ArxResponse<TransferStatusData>> GetTransferStatusAsync(
        string transferId, CancellationToken ct = default)
    {
        return await GetAsync<TransferStatusData>(
            $"/transfer/{Uri.EscapeDataString(transferId)}/status", ct);
    }

    public async Task<ArxResponse<ChunkUploadData>> UploadChunkAsync(
        string transferId,
        int chunkIndex,
        byte[] encryptedData,
        CancellationToken ct = default)
    {
        // The lowercase hex SHA-256 of exactly the bytes being sent goes in X-Chunk-Hash, so the
        // relay can check what it received.
        var hash = Convert.ToHexString(
            SHA256.HashData(encryptedData)).ToLowerInvariant();

        // The chunk upload is a raw octet-stream PUT rather than JSON, but its reply is still
        // parsed as the standard envelope.
        var request = new HttpRequestMessage(
            HttpMethod.Put,
            $"{_baseUrl}/transfers/{Uri.EscapeDataString(transferId)}/chunks/{chunkIndex}");

        request.Content = new ByteArrayContent(encryptedData);
        request.Content.Headers.ContentType =
            new MediaTypeHeaderValue("application/octet-stream");
        request.Headers.Add("X-Chunk-Hash", hash);

        var response = await _http.SendAsync(request, ct);
        return await ParseResponseAsync<ChunkUploadData>(response, ct);
    }

    public async Task<(byte[]? Data, string ChunkHash)> DownloadChunkAsync(
        string transferId,
        int chunkIndex,
        CancellationToken ct = default)
    {
        var response = await _http.GetAsync(
            $"{_baseUrl}/transfers/{Uri.EscapeDataString(transferId)}/chunks/{chunkIndex}",
            ct);

        // Any non-success status throws HttpRequestException here, before the body or the hash
        // header is read.
        response.EnsureSuccessStatusCode();

        var data = await response.Content.ReadAsByteArrayAsync(ct);

        // If the relay sends several X-Chunk-Hash values, only the first is compared; an absent
        // header leaves serverHash empty.
        var serverHash = response.Headers.TryGetValues(
            "X-Chunk-Hash", out var hashValues)
            ? hashValues.First()
            : string.Empty;

        var localHash = Convert.ToHexString(
            SHA256.HashData(data)).ToLowerInvariant();

        // The check is skipped when the relay sent no hash; otherwise a case-insensitive mismatch
        // throws ArxIntegrityException. The hash returned is always the one computed locally.
        if (!string.IsNullOrEmpty(serverHash) &&
            !string.Equals(localHash, serverHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArxIntegrityException(
                $"Chunk {chunkIndex}: hash mismatch (local={localHash}, server={serverHash})");
        }

        return (data, localHash);
    }

    /// <summary>
    /// Throwing counterpart of GetMissingChunksAsync. A failure without an error object becomes
    /// ARX-5001 and non-retryable; a success yields the decoded list of indices.
    /// </summary>
    public async Task<IReadOnlyList<int>> GetMissingChunkIndicesAsync(
        string transferId, CancellationToken ct = default)
    {
        var resp = await GetMissingChunksAsync(transferId, ct);
        // A failed or empty response throws, so it is never read as "nothing missing".
        if (!resp.Ok || resp.Data is null)
            throw new ArxRelayException(resp.Error?.Code ?? "ARX-5001",
                resp.Error?.Message ?? "Missing chunks query failed", resp.Error?.Retryable ?? false);
        return ParseMissingChunks(resp.Data);
    }

    public async Task<ArxResponse<MissingChunksData>> GetMissingChunksAsync(
        string transferId, CancellationToken ct = default)
    {
        return await GetAsync<MissingChunksData>(
            $"/transfers/{Uri.EscapeDataString(transferId)}/missing", ct);
    }

    public async Task<ArxResponse<KeyExchangeData>> PutKeyExchangeAsync(
        string sessionId,
        string role,
        string ecdhPublicBase64,
        string ecdsaPublicBase64,
        CancellationToken ct = default)
    {
        var request = new KeyExchangeRequest
        {
            EcdhPublic = ecdhPublicBase64,
            EcdsaPublic = ecdsaPublicBase64,
        };

        return await PutJsonAsync<KeyExchangeData>(
            $"/session/{Uri.EscapeDataString(sessionId)}/keys/{Uri.EscapeDataString(role)}",
            request,
            ArxApiJsonContext.Default.KeyExchangeRequest,
            ct);
    }

    public async Task<ArxResponse<KeyExchangeData>> GetKeyExchangeAsync(
        string sessionId,
        string role,
        CancellationToken ct = default)
    {
        return await GetAsync<KeyExchangeData>(
            $"/session/{Uri.EscapeDataString(sessionId)}/keys/{Uri.EscapeDataString(role)}",
            ct);
    }

    public async Task<ArxResponse<ManifestExchangeData>> PutManifestAsync(
        string sessionId,
        string manifestJson,
        string transferId,
        CancellationToken ct = default)
    {
        var request = new ManifestStoreRequest
        {
            ManifestJson = manifestJson,
            TransferId = transferId,
        };

        return await PutJsonAsync<ManifestExchangeData>(
            $"/session/{Uri.EscapeDataString(sessionId)}/manifest",
            request,
            ArxApiJsonContext.Default.ManifestStoreRequest,
            ct);
    }

    public async Task<ArxResponse<ManifestExchangeData>> GetManifestAsync(
        string sessionId, CancellationToken ct = default)
    {
        return await GetAsync<ManifestExchangeData>(
            $"/session/{Uri.EscapeDataString(sessionId)}/manifest", ct);
    }

    /// <summary>
    /// Decodes the relay's missing-chunk report into indices. A MissingCount of 0 returns early
    /// whatever the format, and an unrecognised Format string gives an empty list, which
    /// GetStoredChunkIndicesAsync then counts as every chunk stored.
    /// </summary>
    public static IReadOnlyList<int> ParseMissingChunks(MissingChunksData data)
    {
        if (data.MissingCount == 0)
            return Array.Empty<int>();

        if (data.Format == "ranges")
            return ParseRanges(data.Missing, data.TotalChunks);

        if (data.Format == "bitmap")
            return ParseBitmap(data.Missing.GetString() ?? string.Empty, data.TotalChunks);

        return Array.Empty<int>();
    }

    private static IReadOnlyList<int> ParseRanges(
        JsonElement rangesElement, int totalChunks)
    {
        var missing = new List<int>();
        // Missing must be an array of two-element [from, to] pairs; any other shape yields an
        // empty list, and malformed pairs are skipped one at a time.
        if (rangesElement.ValueKind != JsonValueKind.Array)
            return missing;

        foreach (var range in rangesElement.EnumerateArray())
        {
            if (range.ValueKind != JsonValueKind.Array || range.GetArrayLength() != 2)
                continue;

            var from = range[0].GetInt32();
            var to = range[1].GetInt32();

            // Both ends of a range are inclusive and indices are clipped to totalChunks; with 10
            // chunks, [[2,4],[8,12]] gives 2, 3, 4, 8, 9.
            for (var i = from; i <= to && i < totalChunks; i++)
                missing.Add(i);
        }

        return missing;
    }

    /// <summary>
    /// The bitmap is a hex string with one bit per chunk, most significant bit first; a set bit
    /// marks the chunk as present and a clear bit as missing.
    /// </summary>
    private static IReadOnlyList<int> ParseBitmap(string hexBitmap, int totalChunks)
    {
        if (string.IsNullOrEmpty(hexBitmap))
            return Array.Empty<int>();

        // Convert.FromHexString throws FormatException on odd-length or non-hex input, and this
        // method does not catch it.
        var bitmap = Convert.FromHexString(hexBitmap);
        var missing = new List<int>();

        for (var i = 0; i < totalChunks; i++)
        {
            // Example: hex 'F0' with 8 chunks is 11110000, so chunks 0-3 land on set bits
            // (present) and chunks 4-7 on clear bits (missing). Chunks beyond the bitmap's last
            // byte are not reported as missing.
            var byteIndex = i / 8;
            var bitIndex = 7 - i % 8;
            if (byteIndex < bitmap.Length && (bitmap[byteIndex] & (1 << bitIndex)) == 0)
                missing.Add(i);
        }

        return missing;
    }

    /// <summary>
    /// Each typed GET ends here, and the reply is unwrapped by ParseResponseAsync whatever its
    /// status code.
    /// </summary>
    private async Task<ArxResponse<T>> GetAsync<T>(
        string path, CancellationToken ct)
    {
        var response = await _http.GetAsync(_baseUrl + path, ct);
        return await ParseResponseAsync<T>(response, ct);
    }

    /// <summary>
    /// Serialises the body with the JsonTypeInfo the caller supplies, posts it as UTF-8 JSON and
    /// unwraps the envelope like every other call.
    /// </summary>
    private async Task<ArxResponse<T>> PostAsync<T>(
        string path, object body,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo bodyTypeInfo,
        CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(body, bodyTypeInfo);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _http.PostAsync(_baseUrl + path, content, ct);
        return await ParseResponseAsync<T>(response, ct);
    }

    /// <summary>
    /// Same steps as PostAsync but using PUT; used for the key and manifest exchange.
    /// </summary>
    private async Task<ArxResponse<T>> PutJsonAsync<T>(
        string path, object body,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo bodyTypeInfo,
        CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(body, bodyTypeInfo);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _http.PutAsync(_baseUrl + path, content, ct);
        return await ParseResponseAsync<T>(response, ct);
    }

    /// <summary>
    /// The body is read as the untyped envelope regardless of HTTP status, so an error reply with a
    /// JSON body still arrives as Ok=false together with its error object.
    /// </summary>
    private async Task<ArxResponse<T>> ParseResponseAsync<T>(
        HttpResponseMessage response, CancellationToken ct)
    {
        var envelope = await response.Content.ReadFromJsonAsync(
            ArxApiJsonContext.Default.ArxResponse, ct);

        // A JSON null body maps to a local ARX-0000 failure rather than a null result.
        if (envelope is null)
        {
            return new ArxResponse<T>
            {
                Ok = false,
                Error = new ArxApiError { Code = "ARX-0000", Message = "Null response from server" },
            };
        }

        if (envelope.Error is not null)
        {
            // A delay already in the body wins; the Retry-After header is copied only when the
            // body has none. A delta of 30 s gives 30, an absolute date 10 s ahead gives 10, and a
            // date in the past is floored to 1.
            if (envelope.Error.RetryAfterSeconds is null &&
                response.Headers.RetryAfter is not null)
            {
                if (response.Headers.RetryAfter.Delta.HasValue)
                    envelope.Error.RetryAfterSeconds = (int)response.Headers.RetryAfter.Delta.Value.TotalSeconds;
                else if (response.Headers.RetryAfter.Date.HasValue)
                {
                    var delta = response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow;
                    envelope.Error.RetryAfterSeconds = Math.Max(1, (int)delta.TotalSeconds);
                }
            }
        }

        T? data = default;
        // Data is deserialised only for a successful envelope whose payload is not JSON null, with
        // case-insensitive property matching. Otherwise Data stays default, while Error and Meta
        // are passed through either way.
        if (envelope.Ok && envelope.Data.HasValue &&
            envelope.Data.Value.ValueKind != JsonValueKind.Null)
        {
            data = envelope.Data.Value.Deserialize<T>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }

        return new ArxResponse<T>
        {
            Ok = envelope.Ok,
            Data = data,
            Error = envelope.Error,
            Meta = envelope.Meta,
        };
    }

    public void Dispose() => _http.Dispose();
}
