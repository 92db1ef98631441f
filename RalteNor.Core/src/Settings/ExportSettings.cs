/*
 * Setting keys for proof export: whether to include a QR code, the QR payload mode and the summary
 * copy format.
 */
namespace RalteNor.Core.Settings;

public static class ExportSettings
{
    public const string IncludeQrCode = "Export.IncludeQrCode";
    public const string QrPayloadMode = "Export.QrPayloadMode";
    public const string CopySummaryFormat = "Export.CopySummaryFormat";
}
