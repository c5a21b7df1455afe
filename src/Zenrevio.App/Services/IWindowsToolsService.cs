/*
 * Offers a fixed catalog of Windows tools and settings pages, launches them by id, and keeps the
 * machine awake on request. Catalog supplies the entries callers list, and Targets maps the same
 * ids to what gets started. Launch looks the id up in Targets and hands a shell-execute start
 * request to the launcher delegate. SetKeepAwake builds an execution-state flag mask and records
 * the new state only when the setter reports success; Dispose clears it. Both delegates come
 * through the internal constructor, so the public constructor binds the real process start and
 * Win32 call.
 */
using System.Diagnostics;

namespace Zenrevio.App.Services;

/// <summary>
/// Id must match a Targets key for Launch to work; the other values are stored as given, and this
/// service never reads them.
/// </summary>
public sealed record WindowsToolDefinition(
    string Id,
    string TitleKey,
    string DescriptionKey,
    string CategoryKey,
    string Glyph);

/// <summary>
/// Disposable so that releasing the service also drops any keep-awake request it made.
/// </summary>
public interface IWindowsToolsService : IDisposable
{
    IReadOnlyList<WindowsToolDefinition> Tools { get; }

    bool IsKeepAwakeEnabled { get; }

    bool KeepDisplayOn { get; }

    bool SetKeepAwake(bool enabled, bool keepDisplayOn);

    bool Launch(string id);
}

public sealed class WindowsToolsService : IWindowsToolsService
{
    /// <summary>
    /// Win32 execution-state flags: system and display requirements, plus EsContinuous, which keeps
    /// the request in force until the next call that carries it.
    /// </summary>
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;
    private const uint EsContinuous = 0x80000000;

    /// <summary>
    /// Returns true when the start raised no exception; it is injectable so tests can avoid
    /// starting real processes.
    /// </summary>
    private readonly Func<ProcessStartInfo, bool> _launcher;
    /// <summary>
    /// Receives the flag mask and returns the previous state, with zero meaning the call failed.
    /// </summary>
    private readonly Func<uint, uint> _executionStateSetter;

    public WindowsToolsService()
        : this(StartProcess, SetThreadExecutionState)
    {
    }

    /// <summary>
    /// The delegates are not null-checked, so a null one fails only when first used.
    /// </summary>
    internal WindowsToolsService(
        Func<ProcessStartInfo, bool> launcher,
        Func<uint, uint> executionStateSetter)
    {
        _launcher = launcher;
        _executionStateSetter = executionStateSetter;
    }

    /// <summary>
    /// Returns the one static list shared by every instance, in catalog order.
    /// </summary>
    public IReadOnlyList<WindowsToolDefinition> Tools => Catalog;

    /// <summary>
    /// Changes only after a successful SetKeepAwake, so it always reflects the last request the
    /// system accepted.
    /// </summary>
    public bool IsKeepAwakeEnabled { get; private set; }

    public bool KeepDisplayOn { get; private set; }

    /// <summary>
    /// Examples: enabled with display gives 0x80000003, enabled alone gives 0x80000001, and
    /// disabled sends 0x80000000 by itself, which clears earlier requirements. The request applies
    /// to the calling thread, so enabling and clearing need to run on the same thread.
    /// </summary>
    public bool SetKeepAwake(bool enabled, bool keepDisplayOn)
    {
        var state = EsContinuous;
        if (enabled)
        {
            state |= EsSystemRequired;
            if (keepDisplayOn)
            {
                state |= EsDisplayRequired;
            }
        }

        // On failure both properties keep their previous values.
        if (_executionStateSetter(state) == 0)
        {
            return false;
        }

        IsKeepAwakeEnabled = enabled;
        // keepDisplayOn is ignored when disabling, so KeepDisplayOn is never true while keep-awake
        // is off.
        KeepDisplayOn = enabled && keepDisplayOn;
        return true;
    }

    public bool Launch(string id)
    {
        // Ids are matched exactly and case-sensitively; an unknown id returns false without
        // calling the launcher.
        if (!Targets.TryGetValue(id, out var target))
        {
            return false;
        }

        // Shell execution is needed because many targets are URI schemes, management console
        // files, control panel files or web addresses that must open through their registered
        // handler rather than run as programs.
        var startInfo = new ProcessStartInfo
        {
            FileName = target.FileName,
            Arguments = target.Arguments,
            UseShellExecute = true
        };

        // True means only that starting raised no exception, not that the tool opened.
        return _launcher(startInfo);
    }

