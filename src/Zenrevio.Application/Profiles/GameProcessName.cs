/*
 * Makes process names comparable: a null name becomes empty, and the name is trimmed and
 * lower-cased.
 */
namespace Zenrevio.Application.Profiles;

public static class GameProcessName
{
    public static string Normalize(string processName)
    {
        var normalized = (processName ?? string.Empty).Trim();
        // Only one trailing .exe is stripped, whatever its case: " Game.EXE " becomes "game", and
        // "a.exe.exe" becomes "a.exe".
        if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) normalized = normalized[..^4];
        return normalized.ToLowerInvariant();
    }
}
