// Stand-in for the RalteNor relay server, which is not part of this code base. It serves the
// routes that RealTransport (ArxRelayApiClient) calls under /api/v1 and /healthz, keeps sessions,
// keys, manifests, transfers and chunks in memory, and answers every JSON route with the relay's
// envelope { ok, data, error, meta }. Start it with: dotnet run --project stubs/RelayServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using RalteNor.Core.Pairing;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var sessions = new ConcurrentDictionary<string, Session>();
var transfers = new ConcurrentDictionary<string, Transfer>();
const string CodeChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

IResult Ok(object? data) => Results.Json(new { ok = true, data, error = (object?)null, meta = Meta() });
IResult Fail(int status, string code, string message, bool retryable = false) =>
    Results.Json(new { ok = false, data = (object?)null, error = new { code, message, retryable, retryAfterSeconds = (int?)null }, meta = Meta() }, statusCode: status);
object Meta() => new { requestId = Guid.NewGuid().ToString("N"), serverTime = DateTimeOffset.UtcNow.ToString("O") };
string Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

Session? FindSession(string sid) => sessions.TryGetValue(sid, out var s) ? s : null;

app.MapGet("/healthz", () => Results.Json(new { status = "ok" }));

var api = app.MapGroup("/api/v1");

api.MapPost("/session/create", (FingerprintBody body) =>
{
    var payload = string.Concat(Enumerable.Range(0, 7).Select(_ => CodeChars[RandomNumberGenerator.GetInt32(CodeChars.Length)]));
    var session = new Session(Guid.NewGuid().ToString("N")[..16], payload + LuhnMod36.ComputeCheckDigit(payload), DateTimeOffset.UtcNow.AddMinutes(15));
    sessions[session.Id] = session;
    return Ok(new { sessionId = session.Id, code = session.Code, expiresAt = session.ExpiresAt.ToString("O") });
});

api.MapPost("/session/join", (JoinBody body) =>
{
    var session = sessions.Values.FirstOrDefault(s => s.Code == body.Code);
    if (session is null || session.Expired) return Fail(404, "ARX-1003", "Ukjent eller utløpt paringskode");
    if (session.Joined) return Fail(409, "ARX-1003", "Sesjonen er allerede paret");
    session.Joined = true;
    return Ok(new { sessionId = session.Id });
});

api.MapGet("/session/{sid}/status", (string sid) =>
{
    var session = FindSession(sid);
    if (session is null) return Fail(404, "ARX-1001", "Ukjent sesjon");
    var transfer = transfers.Values.FirstOrDefault(t => t.SessionId == sid);
    var status = session.Expired ? "expired"
        : !session.Joined ? "waiting"
        : transfer is null ? "paired"
        : transfer.Complete ? "completed" : "transferring";
    return Ok(new { status });
});

api.MapPut("/session/{sid}/keys/{role}", (string sid, string role, KeysBody body) =>
{
    var session = FindSession(sid);
    if (session is null) return Fail(404, "ARX-1001", "Ukjent sesjon");
    if (role is not ("sender" or "receiver")) return Fail(400, "ARX-1009", "Ukjent rolle");
    session.Keys[role] = body;
    return Ok(new { ecdhPublic = body.EcdhPublic, ecdsaPublic = body.EcdsaPublic });
});

api.MapGet("/session/{sid}/keys/{role}", (string sid, string role) =>
{
    var session = FindSession(sid);
    if (session is null) return Fail(404, "ARX-1001", "Ukjent sesjon");
    return session.Keys.TryGetValue(role, out var keys)
        ? Ok(new { ecdhPublic = keys.EcdhPublic, ecdsaPublic = keys.EcdsaPublic })
        : Fail(404, "ARX-1001", "Nøkler ikke publisert ennå");
});

api.MapPut("/session/{sid}/manifest", (string sid, ManifestBody body) =>
{
    var session = FindSession(sid);
    if (session is null) return Fail(404, "ARX-1001", "Ukjent sesjon");
    session.Manifest = body;
    return Ok(new { manifestJson = body.ManifestJson, transferId = body.TransferId });
});

