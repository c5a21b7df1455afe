namespace Zenrevio.Infrastructure.Windows.Services;

public static class StorePackageIconPolicy
{
    public static string? SelectOfficialIconPath(string? iconPath, string? packageInstallPath, string windowsDirectory)
    {
        if (string.IsNullOrWhiteSpace(iconPath)) return null;
        // Tries the path as given, then under the install folder, then under Windows\SystemApps,
        // and keeps the first inside an official root. A relative icon with no install path stays
        // relative and is rejected.
        return new[] { iconPath, Path.Combine(packageInstallPath ?? string.Empty, iconPath), Path.Combine(windowsDirectory, "SystemApps", iconPath) }
            .Select(NormalizeForComparison)
            .FirstOrDefault(HasOfficialRoot);
    }

    /// <summary>The full, normalised form of an absolute path; null for a relative or malformed one.</summary>
    public static string? NormalizeForComparison(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return null;
        }

        try
        {
            // GetFullPath collapses "..", so "WindowsApps\..\Other" is judged by where it really
            // points.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>True for a path below the folders that Windows installs packages into.</summary>
    public static bool HasOfficialRoot(string? normalizedPath)
    {
        if (normalizedPath is null)
        {
            return false;
        }

        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return new[]
            {
                programFiles.Length == 0 ? null : Path.Combine(programFiles, "WindowsApps"),
                windows.Length == 0 ? null : Path.Combine(windows, "SystemApps")
            }
            .Select(NormalizeForComparison)
            .Any(root => root is not null
                && normalizedPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }
}
