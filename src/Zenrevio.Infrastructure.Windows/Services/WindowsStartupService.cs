/*
 * Lists startup programs from the per-user Run key, the machine Run key in its 64- and 32-bit
 * views, and the per-user and common Startup folders. It switches each entry by writing a
 * twelve-byte value under the matching StartupApproved subkey and never touches the Run value or
 * the file itself. An entry id is the source id and the value or file name joined by a colon;
 * Parse splits it back, and every write goes through Write and OpenApproved. Before an entry is
 * first disabled, its current approved value is copied to a per-user backup key under the entry
 * id. Enabling, or RestoreAllDisabledEntries, writes that copy back and drops it.
 */
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Startup programs from the Run keys and Startup folders. Like Task Manager, an entry is switched through its
/// StartupApproved value; the value it had before Zenrevio first disabled it is kept as a backup.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsStartupService : IStartupService
{
    /// <summary>
    /// Internal because the task scheduler service deletes its own value from the per-user key at
    /// this path.
    /// </summary>
    internal const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Ends with a backslash so that a source's ApprovedKey (Run, Run32 or StartupFolder) can be
    /// appended directly.
    /// </summary>
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    /// <summary>
    /// Always under HKCU, even for machine-wide sources; each value is named by entry id and holds
    /// the approved bytes seen before the first disable.
    /// </summary>
    private const string BackupPath = @"Software\Zenrevio\Backups\Startup";

    /// <summary>
    /// Each Id prefixes entry ids and must hold no colon, because Parse cuts at the first colon and
    /// matches the prefix by Id. A non-null Folder means names are file names in that folder;
    /// otherwise they are value names under RunPath in the given hive and view. IsSystem only picks
    /// the "system" or "user" scope.
    /// </summary>
    private static readonly Source[] Sources =
    [
        new("hkcu-run", RegistryHive.CurrentUser, RegistryView.Default, "Run", null, false),
        new("hklm-run", RegistryHive.LocalMachine, RegistryView.Registry64, "Run", null, true),
        new("hklm-run32", RegistryHive.LocalMachine, RegistryView.Registry32, "Run32", null, true),
        new("user-folder", RegistryHive.CurrentUser, RegistryView.Default, "StartupFolder", Environment.SpecialFolder.Startup, false),
        new("common-folder", RegistryHive.LocalMachine, RegistryView.Registry64, "StartupFolder", Environment.SpecialFolder.CommonStartup, true)
    ];

    /// <summary>
    /// Runs on the thread pool and checks cancellation once per source, not per entry.
    /// </summary>
    public Task<IReadOnlyList<StartupEntry>> GetEntriesAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<StartupEntry>>(() =>
        {
            var entries = new List<StartupEntry>();
            foreach (var source in Sources)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Null when the subkey is absent, and then IsEnabled(null) reports every entry of
                // this source as enabled.
                using var approved = OpenApproved(source, writable: false);
                foreach (var name in source.ReadNames())
                {
                    // The id keeps the full name, so "Tool.lnk" in a Startup folder has the id
                    // "user-folder:Tool.lnk" and is shown as "Tool". Write therefore still finds
                    // the same StartupApproved value.
                    entries.Add(new StartupEntry(
                        source.Id + ":" + name,
                        source.Folder is null ? name : Path.GetFileNameWithoutExtension(name),
                        IsEnabled(approved?.GetValue(name) as byte[]),
                        source.IsSystem ? "system" : "user"));
                }
            }

            return entries;
        }, cancellationToken);

    public Task<ServiceActionResult> SetEnabledAsync(string entryId, bool enabled, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // A missing colon or an unknown prefix gives a null source, which is answered with
            // "not-found".
            var (source, name) = Parse(entryId);
            // The entry must still be present in its source, compared case-insensitively, before
            // anything is written.
            if (source is null || !source.ReadNames().Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return new ServiceActionResult(false, "not-found", false);
            }

            try
            {
                // CreateSubKey opens the backup key writable and creates it when missing.
                using var backups = Registry.CurrentUser.CreateSubKey(BackupPath);
                if (enabled)
                {
                    // When a backup exists it is written back, and an empty backup deletes the
                    // value. Without a backup a fresh value is written whose even first byte means
                    // enabled. The backup is then removed, so the next disable records whatever
                    // state holds at that time.
                    Write(source, name, backups.GetValue(entryId) as byte[] ?? Flag(0x02));
                    backups.DeleteValue(entryId, throwOnMissingValue: false);
                    return new ServiceActionResult(true, "startup-entry-enabled", false, 1);
                }

                // A backup is stored only when none exists and the entry is enabled right now. A
                // second disable, or one on an entry disabled elsewhere, therefore leaves the
                // first saved state alone.
                using (var approved = OpenApproved(source, writable: false))
                {
                    var current = approved?.GetValue(name) as byte[];
                    if (backups.GetValue(entryId) is null && IsEnabled(current))
                    {
                        // An empty backup means "no StartupApproved value": restoring deletes it.
                        backups.SetValue(entryId, current ?? [], RegistryValueKind.Binary);
                    }
                }

                // An odd first byte marks the entry disabled, stamped with the current time.
                Write(source, name, Flag(0x03));
                return new ServiceActionResult(true, "startup-entry-disabled", false, 1);
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException)
            {
                // Denied access reports "requires-administrator" with one failure counted, as when
                // a machine-wide source is written without administrator rights.
                return new ServiceActionResult(false, "requires-administrator", false, 0, 1);
            }
        }, cancellationToken);

    /// <summary>Puts back the original state of every entry Zenrevio disabled (used before uninstalling).</summary>
    public static ServiceActionResult RestoreAllDisabledEntries()
    {
        // Opened writable so that restored backups can be deleted. When the key doesn't exist, the
        // loop runs zero times and the result is a success with zero counts.
        using var backups = Registry.CurrentUser.OpenSubKey(BackupPath, writable: true);
        var succeeded = 0;
        var failed = 0;
        foreach (var entryId in backups?.GetValueNames() ?? [])
        {
            var (source, name) = Parse(entryId);
            try
            {
                // A backup whose prefix matches no source is only deleted, yet it is still counted
                // as succeeded.
                if (source is not null)
                {
                    // An empty backup makes Write delete the approved value, which returns the
                    // entry to "no value", that is, enabled.
                    Write(source, name, backups!.GetValue(entryId) as byte[] ?? []);
                }

                // The backup is removed only after its write succeeded, so a failed entry keeps
                // its backup for a later run.
                backups!.DeleteValue(entryId, throwOnMissingValue: false);
                succeeded++;
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
            {
                // One entry's failure does not stop the rest; it is only counted.
                failed++;
            }
        }

        // Fully successful only when failed is zero; both counts are passed on in either case.
        return new ServiceActionResult(failed == 0, failed == 0 ? "startup-restored" : "startup-restore-partial", false, succeeded, failed);
    }

    /// <summary>Windows treats an odd first byte as disabled; no value means enabled.</summary>
    private static bool IsEnabled(byte[]? approved) => approved is not { Length: > 0 } || (approved[0] & 1) == 0;

    /// <summary>Twelve bytes: the state, three reserved bytes and the FILETIME of the change.</summary>
    private static byte[] Flag(byte state)
    {
        // Bytes 1 to 3 stay zero.
        var value = new byte[12];
        value[0] = state;
        // The eight FILETIME bytes fill offsets 4 to 11.
        BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);
        return value;
    }

    /// <summary>Writes the StartupApproved value; an empty value deletes it.</summary>
    private static void Write(Source source, string name, byte[] value)
    {
        // In writable mode OpenApproved uses CreateSubKey, so a StartupApproved subkey that didn't
        // exist yet is created before the write.
        using var approved = OpenApproved(source, writable: true)!;
        if (value.Length == 0)
        {
            approved.DeleteValue(name, throwOnMissingValue: false);
        }
        else
        {
            approved.SetValue(name, value, RegistryValueKind.Binary);
        }
    }

    private static (Source? Source, string Name) Parse(string entryId)
    {
        var separator = entryId.IndexOf(':');
        // A result of -1 (no colon) or 0 (empty prefix) gives no source. Cutting at the first
        // colon lets names contain colons: "hklm-run:A:B" yields hklm-run and "A:B".
        return separator <= 0
            ? (null, string.Empty)
            : (Sources.FirstOrDefault(source => source.Id == entryId[..separator]), entryId[(separator + 1)..]);
    }

    /// <summary>
    /// The source's View is not used here: HKLM is always opened in the 64-bit view and HKCU in the
    /// default view. Read-only mode returns null for a missing subkey, while writable mode creates
    /// it.
    /// </summary>
    private static RegistryKey? OpenApproved(Source source, bool writable)
    {
        // StartupApproved lives in the 64-bit view even for the 32-bit Run key (its "Run32" subkey).
        using var root = RegistryKey.OpenBaseKey(source.Hive, source.Hive == RegistryHive.LocalMachine ? RegistryView.Registry64 : RegistryView.Default);
        return writable
            ? root.CreateSubKey(ApprovedPath + source.ApprovedKey)
            : root.OpenSubKey(ApprovedPath + source.ApprovedKey);
    }

    /// <summary>
    /// View only chooses the registry view in which Run values are read.
    /// </summary>
    private sealed record Source(string Id, RegistryHive Hive, RegistryView View, string ApprovedKey, Environment.SpecialFolder? Folder, bool IsSystem)
    {
        public IReadOnlyList<string> ReadNames()
        {
            // Only files directly in the folder count, not those in subfolders, and desktop.ini is
            // skipped; a missing folder yields no names.
            if (Folder is { } folder)
            {
                var path = Environment.GetFolderPath(folder);
                return Directory.Exists(path)
                    ? Directory.GetFiles(path).Select(file => Path.GetFileName(file)).Where(name => !string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase)).ToArray()
                    : [];
            }

            using var root = RegistryKey.OpenBaseKey(Hive, View);
            using var run = root.OpenSubKey(RunPath);
            // The empty name is the key's default value and is skipped; a missing Run key yields
            // no names.
            return run?.GetValueNames().Where(name => name.Length > 0).ToArray() ?? [];
        }
    }
}
