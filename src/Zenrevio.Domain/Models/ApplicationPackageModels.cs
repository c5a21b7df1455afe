namespace Zenrevio.Domain.Models;

/// <summary>
/// Describes an application that can be inspected or uninstalled by Zenrevio.
/// The model intentionally carries only host-neutral metadata so it can later
/// support UWP/Appx packages without pulling Windows SDK types into the domain layer.
/// </summary>
public sealed record ApplicationPackage(
    string Id,
    string Name,
    string? Version,
    Uri? OfficialSource = null,
    string? Publisher = null,
    long? EstimatedSizeBytes = null,
    string? InstallLocation = null,
    ApplicationPackageKind Kind = ApplicationPackageKind.Win32,
    bool CanUninstall = false,
    bool IsCritical = false,
    string? IconPath = null);
