/*
 * Holds the AdminOps options with their defaults, plus the settings-store key string for each
 * option.
 */
namespace RalteNor.Core.Policies;

/// <summary>
/// AdminOps settings.
/// </summary>
public sealed class AdminOpsSettings
{
    public bool EnableMetrics { get; set; } = false;
    public string ErrorCodePrefix { get; set; } = "ARX";
    public bool RedactSessionIdsInLogs { get; set; } = true;

    /// <summary>
    /// Each key joins the "AdminOps." prefix to its property name.
    /// </summary>
    public static class Keys
    {
        public const string EnableMetrics = "AdminOps.EnableMetrics";
        public const string ErrorCodePrefix = "AdminOps.ErrorCodePrefix";
        public const string RedactSessionIdsInLogs = "AdminOps.RedactSessionIdsInLogs";
    }
}
