/*
 * Setting keys for an operations webhook switch and its URL, plus alert thresholds for error rate
 * per minute and free disk space in megabytes.
 */
namespace RalteNor.Core.Security;

public static class ObservabilitySettings
{
    public const string EnableOpsWebhook = "Observability.EnableOpsWebhook";
    public const string OpsWebhookUrl = "Observability.OpsWebhookUrl";
    public const string AlertErrorRatePerMin = "Observability.AlertThresholds.ErrorRatePerMin";
    public const string AlertDiskFreeMb = "Observability.AlertThresholds.DiskFreeMb";
}
