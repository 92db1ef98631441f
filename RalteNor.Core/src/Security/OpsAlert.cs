using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Security;

/// <summary>
/// Source-generated JSON context for operational alert payloads.
/// </summary>
[JsonSerializable(typeof(OpsAlertPayload))]
internal partial class OpsAlertPayloadJsonContext : JsonSerializerContext
{
}

/// <summary>
/// Evaluates whether operational limits are breached and should trigger
/// an alert. Pure logic, no I/O.
/// </summary>
public sealed class OpsAlertEvaluator
{
    private readonly int _errorRateThreshold;
    private readonly int _diskFreeMbThreshold;

    /// <param name="errorRatePerMin">Max errors per minute before alerting (default: 10).</param>
    /// <param name="diskFreeMb">Min free disk space in MB before alerting (default: 2048).</param>
    public OpsAlertEvaluator(int errorRatePerMin = 10, int diskFreeMb = 2048)
    {
        // Limits are taken as given with no range check; a zero error limit alerts on every call.
        _errorRateThreshold = errorRatePerMin;
        _diskFreeMbThreshold = diskFreeMb;
    }

    /// <summary>
    /// Evaluates current metrics and returns any alerts that should be sent.
    /// </summary>
    public IReadOnlyList<OpsAlertPayload> Evaluate(long errorsLastMinute, long diskFreeMb)
    {
        // Both checks are independent, so the list holds zero, one or both alerts, error rate
        // first; an empty list means no alert.
        var alerts = new List<OpsAlertPayload>();

        // Inclusive comparison, unlike the disk check: reaching the limit alerts, so 10 errors in
        // a minute with the default of 10 fires ARX-8001.
        if (errorsLastMinute >= _errorRateThreshold)
        {
            alerts.Add(new OpsAlertPayload
            {
                AlertType = "high_error_rate",
                ArxCode = "ARX-8001",
                Message = $"Feilrate overstiger terskel: {errorsLastMinute}/min (grense: {_errorRateThreshold})",
                Value = errorsLastMinute,
                Threshold = _errorRateThreshold
            });
        }

        // Strict less-than: free space exactly at the limit raises no alert, e.g. 2048 MB free
        // with the default limit is fine, 2047 alerts.
        if (diskFreeMb < _diskFreeMbThreshold)
        {
            alerts.Add(new OpsAlertPayload
            {
                AlertType = "low_disk_space",
                ArxCode = "ARX-8002",
                Message = $"Lav diskplass: {diskFreeMb} MB (grense: {_diskFreeMbThreshold} MB)",
                Value = diskFreeMb,
                Threshold = _diskFreeMbThreshold
            });
        }

        return alerts;
    }
}
