/*
 * Deletes stored data in three places: receipts in the receipt vault, audit chains in the audit
 * trail, and directories and files under a temp buffer folder. RunAll runs the three passes in
 * turn, each in its own try block. A failure is logged with its exception type name and error
 * code, and the remaining passes still run. Their counts are collected into a RetentionReport.
 * Only the temp buffer pass applies its age rule here; the receipt and audit passes call each
 * store's own RunRetention. The DeleteAll methods empty one store each and log the count as a
 * user-initiated delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalteNor.Core.Logging;
using RalteNor.Core.ReceiptVault;
using RalteNor.Core.Settings;

namespace RalteNor.Core.Audit;

public sealed class RetentionService
{
    private readonly ReceiptVaultStore _receiptVault;
    private readonly AuditTrailStore _auditTrail;
    private readonly RetentionSettings _settings;
    private readonly ILogSink _log;
    private readonly string _tempBufferPath;

    public RetentionService(
        ReceiptVaultStore receiptVault,
        AuditTrailStore auditTrail,
        RetentionSettings settings,
        ILogSink log,
        string tempBufferPath)
    {
        _receiptVault = receiptVault;
        _auditTrail = auditTrail;
        _settings = settings;
        _log = log;
        _tempBufferPath = tempBufferPath;
    }

    /// <summary>
    /// Builds a folder under the roaming application data directory. The constructor takes the path
    /// explicitly, so this default applies only where a caller passes it in.
    /// </summary>
    public static string GetDefaultTempBufferPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalteNor.Filoverforing",
            "TempBuffers");

    public RetentionReport RunAll()
    {
        var report = new RetentionReport();

        try
        {
            // A null store is skipped, and its count in the report stays zero.
            if (_receiptVault != null)
                report.ReceiptsRemoved = _receiptVault.RunRetention();
        }
        catch (Exception ex)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "Retention",
                EventCode = "RETENTION_RECEIPT_ERROR",
                Message = $"Receipt retention failed: {ex.GetType().Name}",
                ErrorCode = "RET_ERR_001"
            });
        }

        try
        {
            if (_auditTrail != null)
                report.AuditChainsRemoved = _auditTrail.RunRetention();
        }
        catch (Exception ex)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "Retention",
                EventCode = "RETENTION_AUDIT_ERROR",
                Message = $"Audit retention failed: {ex.GetType().Name}",
                ErrorCode = "RET_ERR_002"
            });
        }

        try
        {
            report.TempBuffersRemoved = CleanTempBuffers();
        }
        catch (Exception ex)
        {
            _log.Write(new LogEvent
            {
                Level = LogLevel.Light,
                Module = "Retention",
                EventCode = "RETENTION_TEMP_ERROR",
                Message = $"Temp buffer cleanup failed: {ex.GetType().Name}",
                ErrorCode = "RET_ERR_003"
            });
        }

        // The summary entry is written only when something was removed, so a run that deletes
        // nothing leaves no completion entry. Failures are logged above either way.
        if (report.TotalRemoved > 0)
            _log.Write(new LogEvent
            {
                Level = LogLevel.Normal,
                Module = "Retention",
                EventCode = "RETENTION_COMPLETE",
                Message = $"Retention complete: {report.ReceiptsRemoved} receipts, {report.AuditChainsRemoved} audit chains, {report.TempBuffersRemoved} temp buffers removed"
            });

        return report;
    }

    public int DeleteAllReceipts()
    {
        if (_receiptVault == null) return 0;
        // Passing null for all three filters lists every receipt, and each one is then deleted by
        // transfer id. The count is of delete calls made, and an exception from any delete stops
        // the loop before the log entry is written.
        var all = _receiptVault.List(null, null, null);
        int count = 0;
        foreach (var entry in all)
        {
            _receiptVault.DeleteReceipt(entry.TransferId);
            count++;
        }
        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Retention",
            EventCode = "DELETE_ALL_RECEIPTS",
            Message = $"User-initiated delete: {count} receipts removed"
        });
        return count;
    }

    public int DeleteAllAuditTrails()
    {
        if (_auditTrail == null) return 0;
        // Same pattern for audit trails: list all, delete each by transfer id, then count and log.
        var all = _auditTrail.List();
        int count = 0;
        foreach (var entry in all)
        {
            _auditTrail.Delete(entry.TransferId);
            count++;
        }
        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Retention",
            EventCode = "DELETE_ALL_AUDIT",
            Message = $"User-initiated delete: {count} audit trails removed"
        });
        return count;
    }

    public int DeleteAllTempBuffers()
    {
        // forceAll removes every direct child of the temp folder regardless of its age.
        int count = CleanTempBuffers(forceAll: true);
        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Retention",
            EventCode = "DELETE_ALL_TEMP",
            Message = $"User-initiated delete: {count} temp buffers removed"
        });
        return count;
    }

    private int CleanTempBuffers(bool forceAll = false)
    {
        if (!Directory.Exists(_tempBufferPath)) return 0;

        // MaxValue makes every creation time count as older. Otherwise, with TempBuffersDays 7, an
        // entry counts as older when it was created more than seven days before this instant.
        var cutoff = forceAll
            ? DateTimeOffset.MaxValue
            : DateTimeOffset.UtcNow.AddDays(-_settings.TempBuffersDays);

        int removed = 0;
        var dirs = Directory.GetDirectories(_tempBufferPath);
        foreach (var dir in dirs)
        {
            try
            {
                // The creation time is read as UTC and wrapped with a zero offset so it compares
                // directly with the UTC cutoff. An entry whose time read or delete throws is
                // passed over by the empty catch and not counted.
                var created = new DateTimeOffset(Directory.GetCreationTimeUtc(dir), TimeSpan.Zero);
                if (forceAll || created < cutoff)
                {
                    Directory.Delete(dir, recursive: true);
                    removed++;
                }
            }
            catch { }
        }

        // Loose files directly in the folder follow the same age rule; the contents of
        // subdirectories were already removed with their directory above.
        foreach (var file in Directory.GetFiles(_tempBufferPath))
        {
            try
            {
                var created = new DateTimeOffset(File.GetCreationTimeUtc(file), TimeSpan.Zero);
                if (forceAll || created < cutoff)
                {
                    File.Delete(file);
                    removed++;
                }
            }
            catch { }
        }

        return removed;
    }
}

/// <summary>
/// Counts from one retention run; TotalRemoved sums the three, and RunAll uses that sum to decide
/// whether to log a completion entry.
/// </summary>
public sealed class RetentionReport
{
    public int ReceiptsRemoved { get; set; }
    public int AuditChainsRemoved { get; set; }
    public int TempBuffersRemoved { get; set; }
    public int TotalRemoved => ReceiptsRemoved + AuditChainsRemoved + TempBuffersRemoved;
}
