/*
 * Adapts ArxRelayApiClient to the IRelayClient interface for chunked relay transfers. The shared
 * state is a transfer id, set by RegisterTransferAsync, SetTransferId or a constructor. The chunk,
 * missing-chunk and status methods all read it, so it must be set before they are called.
 * StoreChunkAsync retries uploads with exponential backoff and jitter. Most query methods turn
 * network failures into null, empty or all-missing results instead of throwing. The API client is
 * disposed here only when this class created it.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using RalteNor.Core.Abstractions;

namespace RalteNor.Infrastructure.RealTransport;

public sealed class RealRelayClient : IRelayClient, IDisposable
{
    private readonly ArxRelayApiClient _api;
    /// <summary>
    /// True only when the string-URL constructor built _api; otherwise the caller keeps ownership
    /// and Dispose leaves the client alone.
    /// </summary>
    private readonly bool _ownsApi;
    private readonly int _maxRetries;
    private readonly int _baseRetryMs;
    /// <summary>
    /// Current transfer id. While it is null, StoreChunkAsync and FetchChunkAsync throw, and the
    /// query methods return their fallback results.
    /// </summary>
    private string? _transferId;

    public string? TransferId => _transferId;

    /// <summary>
    /// Set the transfer ID after RegisterTransferAsync.
    /// </summary>
    public void SetTransferId(string transferId)
    {
        _transferId = transferId;
    }

    public RealRelayClient(ArxRelayApiClient apiClient, int maxRetries = 5, int baseRetryMs = 1000)
    {
        _api = apiClient;
        _ownsApi = false;
        _maxRetries = maxRetries;
        _baseRetryMs = baseRetryMs;
    }

    public RealRelayClient(ArxRelayApiClient apiClient, string? transferId, int maxRetries = 5, int baseRetryMs = 1000)
    {
        _api = apiClient;
        _ownsApi = false;
        _transferId = transferId;
        _maxRetries = maxRetries;
        _baseRetryMs = baseRetryMs;
    }

    public RealRelayClient(
        string serverBaseUrl,
        string? transferId,
        int httpTimeoutSeconds = 120,
        int maxRetries = 5,
        int baseRetryMs = 1000)
    {
        // Normalize: accept both "http://host:8443" and "http://host:8443/api/v1"
        var normalized = serverBaseUrl.TrimEnd('/');
        if (!normalized.EndsWith("/api/v1"))
            normalized += "/api/v1";

        var fp = FingerprintService.GetOrCreateFingerprint();
        _api = new ArxRelayApiClient(normalized, fp, httpTimeoutSeconds);
        _ownsApi = true;
        _transferId = transferId;
        _maxRetries = maxRetries;
        _baseRetryMs = baseRetryMs;
    }

    public async Task<string> RegisterTransferAsync(
        string sessionId,
        string filename,
        string mimeType,
        long sizeBytes,
        int totalChunks,
        string fileHash,
        CancellationToken ct = default)
    {
        var response = await _api.CreateTransferAsync(
            sessionId, filename, mimeType, sizeBytes, totalChunks, fileHash, ct);

        // A failure without an error object becomes ARX-5001; the server's retryable flag and
        // delay are carried into the exception.
        if (!response.Ok || response.Data is null)
        {
            var error = response.Error ?? new ArxApiError { Code = "ARX-5001", Message = "Transfer create failed" };
            throw new ArxRelayException(
                error.Code, error.Message, error.Retryable, error.RetryAfterSeconds);
        }

        // Stored so that later chunk and status calls on this instance target the new transfer.
        _transferId = response.Data.TransferId;
        return _transferId;
    }

    public async Task StoreChunkAsync(
        string sessionId,
        long chunkIndex,
        byte[] ciphertext,
        CancellationToken cancellationToken = default)
    {
        var tid = _transferId ?? throw new InvalidOperationException(
            "TransferId not set. Call RegisterTransferAsync first.");

        // Only the upload is retried; WithRetryAsync decides from the exception's Retryable flag
        // and delay.
        await WithRetryAsync(async () =>
        {
            var result = await _api.UploadChunkAsync(
                tid, (int)chunkIndex, ciphertext, cancellationToken);

            if (!result.Ok)
            {
                var err = result.Error ?? new ArxApiError { Code = "ARX-5001", Message = "Chunk upload failed" };

                // Idempotent: ChunkExists (ARX-1008) or TransferComplete (ARX-1010)
                // are not errors; chunk already stored.
                if (err.Code is "ARX-1008" or "ARX-1010")
                    return;

                // Terminal: Validation, Quota, AntiAbuse errors. Retry won't help.
                if (err.Code is "ARX-1009" or "ARX-1012" or "ARX-1007" or "ARX-1020" or "ARX-1021")
                    throw new ArxRelayException(err.Code, err.Message, retryable: false);

                // Any other refusal keeps the server's Retryable flag and delay, so WithRetryAsync
                // can back off on it.
                throw new ArxRelayException(err.Code, err.Message, err.Retryable, err.RetryAfterSeconds);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// One upload of a chunk. A chunk the relay already holds counts as stored; a retryable
    /// refusal, such as a rate limit, or a network failure returns false for the caller to retry;
    /// any other refusal throws.
    /// </summary>
    public async Task<bool> PushChunkAsync(
        string sessionId,
        string transferId,
        long chunkIndex,
        byte[] data,
        long offset,
        CancellationToken cancellationToken = default)
    {
        ArxResponse<ChunkUploadData> result;
        try
        {
            // Uses the transferId argument rather than the stored _transferId, and makes a single
            // attempt.
            result = await _api.UploadChunkAsync(transferId, (int)chunkIndex, data, cancellationToken);
        }
        catch (HttpRequestException)
        {
            return false;
        }

        var err = result.Error ?? new ArxApiError { Code = "ARX-5001", Message = "Chunk upload failed" };
        if (result.Ok || err.Code is "ARX-1008" or "ARX-1010")
            return true;
        if (err.Retryable)
            return false;
        throw new ArxRelayException(err.Code, err.Message, err.Retryable, err.RetryAfterSeconds);
    }

    public async Task<byte[]?> FetchChunkAsync(
        string sessionId,
        long chunkIndex,
        CancellationToken cancellationToken = default)
    {
        var tid = _transferId ?? throw new InvalidOperationException(
            "TransferId not set. Call RegisterTransferAsync first.");

        // A non-success status, a network failure and a hash mismatch all return null, so the
        // caller sees a missing chunk rather than an exception.
        try
        {
            var (data, _) = await _api.DownloadChunkAsync(tid, (int)chunkIndex, cancellationToken);
            return data;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (ArxIntegrityException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<long>> GetStoredChunkIndicesAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        if (_transferId is null)
            return Array.Empty<long>();

        try
        {
            var missingResp = await _api.GetMissingChunksAsync(_transferId, cancellationToken);
            // A refused query returns an empty list, meaning no chunk is known to be stored.
            if (!missingResp.Ok || missingResp.Data is null)
                return Array.Empty<long>();

            // Stored indices are the complement of the missing set; with TotalChunks 5 and missing
            // {1, 3}, the result is 0, 2, 4.
            var missingSet = new HashSet<int>(
                ArxRelayApiClient.ParseMissingChunks(missingResp.Data));

            var storedIndices = new List<long>();
            for (var i = 0; i < missingResp.Data.TotalChunks; i++)
            {
                if (!missingSet.Contains(i))
                    storedIndices.Add(i);
            }

            return storedIndices;
        }
        catch (HttpRequestException)
        {
            return Array.Empty<long>();
        }
    }

    public async Task<IReadOnlyList<long>> GetMissingChunksAsync(
        string sessionId,
        long totalChunks,
        CancellationToken cancellationToken = default)
    {
        // Without a transfer id every index is reported missing; for example, totalChunks 3 gives
        // 0, 1, 2.
        if (_transferId is null)
        {
            var all = new List<long>();
            for (long i = 0; i < totalChunks; i++) all.Add(i);
            return all;
        }

        try
        {
            // GetMissingChunkIndicesAsync throws on a refused query, and the catch below turns
            // that into the all-missing list.
            var missing = await _api.GetMissingChunkIndicesAsync(_transferId, cancellationToken);
            return missing.Select(i => (long)i).ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or ArxRelayException)
        {
            // Network transient / timeout: conservatively assume everything is missing
            var all = new List<long>();
            for (long i = 0; i < totalChunks; i++) all.Add(i);
            return all;
        }
    }

    /// <summary>
    /// Health-check the relay.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var health = await _api.CheckHealthAsync(cancellationToken);
            // Only 'ok' and 'degraded' count as available; 'down', a null body or any exception
            // gives false.
            return health?.Status is "ok" or "degraded";
        }
        catch
        {
            return false;
        }
    }

    public async Task<TransferStatusData?> GetTransferStatusAsync(
        CancellationToken cancellationToken = default)
    {
        if (_transferId is null) return null;
        // Unlike the two string variants below, this method lets HttpRequestException propagate.
        var resp = await _api.GetTransferStatusAsync(_transferId, cancellationToken);
        return resp.Ok ? resp.Data : null;
    }

    public async Task<string?> GetTransferStatusStringAsync(
        CancellationToken cancellationToken = default)
    {
        if (_transferId is null) return null;
        try
        {
            var resp = await _api.GetTransferStatusAsync(_transferId, cancellationToken);
            return resp.Ok ? resp.Data?.Status : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the filename from the same transfer status call; returns null on refusal, on network
    /// failure or when no transfer id is set.
    /// </summary>
    public async Task<string?> GetOriginalFilenameAsync(
        CancellationToken cancellationToken = default)
    {
        if (_transferId is null) return null;
        try
        {
            var resp = await _api.GetTransferStatusAsync(_transferId, cancellationToken);
            return resp.Ok ? resp.Data?.Filename : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// Repeats the action until it succeeds or a failure no longer matches a catch filter. An
    /// exception that fails its filter propagates unchanged, including one raised after _maxRetries
    /// retries and any non-retryable relay error.
    /// </summary>
    private async Task WithRetryAsync(Func<Task> action, CancellationToken ct)
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                await action();
                return;
            }
            catch (ArxRelayException ex) when (ex.Retryable && attempt < _maxRetries)
            {
                // Integrity failure: never retry
                if (ex.ErrorCode is "ARX-1003" or "ARX-1002" or "ARX-3002")
                    throw;

                // A server delay takes precedence and is not capped. Otherwise the backoff doubles
                // from _baseRetryMs up to 60 s; with 1000 ms, retries 1 to 5 wait 1, 2, 4, 8 and
                // 16 s.
                attempt++;
                var delayMs = ex.RetryAfterSeconds is > 0
                    ? (ex.RetryAfterSeconds.Value * 1000)
                    : Math.Min(_baseRetryMs * (int)Math.Pow(2, attempt - 1), 60_000);

                // Jitter: ±25%
                var jitter = Random.Shared.Next(-delayMs / 4, delayMs / 4);
                // Jitter is drawn from [-delay/4, delay/4), so a 4000 ms delay becomes 3000-4999
                // ms, and the wait never falls below 100 ms.
                await Task.Delay(Math.Max(100, delayMs + jitter), ct);
            }
            catch (HttpRequestException) when (attempt < _maxRetries)
            {
                // Network failures use the same doubling schedule with no cap and no jitter, and
                // they count against the same attempt budget.
                attempt++;
                await Task.Delay(_baseRetryMs * (int)Math.Pow(2, attempt - 1), ct);
            }
        }
    }

    public void Dispose()
    {
        if (_ownsApi)
            _api.Dispose();
    }
}
