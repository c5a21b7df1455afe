/*
 * Removes an earlier per-user install by silently running its own uninstaller, after a series of
 * checks. TryMigrateAsync skips the work when the process is elevated or when CanMigrate finds the
 * running executable inside the old folder. It then reads the uninstall command from the current
 * user's registry and runs it only if TryResolveValidatedUninstaller accepts it. True means
 * nothing is left to do or the uninstaller exited with code 0; false means the removal did not
 * finish.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using Win32 = Microsoft.Win32;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Silently removes the initial Inno Setup per-user installation after the new portable build has launched.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsLegacyInstallMigrationService
{
    private const string LegacyUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{01E202A0-771C-487D-9F9C-8C2EED03A723}_is1";

    public static async Task<bool> TryMigrateAsync(CancellationToken cancellationToken)
    {
        // Returning true here reports nothing to do, so the uninstaller is not run from an
        // elevated process.
        if (!OperatingSystem.IsWindows() || IsAdministrator()) return true;
        var legacyRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zenrevio"));
        // Running from inside the old folder would mean uninstalling the running program, so this
        // case is also treated as done.
        if (!CanMigrate(legacyRoot, Environment.ProcessPath)) return true;
        string? uninstallString;
        // The raw value is kept unexpanded, so a command containing %VARIABLE% fails the
        // fully-qualified path check later; registry access errors report failure.
        try { using var key = Win32.Registry.CurrentUser.OpenSubKey(LegacyUninstallKey); uninstallString = key?.GetValue("UninstallString", null, Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string; } catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return false; }
        var uninstaller = TryResolveValidatedUninstaller(legacyRoot, uninstallString);
        // With no acceptable uninstaller, success only means the old folder is already gone.
        if (uninstaller is null) return !Directory.Exists(legacyRoot);
        if (!File.Exists(uninstaller)) return false;
        var psi = new ProcessStartInfo(uninstaller) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = legacyRoot };
        psi.ArgumentList.Add("/VERYSILENT"); psi.ArgumentList.Add("/SUPPRESSMSGBOXES"); psi.ArgumentList.Add("/NORESTART");
        try
        {
            using var process = Process.Start(psi);
            if (process is null) return false;
            // The wait ends on caller cancellation or after 20 seconds; either way the process
            // tree is killed, then caller cancellation rethrows and a timeout returns false.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            try { await process.WaitForExitAsync(linked.Token); }
            catch (OperationCanceledException) { if (!process.HasExited) process.Kill(entireProcessTree: true); cancellationToken.ThrowIfCancellationRequested(); return false; }
            return process.ExitCode == 0;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or IOException) { return false; }
    }

    internal static bool CanMigrate(string legacyRoot, string? currentExecutable)
    {
        if (string.IsNullOrWhiteSpace(currentExecutable)) return false;
        var normalizedLegacyRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(legacyRoot));
        var currentRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetDirectoryName(currentExecutable) ?? string.Empty));
        // The appended separator stops a sibling folder such as ...\ZenrevioPortable from counting
        // as a subfolder; an exe at ...\Zenrevio\bin\app.exe returns false.
        return !string.Equals(normalizedLegacyRoot, currentRoot, StringComparison.OrdinalIgnoreCase)
            && !currentRoot.StartsWith(normalizedLegacyRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Accepts only a quoted Inno uninstaller located directly in Zenrevio's user root with its fixed unins### filename pattern.</summary>
    internal static string? TryResolveValidatedUninstaller(string legacyRoot, string? uninstallString)
    {
        if (string.IsNullOrWhiteSpace(uninstallString)) return null;
        var value = uninstallString.Trim();
        // Exactly two quotes, one at each end, so a command with trailing arguments is rejected.
        if (value.Length < 3 || value[0] != '"' || value[^1] != '"' || value.IndexOf('"', 1) != value.Length - 1) return null;
        var path = value[1..^1];
        if (!Path.IsPathFullyQualified(path) || path.IndexOfAny(['\r', '\n']) >= 0) return null;
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(legacyRoot));
        var fullPath = Path.GetFullPath(path);
        var parent = Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(fullPath) ?? string.Empty);
        var fileName = Path.GetFileNameWithoutExtension(fullPath);
        // "unins000" gives suffix "000" and passes; "uninstall" gives "tall" and fails.
        var suffix = fileName.Length > 5 ? fileName[5..] : string.Empty;
        // The parent must equal the root itself, so an uninstaller in a subfolder is rejected.
        return string.Equals(parent, normalizedRoot, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase)
            && fileName.StartsWith("unins", StringComparison.OrdinalIgnoreCase) && suffix.Length == 3 && suffix.All(char.IsAsciiDigit) ? fullPath : null;
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