    public void Dispose()
    {
        // Skips the call when nothing was enabled; if clearing fails, the flag stays set.
        if (IsKeepAwakeEnabled)
        {
            SetKeepAwake(false, false);
        }
    }

    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll",
        SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint executionState);

    /// <summary>
    /// Every exception becomes false, so callers learn that the launch failed but not why.
    /// </summary>
    private static bool StartProcess(ProcessStartInfo startInfo)
    {
        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Arguments defaults to empty for targets that are opened by name or URI alone.
    /// </summary>
    private sealed record ToolTarget(string FileName, string Arguments = "");

    /// <summary>
    /// Keys match the catalog ids exactly, one for each entry. Graphics-settings and
    /// windowed-game-optimizations open the same settings page.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ToolTarget> Targets =
        new Dictionary<string, ToolTarget>(StringComparer.Ordinal)
        {
            ["clipboard-history"] = new("ms-settings:clipboard"),
            ["screen-capture"] = new("ms-screenclip:"),
            ["installed-apps"] = new("ms-settings:appsfeatures"),
            ["default-apps"] = new("ms-settings:defaultapps"),
            ["optional-features"] = new("ms-settings:optionalfeatures"),
            ["startup-apps"] = new("ms-settings:startupapps"),
            ["update-history"] = new("ms-settings:windowsupdate-history"),
            ["storage-sense"] = new("ms-settings:storagesense"),
            ["graphics-settings"] = new("ms-settings:display-advancedgraphics"),
            ["advanced-display"] = new("ms-settings:display-advanced"),
            ["network-settings"] = new("ms-settings:network-advancedsettings"),
            ["sound-settings"] = new("ms-settings:sound"),
            ["privacy-dashboard"] = new("ms-settings:privacy-general"),
            ["windows-security"] = new("windowsdefender:"),
            ["system-protection"] = new("SystemPropertiesProtection.exe"),
            ["environment-variables"] = new(
                "rundll32.exe",
                "sysdm.cpl,EditEnvironmentVariables"),
            ["device-manager"] = new("devmgmt.msc"),
            ["task-scheduler"] = new("taskschd.msc"),
            ["resource-monitor"] = new("resmon.exe"),
            ["task-manager"] = new("taskmgr.exe"),
            ["reliability-monitor"] = new("perfmon.exe", "/rel"),
            ["event-viewer"] = new("eventvwr.msc"),
            ["disk-management"] = new("diskmgmt.msc"),
            ["services"] = new("services.msc"),
            ["network-connections"] = new("ncpa.cpl"),
            ["power-settings"] = new("ms-settings:powersleep"),
            ["bluetooth-settings"] = new("ms-settings:bluetooth"),
            ["printers"] = new("ms-settings:printers"),
            ["windows-features"] = new("optionalfeatures.exe"),
            ["activation"] = new("ms-settings:activation"),
            ["backup"] = new("ms-settings:backup"),
            ["remote-desktop"] = new("ms-settings:remotedesktop"),
            ["windowed-game-optimizations"] = new(
                "ms-settings:display-advancedgraphics"),
            ["xbox-game-bar"] = new("ms-settings:gaming-gamebar"),
            ["nvidia-app"] = new("https://www.nvidia.com/en-us/software/nvidia-app/"),
            ["amd-adrenalin"] = new(
                "https://www.amd.com/en/products/software/adrenalin.html"),
            ["intel-xtu"] = new(
                "https://www.intel.com/content/www/us/en/download/17881/intel-extreme-tuning-utility-intel-xtu.html")
        };

    /// <summary>
    /// Entries are exposed through Tools in this order. Several entries share a glyph or a category
    /// key, so neither value identifies a tool; only Id does.
    /// </summary>
    private static readonly IReadOnlyList<WindowsToolDefinition> Catalog =
    [
        new(
            "clipboard-history",
            "ToolClipboardHistory",
            "ToolClipboardHistoryDescription",
            "ToolsCategoryProductivity",
            "\uE8D4"),
        new(
            "screen-capture",
            "ToolScreenCapture",
            "ToolScreenCaptureDescription",
            "ToolsCategoryProductivity",
            "\uE91B"),
        new(
            "installed-apps",
            "ToolInstalledApps",
            "ToolInstalledAppsDescription",
            "ToolsCategoryApps",
            "\uE71D"),
        new(
            "default-apps",
            "ToolDefaultApps",
            "ToolDefaultAppsDescription",
            "ToolsCategoryApps",
            "\uE7B8"),
        new(
            "optional-features",
            "ToolOptionalFeatures",
            "ToolOptionalFeaturesDescription",
            "ToolsCategoryApps",
            "\uE710"),
        new(
            "startup-apps",
            "ToolStartupApps",
            "ToolStartupAppsDescription",
            "ToolsCategoryApps",
            "\uE8FB"),
        new(
            "update-history",
            "ToolUpdateHistory",
            "ToolUpdateHistoryDescription",
            "ToolsCategorySystem",
            "\uE895"),
        new(
            "storage-sense",
            "ToolStorageSense",
            "ToolStorageSenseDescription",
            "ToolsCategorySystem",
            "\uEDA2"),
        new(
            "graphics-settings",
            "ToolGraphicsSettings",
            "ToolGraphicsSettingsDescription",
            "ToolsCategoryHardware",
            "\uE7F4"),
        new(
            "advanced-display",
            "ToolAdvancedDisplay",
            "ToolAdvancedDisplayDescription",
            "ToolsCategoryHardware",
            "\uE7F8"),
        new(
            "network-settings",
            "ToolNetworkSettings",
            "ToolNetworkSettingsDescription",
            "ToolsCategoryHardware",
            "\uE968"),
        new(
            "sound-settings",
            "ToolSoundSettings",
            "ToolSoundSettingsDescription",
            "ToolsCategoryHardware",
            "\uE767"),
        new(
            "privacy-dashboard",
            "ToolPrivacyDashboard",
            "ToolPrivacyDashboardDescription",
            "ToolsCategorySecurity",
            "\uE72E"),
        new(
            "windows-security",
            "ToolWindowsSecurity",
            "ToolWindowsSecurityDescription",
            "ToolsCategorySecurity",
            "\uE83D"),
        new(
            "system-protection",
            "ToolSystemProtection",
            "ToolSystemProtectionDescription",
            "ToolsCategorySystem",
            "\uE72E"),
        new(
            "environment-variables",
            "ToolEnvironmentVariables",
            "ToolEnvironmentVariablesDescription",
            "ToolsCategoryAdvanced",
            "\uE756"),
        new(
            "device-manager",
            "ToolDeviceManager",
            "ToolDeviceManagerDescription",
            "ToolsCategoryAdvanced",
            "\uE950"),
        new(
            "task-scheduler",
            "ToolTaskScheduler",
            "ToolTaskSchedulerDescription",
            "ToolsCategoryAdvanced",
            "\uE823"),
        new(
            "resource-monitor",
            "ToolResourceMonitor",
            "ToolResourceMonitorDescription",
            "ToolsCategorySystem",
            "\uE9D9"),
        new(
            "task-manager",
            "ToolTaskManager",
            "ToolTaskManagerDescription",
            "ToolsCategorySystem",
            "\uE9D2"),
        new(
            "reliability-monitor",
            "ToolReliabilityMonitor",
            "ToolReliabilityMonitorDescription",
            "ToolsCategorySystem",
            "\uE9D7"),
        new(
            "event-viewer",
            "ToolEventViewer",
            "ToolEventViewerDescription",
            "ToolsCategoryAdvanced",
            "\uE9D5"),
        new(
            "disk-management",
            "ToolDiskManagement",
            "ToolDiskManagementDescription",
            "ToolsCategoryHardware",
            "\uEDA2"),
        new(
            "services",
            "ToolServices",
            "ToolServicesDescription",
            "ToolsCategoryAdvanced",
            "\uE90F"),
        new(
            "network-connections",
            "ToolNetworkConnections",
            "ToolNetworkConnectionsDescription",
            "ToolsCategoryHardware",
            "\uE968"),
        new(
            "power-settings",
            "ToolPowerSettings",
            "ToolPowerSettingsDescription",
            "ToolsCategoryHardware",
            "\uE945"),
        new(
            "bluetooth-settings",
            "ToolBluetoothSettings",
            "ToolBluetoothSettingsDescription",
            "ToolsCategoryHardware",
            "\uE702"),
        new(
            "printers",
            "ToolPrinters",
            "ToolPrintersDescription",
            "ToolsCategoryHardware",
            "\uE749"),
        new(
            "windows-features",
            "ToolWindowsFeatures",
            "ToolWindowsFeaturesDescription",
            "ToolsCategoryApps",
            "\uE710"),
        new(
            "activation",
            "ToolActivation",
            "ToolActivationDescription",
            "ToolsCategorySystem",
            "\uE8D7"),
        new(
            "backup",
            "ToolBackup",
            "ToolBackupDescription",
            "ToolsCategorySystem",
            "\uE777"),
        new(
            "remote-desktop",
            "ToolRemoteDesktop",
            "ToolRemoteDesktopDescription",
            "ToolsCategorySystem",
            "\uE8AF"),
        new(
            "windowed-game-optimizations",
            "ToolWindowedGameOptimizations",
            "ToolWindowedGameOptimizationsDescription",
            "ToolsCategoryGaming",
            "\uE7F4"),
        new(
            "xbox-game-bar",
            "ToolXboxGameBar",
            "ToolXboxGameBarDescription",
            "ToolsCategoryGaming",
            "\uE7FC"),
        new(
            "nvidia-app",
            "ToolNvidiaApp",
            "ToolNvidiaAppDescription",
            "ToolsCategoryGaming",
            "\uE950"),
        new(
            "amd-adrenalin",
            "ToolAmdAdrenalin",
            "ToolAmdAdrenalinDescription",
            "ToolsCategoryGaming",
            "\uE950"),
        new(
            "intel-xtu",
            "ToolIntelXtu",
            "ToolIntelXtuDescription",
            "ToolsCategoryGaming",
            "\uE945")
    ];
}
