using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Installed desktop programs from the Uninstall registry keys; updates go through WinGet.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsInstalledApplicationService : IInstalledApplicationService
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly (string Prefix, RegistryHive Hive, RegistryView View)[] Sources =
    [
        ("hklm64", RegistryHive.LocalMachine, RegistryView.Registry64),
        ("hklm32", RegistryHive.LocalMachine, RegistryView.Registry32),
        ("hkcu", RegistryHive.CurrentUser, RegistryView.Default)
    ];
    private readonly WindowsWinGetService winGet = new();

    public Task<IReadOnlyList<ApplicationPackage>> GetInstalledAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<ApplicationPackage>>(() =>
        {
            var packages = new List<ApplicationPackage>();
            foreach (var source in Sources)
            {
                using var uninstall = OpenUninstallKey(source.Hive, source.View);
                foreach (var name in uninstall?.GetSubKeyNames() ?? [])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var entry = uninstall!.OpenSubKey(name);
                    var package = entry is null ? null : ToPackage(source.Prefix + ":" + name, entry);
                    if (package is not null)
                    {
                        packages.Add(package);
                    }
                }
            }

            return packages.OrderBy(package => package.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }, cancellationToken);

    public Task<int?> GetAvailableUpdateCountAsync(CancellationToken cancellationToken) =>
        winGet.GetAvailableUpdateCountAsync(cancellationToken);

    public Task<ServiceActionResult> UpdateAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken) =>
        winGet.UpdateAsync(packageIds, progress, cancellationToken);

    public async Task<ServiceActionResult> UninstallAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        var succeeded = 0;
        var restart = false;
        for (var index = 0; index < packageIds.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new OperationProgress(index * 100d / packageIds.Count, packageIds[index]));
            var command = ReadUninstallString(packageIds[index]);
            if (command is null)
            {
                return new ServiceActionResult(false, "not-found", restart, succeeded, 1);
            }

            var (executable, arguments) = SplitCommand(command);
            // MSI entries often open the repair dialog with /I; /X removes the product.
            if (Path.GetFileName(executable).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
            {
                arguments = arguments.Replace("/I", "/X", StringComparison.OrdinalIgnoreCase);
            }

            int exitCode;
            try
            {
                // Shell execution lets the uninstaller ask for elevation itself.
                using var process = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = true })
                                    ?? throw new InvalidOperationException("The uninstaller did not start.");
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                exitCode = process.ExitCode;
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                return new ServiceActionResult(false, "cancelled", restart, succeeded, 0);
            }

            switch (exitCode)
            {
                case 0:
                    break;
                case 1641 or 3010:
                    restart = true;
                    break;
                case 1602:
                    return new ServiceActionResult(false, "cancelled", restart, succeeded, 0);
                default:
                    return new ServiceActionResult(false, $"uninstall-exit-{exitCode}", restart, succeeded, 1);
            }

            succeeded++;
        }

        progress.Report(new OperationProgress(100, "completed"));
        return new ServiceActionResult(succeeded > 0, succeeded > 0 ? "uninstalled" : "invalid-package-id", restart, succeeded, 0);
    }

    private static ApplicationPackage? ToPackage(string id, RegistryKey entry)
    {
        // The rule of Programs and Features: a name and an uninstaller, not a component or an update of another entry.
        var name = (entry.GetValue("DisplayName") as string)?.Trim();
        if (string.IsNullOrEmpty(name)
            || string.IsNullOrWhiteSpace(entry.GetValue("UninstallString") as string)
            || entry.GetValue("SystemComponent") is 1
            || entry.GetValue("ParentKeyName") is string)
        {
            return null;
        }

        var about = entry.GetValue("URLInfoAbout") as string;
        return new ApplicationPackage(
            Id: id,
            Name: name,
            Version: entry.GetValue("DisplayVersion") as string ?? string.Empty,
            OfficialSource: Uri.TryCreate(about, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri : null,
            Publisher: entry.GetValue("Publisher") as string,
            EstimatedSizeBytes: entry.GetValue("EstimatedSize") is int kilobytes and > 0 ? kilobytes * 1024L : null,
            InstallLocation: TrimPath(entry.GetValue("InstallLocation") as string),
            Kind: ApplicationPackageKind.Win32,
            CanUninstall: entry.GetValue("NoRemove") is not 1,
            IconPath: TrimPath((entry.GetValue("DisplayIcon") as string)?.Split(',')[0]));
    }

    private static string? TrimPath(string? value)
    {
        var path = value?.Trim().Trim('"');
        return string.IsNullOrEmpty(path) ? null : Environment.ExpandEnvironmentVariables(path);
    }

    private static string? ReadUninstallString(string packageId)
    {
        var separator = packageId.IndexOf(':');
        var source = Sources.FirstOrDefault(item => separator > 0 && item.Prefix == packageId[..separator]);
        var subKey = separator > 0 ? packageId[(separator + 1)..] : string.Empty;
        if (source.Prefix is null || subKey.Length == 0 || subKey.Contains('\\'))
        {
            return null;
        }

        using var uninstall = OpenUninstallKey(source.Hive, source.View);
        using var entry = uninstall?.OpenSubKey(subKey);
        var command = (entry?.GetValue("UninstallString") as string)?.Trim();
        return string.IsNullOrEmpty(command) ? null : Environment.ExpandEnvironmentVariables(command);
    }

    /// <summary>Splits an uninstall command into the program and its arguments; unquoted programs end at ".exe".</summary>
    public static (string Executable, string Arguments) SplitCommand(string command)
    {
        if (command.StartsWith('"'))
        {
            var close = command.IndexOf('"', 1);
            return close < 0
                ? (command.Trim('"'), string.Empty)
                : (command[1..close], command[(close + 1)..].Trim());
        }

        var end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return end < 0
            ? (command, string.Empty)
            : (command[..(end + 4)], command[(end + 4)..].Trim());
    }

    private static RegistryKey? OpenUninstallKey(RegistryHive hive, RegistryView view)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        return root.OpenSubKey(UninstallPath);
    }
}
