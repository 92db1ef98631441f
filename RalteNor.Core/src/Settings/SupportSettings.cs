/*
 * Setting key for whether troubleshooting links are shown inside the app.
 */
namespace RalteNor.Core.Settings;

public static class SupportSettings
{
    public const string ShowTroubleshootingLinksInApp = "Support.ShowTroubleshootingLinksInApp";
}
