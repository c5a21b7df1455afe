namespace Zenrevio.Infrastructure.Windows.Services;

public static partial class StorePackageIconPolicy
{
    public static string? SelectOfficialIconPath(string? iconPath, string? packageInstallPath, string windowsDirectory)
    {
        if (string.IsNullOrWhiteSpace(iconPath)) return null;
        return new[] { iconPath, Path.Combine(packageInstallPath ?? string.Empty, iconPath), Path.Combine(windowsDirectory, "SystemApps", iconPath) }
            .Select(NormalizeForComparison)
            .FirstOrDefault(HasOfficialRoot);
    }
}
