/*
 * Lists the current user's main Store packages with one PackageManager. Each package is mapped
 * through TryMap, which drops any registration that can't be read, and the list is sorted by
 * display name. Uninstall looks the package up again by full name and maps it the same way. The
 * same checks therefore decide whether it exists and whether it may be removed before
 * RemovePackageAsync is awaited.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Store (MSIX/AppX) applications of the current user through the PackageManager API.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsStoreApplicationService : IStoreApplicationService
{
    /// <summary>
    /// One instance serves both listing and uninstalling for the lifetime of the service.
    /// </summary>
    private readonly PackageManager manager = new();

    public Task<IReadOnlyList<StoreApplicationPackage>> GetInstalledAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<StoreApplicationPackage>>(() =>
        {
            var packages = new List<StoreApplicationPackage>();
            // An empty user security id means the current user, and PackageTypes.Main limits the
            // query to main packages.
            foreach (var package in manager.FindPackagesForUserWithPackageTypes(string.Empty, PackageTypes.Main))
            {
                // Checked once per package, so a long list can be stopped midway.
                cancellationToken.ThrowIfCancellationRequested();
                var mapped = TryMap(package);
                if (mapped is not null)
                {
                    packages.Add(mapped);
                }
            }

            // Sorted case-insensitively by the current culture's rules.
            return packages.OrderBy(package => package.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }, cancellationToken);

    public async Task<ServiceActionResult> UninstallAsync(string fullPackageName, CancellationToken cancellationToken)
    {
        // A blank name, a package not registered for this user, or a mapping failure all end as
        // "not-found".
        var package = string.IsNullOrWhiteSpace(fullPackageName) ? null : manager.FindPackageForUser(string.Empty, fullPackageName);
        var mapped = package is null ? null : TryMap(package);
        if (mapped is null)
        {
            return new ServiceActionResult(false, "not-found", false);
        }

        // Packages that the mapped model marks as not removable are refused before any removal
        // starts.
        if (!mapped.CanUninstall)
        {
            return new ServiceActionResult(false, "protected-package", false);
        }

        try
        {
            // AsTask ties the wait to the token. A cancellation surfaces as an exception that is
            // not caught here.
            var result = await manager.RemovePackageAsync(fullPackageName).AsTask(cancellationToken).ConfigureAwait(false);
            // A package still registered after the call counts as a failed uninstall.
            return result.IsRegistered
                ? new ServiceActionResult(false, "uninstall-failed", false, 0, 1)
                : new ServiceActionResult(true, "uninstalled", false, 1, 0);
        }
        catch (COMException)
        {
            // A deployment error from the removal is reported as one failed uninstall.
            return new ServiceActionResult(false, "uninstall-failed", false, 0, 1);
        }
    }

    private static StoreApplicationPackage? TryMap(Package package)
    {
        try
        {
            // The size is passed as 0. Appending the separator before StartsWith keeps a sibling
            // such as "C:\Windows2\App" from counting as inside "C:\Windows". The logo path is
            // resolved on disk before the icon policy chooses an icon.
            var id = package.Id;
            var version = id.Version;
            var installedPath = package.InstalledPath;
            var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return StoreApplicationPackage.Create(
                id.FullName,
                id.FamilyName,
                package.DisplayName,
                package.PublisherDisplayName,
                $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}",
                0,
                package.IsFramework,
                package.IsResourcePackage,
                package.SignatureKind == PackageSignatureKind.System,
                installedPath.StartsWith(windowsDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase),
                StorePackageIconPolicy.SelectOfficialIconPath(ResolveLogo(package.Logo?.LocalPath), installedPath, windowsDirectory));
        }
        catch (Exception exception) when (exception is COMException or FileNotFoundException or UnauthorizedAccessException or ArgumentException)
        {
            // A damaged or half-removed registration has no readable manifest; it is left out.
            return null;
        }
    }

    /// <summary>Manifests name the logo without its scale qualifier (Logo.png for Logo.scale-100.png).</summary>
    private static string? ResolveLogo(string? logo)
    {
        // A logo that exists, or a null logo, is returned unchanged.
        if (logo is null || File.Exists(logo))
        {
            return logo;
        }

        var folder = Path.GetDirectoryName(logo);
        // For a missing "Assets\Logo.png" this searches "Logo.*.png" in Assets and takes the first
        // match in case-insensitive ordinal order, so "Logo.scale-100.png" comes before
        // "Logo.scale-200.png". A missing folder or no match gives null.
        return folder is null || !Directory.Exists(folder)
            ? null
            : Directory.EnumerateFiles(folder, Path.GetFileNameWithoutExtension(logo) + ".*" + Path.GetExtension(logo)).Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
    }
}
