/*
 * Starts an executable or opens Explorer on a program's location, after checking that the given
 * paths are fully qualified and exist. Both actions go through Start, which turns a failing
 * process start into a start-failed result instead of an exception. A bad path gives not-found
 * without starting anything.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Starts an installed program or shows it in Explorer.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsApplicationControlService : IApplicationControlService
{
    public Task<ServiceActionResult> LaunchAsync(string executablePath, CancellationToken cancellationToken)
    {
        // Only an existing, fully qualified file with an .exe extension, in any letter case, may
        // be launched.
        if (!IsFile(executablePath) || !Path.GetExtension(executablePath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new ServiceActionResult(false, "not-found", false));
        }

        // Shell execution starts it the way Explorer would. The working directory is the
        // executable's own folder; GetDirectoryName is non-null because the path was checked as
        // fully qualified.
        return Start(new ProcessStartInfo(executablePath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executablePath)!
        }, "launched");
    }

    public Task<ServiceActionResult> OpenLocationAsync(string installLocation, string executablePath, CancellationToken cancellationToken)
    {
        // Explorer is started by its full path in the Windows folder rather than by a name the
        // search path resolves.
        var explorer = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = false
        };
        // Selecting the executable is preferred; the install folder is opened only when the
        // executable is missing.
        if (IsFile(executablePath))
        {
            // Explorer parses "/select," itself, so the path goes in the same argument.
            explorer.Arguments = $"/select,\"{executablePath}\"";
        }
        else if (!string.IsNullOrWhiteSpace(installLocation) && Path.IsPathFullyQualified(installLocation) && Directory.Exists(installLocation))
        {
            // ArgumentList quotes the folder path itself, so spaces in it need no extra handling.
            explorer.ArgumentList.Add(installLocation);
        }
        else
        {
            return Task.FromResult(new ServiceActionResult(false, "not-found", false));
        }

        return Start(explorer, "opened");
    }

    private static bool IsFile(string path) =>
        !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && File.Exists(path);

    /// <summary>
    /// The Process handle is disposed at once; the started program keeps running. A null result
    /// from Process.Start still counts as success.
    /// </summary>
    private static Task<ServiceActionResult> Start(ProcessStartInfo startInfo, string statusCode)
    {
        try
        {
            using var process = Process.Start(startInfo);
            return Task.FromResult(new ServiceActionResult(true, statusCode, false));
        }
        catch (Win32Exception)
        {
            return Task.FromResult(new ServiceActionResult(false, "start-failed", false));
        }
    }
}
