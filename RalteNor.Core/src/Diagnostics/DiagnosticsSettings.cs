/*
 * Setting keys for diagnostics export: log inclusion, maximum log entries, hash masking and the
 * default export path.
 */
namespace RalteNor.Core.Diagnostics;

public static class DiagnosticsSettings
{
    public const string IncludeLogs = "Diagnostics.IncludeLogs";
    public const string MaxLogEntries = "Diagnostics.MaxLogEntries";
    public const string MaskHashes = "Diagnostics.MaskHashes";
    public const string ExportPathDefault = "Diagnostics.ExportPathDefault";
}
