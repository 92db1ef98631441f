/*
 * Setting key for whether the proof explanation is shown inside the app.
 */
namespace RalteNor.Core.Settings;

public static class LegalSettings
{
    public const string ShowProofExplainedInApp = "Legal.ShowProofExplainedInApp";
}