api.MapGet("/session/{sid}/manifest", (string sid) =>
{
    var manifest = FindSession(sid)?.Manifest;
    return manifest is null
        ? Fail(404, "ARX-1001", "Manifest ikke publisert ennå")
        : Ok(new { manifestJson = manifest.ManifestJson, transferId = manifest.TransferId });
});

api.MapPost("/session/{sid}/transfer", (string sid, TransferBody body) =>
{
    var session = FindSession(sid);
    if (session is null || session.Expired) return Fail(404, "ARX-1001", "Ukjent eller utløpt sesjon");
    if (body.TotalChunks <= 0) return Fail(400, "ARX-1009", "totalChunks må være større enn 0");
    var transfer = new Transfer(Guid.NewGuid().ToString("N")[..16], sid, body.Filename, body.TotalChunks);
    transfers[transfer.Id] = transfer;
    return Ok(new { transferId = transfer.Id });
});

api.MapGet("/transfer/{tid}/status", (string tid) =>
    transfers.TryGetValue(tid, out var t)
        ? Ok(new { status = t.Complete ? "complete" : "uploading", filename = t.Filename })
        : Fail(404, "ARX-1001", "Ukjent overføring"));

api.MapPut("/transfers/{tid}/chunks/{i:int}", async (string tid, int i, HttpRequest request) =>
{
    if (!transfers.TryGetValue(tid, out var transfer)) return Fail(404, "ARX-1001", "Ukjent overføring");
    if (i < 0 || i >= transfer.TotalChunks) return Fail(400, "ARX-1009", "Chunk-indeks utenfor overføringen");
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var data = body.ToArray();
    if (!string.Equals(request.Headers["X-Chunk-Hash"].ToString(), Hex(data), StringComparison.OrdinalIgnoreCase))
        return Fail(400, "ARX-2003", "X-Chunk-Hash stemmer ikke med innholdet");
    if (!transfer.Chunks.TryAdd(i, data)) return Fail(409, "ARX-1008", "Chunk er allerede lagret");
    return Ok(new { chunkIndex = i, stored = true });
});

api.MapGet("/transfers/{tid}/chunks/{i:int}", (string tid, int i, HttpResponse response) =>
{
    if (!transfers.TryGetValue(tid, out var transfer) || !transfer.Chunks.TryGetValue(i, out var data))
        return Results.NotFound();
    response.Headers["X-Chunk-Hash"] = Hex(data);
    return Results.Bytes(data, "application/octet-stream");
});

api.MapGet("/transfers/{tid}/missing", (string tid) =>
{
    if (!transfers.TryGetValue(tid, out var transfer)) return Fail(404, "ARX-1001", "Ukjent overføring");
    var ranges = new List<int[]>();
    for (var i = 0; i < transfer.TotalChunks; i++)
    {
        if (transfer.Chunks.ContainsKey(i)) continue;
        if (ranges.Count > 0 && ranges[^1][1] == i - 1) ranges[^1][1] = i;
        else ranges.Add([i, i]);
    }
    return Ok(new { totalChunks = transfer.TotalChunks, missingCount = transfer.TotalChunks - transfer.Chunks.Count, format = "ranges", missing = ranges });
});

app.Run();

sealed class Session(string id, string code, DateTimeOffset expiresAt)
{
    public string Id { get; } = id;
    public string Code { get; } = code;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public bool Expired => DateTimeOffset.UtcNow >= ExpiresAt;
    public bool Joined { get; set; }
    public ConcurrentDictionary<string, KeysBody> Keys { get; } = new();
    public ManifestBody? Manifest { get; set; }
}

sealed class Transfer(string id, string sessionId, string filename, int totalChunks)
{
    public string Id { get; } = id;
    public string SessionId { get; } = sessionId;
    public string Filename { get; } = filename;
    public int TotalChunks { get; } = totalChunks;
    public ConcurrentDictionary<int, byte[]> Chunks { get; } = new();
    public bool Complete => Chunks.Count == TotalChunks;
}

record FingerprintBody(string Fingerprint);
record JoinBody(string Code, string Fingerprint);
record KeysBody(string EcdhPublic, string EcdsaPublic);
record ManifestBody(string ManifestJson, string TransferId);
record TransferBody(string Filename, string MimeType, long SizeBytes, int TotalChunks, string FileHash);
