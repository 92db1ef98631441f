/*
 * Two text checks: ContainsForbiddenPlaceholder flags text containing any listed marker, ignoring
 * case, and IsValidSettingsKey accepts a non-blank key with at least one dot.
 */
namespace RalteNor.Core.Guardrails;

public static class GuardrailChecks
{
    private static readonly string[] ForbiddenUiStrings =
    {
        "TODO", "FIXME", "HACK", "coming soon", "lorem ipsum", "lorem", "placeholder", "not implemented"
    };

    public static bool ContainsForbiddenPlaceholder(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var pattern in ForbiddenUiStrings)
        {
            // This is a substring match, so "Placeholders" also matches.
            if (text.Contains(pattern, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public static bool IsValidSettingsKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        return key.Contains('.');
    }
}
