/*
 * Stores integer settings in three forms, chosen by key and name: DWORD registry values, an
 * empty-string default value that reads as 1, and a Task Scheduler task whose enabled flag reads
 * as 1 or 0. ResolvePath maps logical key names to registry paths, and Root picks
 * HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER for them. The empty-default form is always written and
 * deleted under HKEY_CURRENT_USER. Read returns null where nothing is stored, which is the state
 * Delete leaves behind for registry values.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.Versioning;
namespace Zenrevio.Infrastructure.Windows.Services;
[SupportedOSPlatform("windows")]
public sealed class WindowsUserDwordStore : IUserDwordStore
{
    /// <summary>
    /// Sentinel value name that selects the key's unnamed default value instead of a DWORD; it
    /// counts as set only when that value holds an empty string, and Write ignores the integer
    /// passed with it.
    /// </summary>
    public const string EmptyDefaultValue = "(empty-default)";
    /// <summary>
    /// Sentinel key that makes the name a Task Scheduler path handled by FindTask; it is never
    /// passed to ResolvePath.
    /// </summary>
    public const string ScheduledTaskKey = "task";
    /// <summary>
    /// Branches are tested in the order task, empty default, DWORD, so the sentinel key takes
    /// precedence over the sentinel name; an unmapped key throws ArgumentOutOfRangeException from
    /// ResolvePath on both registry branches.
    /// </summary>
    public int? Read(string key, string name)
    {
        if (key == ScheduledTaskKey)
        {
            dynamic? task = FindTask(name);
            // A missing task and a disabled task both read as 0, never null, which matches Delete
            // leaving tasks untouched.
            return task is not null && (bool)task.Enabled
                ? 1
                : 0;
        }
        if (name == EmptyDefaultValue)
        {
            using RegistryKey? target = Open(key);
            // Gives 1 only when the default value exists as an empty string; a missing key, a
            // missing default, or a non-string or non-empty value all give null.
            return target?.GetValue(string.Empty) as string == string.Empty
                ? 1
                : null;
        }
        using RegistryKey? subKey = Open(key);
        // A value of any other type, such as a string or a QWORD boxed as long, fails the int
        // pattern and reads as null, like an absent value.
        return subKey?.GetValue(name) is int current
            ? current
            : null;
    }
    public void Write(string key, string name, int value)
    {
        if (key == ScheduledTaskKey)
        {
            // A value of 0 disables the task and any other value enables it; an absent task is
            // skipped without error.
            dynamic? task = FindTask(name);
            if (task is not null)
                task.Enabled = value != 0;
            return;
        }
        if (name == EmptyDefaultValue)
        {
            // Absence and present-empty are the same
            // rollback state, so materialize empty instead of null.
            using RegistryKey target = Registry.CurrentUser.CreateSubKey(
                ResolvePath(key));
            // The default value is set to an empty REG_SZ in HKEY_CURRENT_USER regardless of Root,
            // and CreateSubKey first builds any missing part of the path.
            target.SetValue(string.Empty, string.Empty,
                RegistryValueKind.String);
            return;
        }
        // CreateSubKey opens the key or creates the whole missing path, so the first write of a
        // setting needs no existing key.
        using var current = Root(key).CreateSubKey(ResolvePath(key));
        current.SetValue(name, value, RegistryValueKind.DWord);
    }
    public void Delete(string key, string name)
    {
        if (key == ScheduledTaskKey)
            // Write changes a task only when it is present, so an
            // absent task never left a scheduler value to restore.
            return;
        if (name == EmptyDefaultValue)
        {
            // Backup markers live below Zenrevio, and a key still
            // holding PowerShell's null placeholder is not empty.
            string target = ResolvePath(key);
            // Removes the marker key and everything beneath it; a key that is already missing is
            // not an error.
            Registry.CurrentUser.DeleteSubKeyTree(target, throwOnMissingSubKey: false);
            string? parent = Path.GetDirectoryName(target);
            using RegistryKey? remaining = parent is null
                ? null
                : Registry.CurrentUser.OpenSubKey(parent);
            // Only the immediate parent is pruned, and only when it has no subkeys and no values
            // left. For example, deleting the classic-menu InprocServer32 key also removes its
            // now-empty CLSID GUID key, but never CLSID itself.
            if (parent is not null && remaining is
                { SubKeyCount: 0, ValueCount: 0 })
            {
                Registry.CurrentUser.DeleteSubKey(
                    parent, throwOnMissingSubKey: false);
            }
            return;
        }
        // A missing key or a missing value leaves nothing to remove, so deleting an absent DWORD
        // does nothing.
        using var current = Root(key).OpenSubKey(ResolvePath(key), writable: true);
        if (current is null) return;
        current.DeleteValue(name, throwOnMissingValue: false);
    }
    // Task paths start with the nearest root folder, then the final task
    // name, for example "Zenrevio\NvidiaTelemetry".
    private static dynamic? FindTask(string path)
    {
        // Paths with no backslash return null without contacting the scheduler. For example,
        // "Zenrevio\NvidiaTelemetry" splits at index 8 into folder "Zenrevio" and task
        // "NvidiaTelemetry"; "\Foo" has its separator at index 0, so the root folder "\" is used.
        int separator = path.LastIndexOf('\\');
        Type? serviceType = separator < 0
            ? null
            : Type.GetTypeFromProgID("Schedule.Service");
        // A null type means the Schedule.Service ProgID is not registered, and this is handled
        // like a missing task.
        if (serviceType is null) return null;
        dynamic service = Activator.CreateInstance(serviceType)!;
        try
        {
            // Called without arguments, Connect binds to the local scheduler as the current user,
            // and it must run before GetFolder.
            service.Connect();
            dynamic folder = service.GetFolder(
                separator == 0 ? "\\" : path[..separator]);
            return folder.GetTask(path[(separator + 1)..]);
        }
        // Only absent Task Scheduler objects are treated as an already
        // clean state. Elevation, service, and filesystem failures remain
        // real errors.
        catch (Exception error) when (
            error is FileNotFoundException or
            DirectoryNotFoundException)
        {
            return null;
        }
    }
    private static RegistryKey? Open(string key) =>
        Root(key).OpenSubKey(ResolvePath(key));
    /// <summary>
    /// Keys listed in WindowsOptimizationService.MachineKeys resolve under HKEY_LOCAL_MACHINE;
    /// every other key resolves under HKEY_CURRENT_USER.
    /// </summary>
    private static RegistryKey Root(string key) =>
        WindowsOptimizationService.MachineKeys.Contains(key)
            ? Registry.LocalMachine
            : Registry.CurrentUser;
    /// <summary>
    /// Paths are relative to the hive that Root picks, and any unlisted name throws. The task key
    /// has no entry because its branches return before any lookup.
    /// </summary>
    private static string ResolvePath(string key) => key switch
    {
        "explorer" =>
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
        "cabinet-state" =>
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\CabinetState",
        "personalize" =>
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
        "content-delivery" =>
            @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
        "game-bar" => @"Software\Microsoft\GameBar",
        "game-dvr" =>
            @"Software\Microsoft\Windows\CurrentVersion\GameDVR",
        "game-config" => @"System\GameConfigStore",
        "privacy" =>
            @"Software\Microsoft\Windows\CurrentVersion\Privacy",
        "advertising" =>
            @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo",
        "search" =>
            @"Software\Microsoft\Windows\CurrentVersion\Search",
        "taskbar-developer" =>
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings",
        "explorer-policy" =>
            @"Software\Policies\Microsoft\Windows\Explorer",
        "desktop-icons" =>
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
        "classic-menu" =>
            @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32",
        "background-apps" =>
            @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications",
        "siuf" => @"Software\Microsoft\Siuf\Rules",
        "input-settings" => @"Software\Microsoft\Input\Settings",
        "windows-ai-policy" => @"Software\Policies\Microsoft\Windows\WindowsAI",
        "graphics-drivers" =>
            @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
        "power-throttling" =>
            @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling",
        "delivery-optimization-policy" =>
            @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization",
        "data-collection-policy" =>
            @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
        "system-policy" =>
            @"SOFTWARE\Policies\Microsoft\Windows\System",
        "sqm-policy" => @"SOFTWARE\Policies\Microsoft\SQMClient\Windows",
        "error-reporting" =>
            @"SOFTWARE\Microsoft\Windows\Windows Error Reporting",
        "wu-policy" => @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
        "wu-au-policy" =>
            @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
        "copilot-machine-policy" =>
            @"SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot",
        "cloud-content-policy" =>
            @"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
        "windows-search-policy" =>
            @"SOFTWARE\Policies\Microsoft\Windows\Windows Search",
        "multimedia-profile" =>
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
        "edge-policy" => @"SOFTWARE\Policies\Microsoft\Edge",
        "onedrive-policy" => @"SOFTWARE\Policies\Microsoft\Windows\OneDrive",
        "location-policy" =>
            @"SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors",
        "remote-assistance" =>
            @"SYSTEM\CurrentControlSet\Control\Remote Assistance",
        "personalization-policy" =>
            @"SOFTWARE\Policies\Microsoft\Windows\Personalization",
        "system-policies" =>
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
        "autoplay" =>
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers",
        "backup" => @"Software\Zenrevio\Backups\Optimizations",
        _ => throw new ArgumentOutOfRangeException(nameof(key))
    };
}
