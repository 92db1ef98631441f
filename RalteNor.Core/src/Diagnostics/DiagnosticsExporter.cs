/*
 * Builds a diagnostics snapshot and exports it either as one JSON document or as a zip archive.
 * Collect takes the newest part of the log sink's events, sanitizes each message and copies the
 * fields into plain records. It then calls every state provider to fill a DiagnosticsBundle.
 * ExportJson serializes that bundle whole. ExportZip writes each section as its own JSON entry and
 * leaves out the export timestamp. Serialization goes through source-generated contexts rather
 * than reflection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteNor.Core.Logging;
using RalteNor.Core.Distribution;

namespace RalteNor.Core.Diagnostics;

public sealed class DiagnosticsExporter
{
    private readonly BuildInfo _buildInfo;
    private readonly ILogSink _logSink;
    /// <summary>
    /// The providers are delegates, so each call to Collect reads the current state instead of a
    /// value captured at construction.
    /// </summary>
    private readonly Func<ServerConnectionInfo> _serverInfoProvider;
    private readonly Func<ProofTimeStatusInfo> _proofTimeProvider;
    private readonly Func<ReceiptCountsInfo> _receiptCountsProvider;
    private readonly Func<SettingsSummaryInfo> _settingsSummaryProvider;
    /// <summary>
    /// This caps how many log events go into a bundle; a value of zero or less yields an empty log,
    /// because TakeLast returns nothing for such counts.
    /// </summary>
    private readonly int _maxLogEntries;
    private readonly string _hashMaskMode;

    public DiagnosticsExporter(
        BuildInfo buildInfo,
        ILogSink logSink,
        Func<ServerConnectionInfo> serverInfoProvider,
        Func<ProofTimeStatusInfo> proofTimeProvider,
        Func<ReceiptCountsInfo> receiptCountsProvider,
        Func<SettingsSummaryInfo> settingsSummaryProvider,
        int maxLogEntries = 2000,
        string hashMaskMode = "prefix")
    {
        _buildInfo = buildInfo;
        _logSink = logSink;
        _serverInfoProvider = serverInfoProvider;
        _proofTimeProvider = proofTimeProvider;
        _receiptCountsProvider = receiptCountsProvider;
        _settingsSummaryProvider = settingsSummaryProvider;
        _maxLogEntries = maxLogEntries;
        _hashMaskMode = hashMaskMode;
    }

    /// <summary>
    /// The bundle is a fresh snapshot on every call, and Collect has no caching, so two exports can
    /// differ.
    /// </summary>
    public DiagnosticsBundle Collect()
    {
        var logEvents = _logSink.GetEvents();
        // With 2500 events and the default cap of 2000, the first 500 in the sink's order are
        // dropped. Timestamps use the round-trip "o" format so that offset and sub-second
        // precision survive as text.
        var recentLog = logEvents.TakeLast(_maxLogEntries).Select(e => new SanitizedLogEntry
        {
            Timestamp = e.Timestamp.ToString("o"),
            Level = e.Level.ToString(),
            Module = e.Module,
            EventCode = e.EventCode,
            Message = LogSanitizer.Sanitize(e.Message),
            ErrorCode = e.ErrorCode
        }).ToArray();

        // The four providers run in the order listed here. An exception from any of them stops the
        // whole export. ExportedAtUtc is set here to override the default that was captured when
        // the object was constructed.
        return new DiagnosticsBundle
        {
            AppInfo = _buildInfo,
            RecentLog = recentLog,
            ServerConnection = _serverInfoProvider(),
            ProofTimeStatus = _proofTimeProvider(),
            ReceiptCounts = _receiptCountsProvider(),
            SettingsSummary = _settingsSummaryProvider(),
            ExportedAtUtc = DateTimeOffset.UtcNow.ToString("o")
        };
    }

    /// <summary>
    /// The output has camelCase keys, taken from the JsonPropertyName attributes on the bundle
    /// types.
    /// </summary>
    public string ExportJson()
    {
        var bundle = Collect();
        return JsonSerializer.Serialize(bundle, DiagnosticsJsonContext.Default.DiagnosticsBundle);
    }

    /// <summary>
    /// Collect runs once, so all six entries describe the same moment. ExportedAtUtc is not written
    /// to any entry.
    /// </summary>
    public byte[] ExportZip()
    {
        var bundle = Collect();
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive is what writes the zip's central directory, so the bytes are read only after
        // this block ends.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            AddJsonEntry(archive, "app-info.json", JsonSerializer.Serialize(bundle.AppInfo, BuildInfoJsonContext.Default.BuildInfo));
            AddJsonEntry(archive, "recent-log.json", JsonSerializer.Serialize(bundle.RecentLog, DiagnosticsJsonContext.Default.SanitizedLogEntryArray));
            AddJsonEntry(archive, "server-connection.json", JsonSerializer.Serialize(bundle.ServerConnection, DiagnosticsJsonContext.Default.ServerConnectionInfo));
            AddJsonEntry(archive, "proof-time-status.json", JsonSerializer.Serialize(bundle.ProofTimeStatus, DiagnosticsJsonContext.Default.ProofTimeStatusInfo));
            AddJsonEntry(archive, "receipt-counts.json", JsonSerializer.Serialize(bundle.ReceiptCounts, DiagnosticsJsonContext.Default.ReceiptCountsInfo));
            AddJsonEntry(archive, "settings-summary.json", JsonSerializer.Serialize(bundle.SettingsSummary, DiagnosticsJsonContext.Default.SettingsSummaryInfo));
        }

        ms.Position = 0;
        return ms.ToArray();
    }

    /// <summary>
    /// Creates one compressed entry and writes the JSON into it through a StreamWriter, which uses
    /// UTF-8 without a byte order mark by default.
    /// </summary>
    private static void AddJsonEntry(ZipArchive archive, string fileName, string json)
    {
        var entry = archive.CreateEntry(fileName, CompressionLevel.SmallestSize);
        // Disposing the writer flushes it and closes the entry stream. In Create mode only one
        // entry may be open at a time, so the next CreateEntry call depends on this close.
        using var writer = new StreamWriter(entry.Open());
        writer.Write(json);
    }
}

/// <summary>
/// Every property has a non-null default, so a bundle built without Collect still serializes to
/// complete objects.
/// </summary>
public sealed class DiagnosticsBundle
{
    [JsonPropertyName("appInfo")]
    public BuildInfo AppInfo { get; init; } = new();

    [JsonPropertyName("recentLog")]
    public SanitizedLogEntry[] RecentLog { get; init; } = System.Array.Empty<SanitizedLogEntry>();

    [JsonPropertyName("serverConnection")]
    public ServerConnectionInfo ServerConnection { get; init; } = new();

    [JsonPropertyName("proofTimeStatus")]
    public ProofTimeStatusInfo ProofTimeStatus { get; init; } = new();

    [JsonPropertyName("receiptCounts")]
    public ReceiptCountsInfo ReceiptCounts { get; init; } = new();

    [JsonPropertyName("settingsSummary")]
    public SettingsSummaryInfo SettingsSummary { get; init; } = new();

    /// <summary>
    /// This default holds the construction time of a bare instance; Collect replaces it with its
    /// own timestamp.
    /// </summary>
    [JsonPropertyName("exportedAtUtc")]
    public string ExportedAtUtc { get; init; } = DateTimeOffset.UtcNow.ToString("o");
}

public sealed class SanitizedLogEntry
{
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; init; } = "";
    [JsonPropertyName("level")]
    public string Level { get; init; } = "";
    [JsonPropertyName("module")]
    public string Module { get; init; } = "";
    [JsonPropertyName("eventCode")]
    public string EventCode { get; init; } = "";
    [JsonPropertyName("message")]
    public string Message { get; init; } = "";
    /// <summary>
    /// This is the only nullable field in a log entry; it stays null when the source event has no
    /// error code.
    /// </summary>
    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; init; }
}

public sealed class ServerConnectionInfo
{
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; init; } = "";
    [JsonPropertyName("requireTls")]
    public bool RequireTls { get; init; }
    [JsonPropertyName("isConnected")]
    public bool IsConnected { get; init; }
    [JsonPropertyName("httpTimeoutSeconds")]
    public int HttpTimeoutSeconds { get; init; }
    [JsonPropertyName("transportMode")]
    public string TransportMode { get; init; } = "";
}

public sealed class ProofTimeStatusInfo
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }
    [JsonPropertyName("providerHost")]
    public string ProviderHost { get; init; } = "";
    [JsonPropertyName("requireTls")]
    public bool RequireTls { get; init; }
    [JsonPropertyName("deferredEnabled")]
    public bool DeferredEnabled { get; init; }
    [JsonPropertyName("queuedItems")]
    public int QueuedItems { get; init; }
    /// <summary>
    /// The status reads "unknown" whenever the provider does not set it.
    /// </summary>
    [JsonPropertyName("lastVerificationStatus")]
    public string LastVerificationStatus { get; init; } = "unknown";
}

public sealed class ReceiptCountsInfo
{
    [JsonPropertyName("totalReceipts")]
    public int TotalReceipts { get; init; }
    [JsonPropertyName("verifiedCount")]
    public int VerifiedCount { get; init; }
    [JsonPropertyName("unverifiedCount")]
    public int UnverifiedCount { get; init; }
}

[JsonSerializable(typeof(DiagnosticsBundle))]
[JsonSerializable(typeof(SanitizedLogEntry[]))]
[JsonSerializable(typeof(ServerConnectionInfo))]
[JsonSerializable(typeof(ProofTimeStatusInfo))]
[JsonSerializable(typeof(ReceiptCountsInfo))]
[JsonSerializable(typeof(SettingsSummaryInfo))]
internal partial class DiagnosticsJsonContext : JsonSerializerContext
{
}
