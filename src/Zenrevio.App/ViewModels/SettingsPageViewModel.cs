/*
 * Holds the settings page state. The constructor copies the persisted user settings into editable
 * properties. Language and theme changes are saved and applied at once, while the other toggles
 * are only written when the user saves. The run-at-startup value is checked against the task
 * scheduler service: it is read when the page activates and written only after the settings have
 * saved. If the scheduler rejects or throws, the saved startup values are rolled back. Failure
 * paths in the command handlers never throw to the UI. When a reporter is present they record a
 * coded local error, and they publish a localized notice. The file also holds a small setup page
 * that only opens the wizard.
 */
using System.Diagnostics;
using System.Globalization;
using Zenrevio.Application.Contracts;
using Zenrevio.App.Services;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;
using Zenrevio.Application.Theming;
using System.IO;

namespace Zenrevio.App.ViewModels;

public sealed class SettingsPageViewModel : PageViewModel
{
    private readonly SettingsUpdateService settingsUpdater;
    private readonly IDiagnosticPackageService diagnosticService;
    private readonly AppState state;
    private readonly ThemeService themeService;
    private readonly NotificationCenter notifications;
    private readonly ITaskSchedulerService startupService;
    private readonly IErrorReportingService? errorReporting;
    private readonly ISetupWizardLauncher? setupWizardLauncher;
    /// <summary>
    /// These backing fields hold the user's edits. They reach the stored settings only through
    /// SaveAsync.
    /// </summary>
    private bool runAtStartup;
    private bool runAsAdministrator;
    private bool runInBackground;
    private bool criticalNotifications;
    private bool anonymousErrorReports;
    private bool updateNotifications;
    private bool showSponsoredContent;
    private bool showAdvancedFeatures;
    private string defaultExportFolder;
    private bool isDiagnosticPreviewVisible;
    private string diagnosticIncluded = string.Empty;
    private string diagnosticExcluded = string.Empty;

    public SettingsPageViewModel(
        LocalizationService localization,
        SettingsUpdateService settingsUpdater,
        IDiagnosticPackageService diagnosticService,
        AppState state,
        ThemeService themeService,
        NotificationCenter notifications,
        ITaskSchedulerService startupService,
        IErrorReportingService? errorReporting = null,
        ISetupWizardLauncher? setupWizardLauncher = null)
        : base(localization, "NavSettings")
    {
        this.settingsUpdater = settingsUpdater;
        this.diagnosticService = diagnosticService;
        this.state = state;
        this.themeService = themeService;
        this.notifications = notifications;
        this.startupService = startupService;
        this.errorReporting = errorReporting;
        this.setupWizardLauncher = setupWizardLauncher;
        var settings = state.Settings;
        runAtStartup = settings.RunAtStartup;
        // In the Store edition this is forced to false whatever was stored, so the checkbox never
        // starts checked where the option cannot apply.
        runAsAdministrator = DistributionPolicy.IsStoreEdition is false && settings.RunAsAdministrator;
        runInBackground = settings.RunInBackground;
        criticalNotifications = settings.CriticalNotifications;
        anonymousErrorReports = settings.AnonymousErrorReports;
        updateNotifications = settings.UpdateNotifications;
        showSponsoredContent = settings.ShowSponsoredContent;
        showAdvancedFeatures = settings.ShowAdvancedFeatures;
        defaultExportFolder = settings.DefaultExportFolder;

        // Every option gets the normalized stored theme to compare itself against for its first
        // selection state. Each palette is built with the current accent color.
        var selectedTheme = ThemePaletteFactory.Normalize(settings.Theme);
        var themeOptions = ThemePaletteFactory.SelectableThemes
            .Select(definition => new ThemeOptionViewModel(
                definition,
                ThemePaletteFactory.Create(definition.Theme, settings.AccentColor),
                selectedTheme,
                localization))
            .ToArray();
        // The one option array is split by Definition.IsDark, so each selectable theme appears in
        // exactly one of the two lists.
        LightThemes = themeOptions.Where(option => option.Definition.IsDark is false).ToArray();
        DarkThemes = themeOptions.Where(option => option.Definition.IsDark).ToArray();
        ChangeLanguageCommand = new AsyncRelayCommand(ChangeLanguageAsync);
        ChangeThemeCommand = new AsyncRelayCommand(ChangeThemeAsync);
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        OpenLogsCommand = new AsyncRelayCommand(_ => OpenLogsAsync());
        PreviewDiagnosticsCommand = new AsyncRelayCommand(_ => PreviewDiagnosticsAsync());
        CreateDiagnosticsCommand = new AsyncRelayCommand(_ => CreateDiagnosticsAsync());
        CloseDiagnosticPreviewCommand = new RelayCommand(_ => IsDiagnosticPreviewVisible = false);
        // When no launcher was injected, CanExecute returns false, so the bound control is
        // disabled rather than doing nothing.
        OpenSetupWizardCommand = new RelayCommand(_ => setupWizardLauncher?.Open(), _ => setupWizardLauncher is not null);
    }

    public AsyncRelayCommand ChangeLanguageCommand { get; }
    public AsyncRelayCommand ChangeThemeCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand OpenLogsCommand { get; }
    public AsyncRelayCommand PreviewDiagnosticsCommand { get; }
    public AsyncRelayCommand CreateDiagnosticsCommand { get; }
    public RelayCommand CloseDiagnosticPreviewCommand { get; }
    public RelayCommand OpenSetupWizardCommand { get; }
    public string CurrentLanguage => state.Settings.Language;
    public string CurrentTheme => state.Settings.Theme.ToString();
    public IReadOnlyList<ThemeOptionViewModel> LightThemes { get; }
    public IReadOnlyList<ThemeOptionViewModel> DarkThemes { get; }

    public bool RunAtStartup
    {
        get => runAtStartup;
        set => SetProperty(ref runAtStartup, value);
    }

    public bool RunAsAdministrator
    {
        get => runAsAdministrator;
        set => SetProperty(ref runAsAdministrator, value);
    }

    /// <summary>
    /// SaveAsync ANDs the toggle with this value, so the Store edition always persists false even
    /// if the property was set to true.
    /// </summary>
    public bool CanRunAsAdministrator => DistributionPolicy.IsStoreEdition is false;

    public bool RunInBackground
    {
        get => runInBackground;
        set => SetProperty(ref runInBackground, value);
    }

    public bool CriticalNotifications
    {
        get => criticalNotifications;
        set => SetProperty(ref criticalNotifications, value);
    }

    public bool AnonymousErrorReports
    {
        get => anonymousErrorReports;
        set => SetProperty(ref anonymousErrorReports, value);
    }

    public bool UpdateNotifications
    {
        get => updateNotifications;
        set => SetProperty(ref updateNotifications, value);
    }

    public bool ShowSponsoredContent
    {
        get => showSponsoredContent;
        set => SetProperty(ref showSponsoredContent, value);
    }

    public bool ShowAdvancedFeatures
    {
        get => showAdvancedFeatures;
        set => SetProperty(ref showAdvancedFeatures, value);
    }

    public string DefaultExportFolder
    {
        get => defaultExportFolder;
        set => SetProperty(ref defaultExportFolder, value);
    }

    public bool IsDiagnosticPreviewVisible
    {
        get => isDiagnosticPreviewVisible;
        private set => SetProperty(ref isDiagnosticPreviewVisible, value);
    }

    public string DiagnosticIncluded
    {
        get => diagnosticIncluded;
        private set => SetProperty(ref diagnosticIncluded, value);
    }

    public string DiagnosticExcluded
    {
        get => diagnosticExcluded;
        private set => SetProperty(ref diagnosticExcluded, value);
    }

    /// <summary>
    /// Each activation replaces the stored RunAtStartup with the scheduler's actual state. If the
    /// read throws, the property keeps its previous value and an error notice is shown.
    /// </summary>
    public override async Task ActivateAsync()
    {
        try
        {
            RunAtStartup = await startupService.IsStartupEnabledAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            await ReportFailureAsync("startup.read-failed");
            notifications.Publish(Localization["SaveFailed"], Localization["StartupSettingFailed"], NotificationLevel.Error);
        }
    }

    private async Task ChangeLanguageAsync(object? parameter)
    {
        // Any parameter other than the exact string "tr-TR" falls back to "en-US", including null
        // and non-string values.
        var language = parameter as string == "tr-TR" ? "tr-TR" : "en-US";
        // The culture switches only after the new language has saved, so the UI and the stored
        // settings cannot disagree.
        if (await PersistImmediateAsync(settings => settings with { Language = language }))
        {
            Localization.ChangeCulture(CultureInfo.GetCultureInfo(language));
            OnPropertyChanged(nameof(CurrentLanguage));
        }
    }

    private async Task ChangeThemeAsync(object? parameter)
    {
        var exact = parameter as AppTheme?;
        // The parameter may be a boxed AppTheme or a theme name parsed without regard to case. For
        // example, an unknown name gives null.
        var parsed = exact ?? (Enum.TryParse(parameter as string, true, out AppTheme value) ? value : (AppTheme?)null);
        // A null or non-selectable theme returns silently, with nothing saved and no notice.
        if (parsed is null || ThemePaletteFactory.SelectableThemes.Any(option => option.Theme == parsed.Value) is false)
        {
            return;
        }
        var theme = parsed.Value;
        if (await PersistImmediateAsync(settings => settings with { Theme = theme }))
        {
            // Applying the theme, updating the selection flags and raising CurrentTheme happen
            // only after the theme has saved.
            themeService.Apply(theme, state.Settings.AccentColor);
            // Every option in both lists is visited, so the previous selection is cleared in the
            // same pass that marks the new one.
            foreach (var option in LightThemes.Concat(DarkThemes))
            {
                option.IsSelected = option.Theme == theme;
            }
            OnPropertyChanged(nameof(CurrentTheme));
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            // The previous value comes from the scheduler, not from the settings, so a rollback
            // restores the real OS state.
            var previousStartupState = await startupService.IsStartupEnabledAsync(CancellationToken.None);
            var previousRunAsAdministrator = state.Settings.RunAsAdministrator;
            // All toggles are written in one update. PersistImmediateAsync already reports and
            // notifies on failure and returns false.
            if (await PersistImmediateAsync(settings => settings with
                {
                    RunAtStartup = RunAtStartup,
                    RunAsAdministrator = CanRunAsAdministrator && RunAsAdministrator,
                    RunInBackground = RunInBackground,
                    CriticalNotifications = CriticalNotifications,
                    AnonymousErrorReports = AnonymousErrorReports,
                    UpdateNotifications = UpdateNotifications,
                    ShowSponsoredContent = ShowSponsoredContent,
                    ShowAdvancedFeatures = ShowAdvancedFeatures,
                    DefaultExportFolder = DefaultExportFolder
                }) is false)
            {
                // Only the two startup-related properties are reverted here. The other edited
                // toggles keep their unsaved values.
                RunAtStartup = previousStartupState;
                RunAsAdministrator = previousRunAsAdministrator;
                return;
            }
            ServiceActionResult startupResult;
            try
            {
                // The scheduler is written only after the settings saved. If it throws, the stored
                // values are compensated and the exception is rethrown to the outer catch, which
                // reports "startup.save-failed" and notifies.
                startupResult = await startupService.SetStartupEnabledAsync(RunAtStartup, CancellationToken.None);
            }
            catch (Exception)
            {
                await CompensateStartupSettingAsync(previousStartupState, previousRunAsAdministrator);
                throw;
            }
            if (startupResult.Accepted is false)
            {
                // On rejection the stored startup values are rolled back. The status codes
                // "startup-disabled-by-user" and "startup-locked-by-policy" select a distinct
                // message from any other rejection.
                await CompensateStartupSettingAsync(previousStartupState, previousRunAsAdministrator);
                notifications.Publish(
                    Localization["SaveFailed"],
                    Localization[startupResult.StatusCode is "startup-disabled-by-user" or "startup-locked-by-policy"
                        ? "StartupBlockedByWindows"
                        : "StartupSettingFailed"],
                    NotificationLevel.Error);
                return;
            }
            // The success notice is published only here, after both the settings and the scheduler
            // accepted the change.
            notifications.Publish(Localization["SettingsSaved"], Localization["SettingsSavedDescription"], NotificationLevel.Success);
        }
        catch (Exception)
        {
            await ReportFailureAsync("startup.save-failed");
            notifications.Publish(Localization["SaveFailed"], Localization["StartupSettingFailed"], NotificationLevel.Error);
        }
    }

    /// <summary>
    /// Writes the previous values straight through the updater, not through PersistImmediateAsync,
    /// so a failed rollback adds no second notice. The properties are reverted only if that write
    /// succeeds; a failure is only recorded locally.
    /// </summary>
    private async Task CompensateStartupSettingAsync(bool previousStartupState, bool previousRunAsAdministrator)
    {
        try
        {
            await settingsUpdater.UpdateAsync(settings => settings with
            {
                RunAtStartup = previousStartupState,
                RunAsAdministrator = previousRunAsAdministrator
            }, CancellationToken.None);
            RunAtStartup = previousStartupState;
            RunAsAdministrator = previousRunAsAdministrator;
        }
        catch (Exception)
        {
            await ReportFailureAsync("startup.compensation-failed");
        }
    }

    /// <summary>
    /// Returns true once the updater completes. On any exception it records "settings.save-failed",
    /// publishes an error notice and returns false. Callers use the result to decide whether to
    /// apply follow-up effects.
    /// </summary>
    private async Task<bool> PersistImmediateAsync(Func<UserSettings, UserSettings> update, bool notify = false)
    {
        try
        {
            await settingsUpdater.UpdateAsync(update, CancellationToken.None);
            if (notify)
            {
                notifications.Publish(Localization["SettingsSaved"], Localization["SettingsSavedDescription"], NotificationLevel.Success);
            }
            return true;
        }
        catch (Exception)
        {
            await ReportFailureAsync("settings.save-failed");
            // The message follows the saved AnonymousErrorReports value, not the possibly unsaved
            // checkbox.
            notifications.Publish(Localization["SaveFailed"], SafeFailureMessage, NotificationLevel.Error);
            return false;
        }
    }

    private async Task OpenLogsAsync()
    {
        try
        {
            // Creating the folder first means Explorer opens an existing path. The call does
            // nothing if the folder is already there.
            Directory.CreateDirectory(AppPaths.Logs);
            // With ArgumentList the logs path is passed as one argument, so spaces in it need no
            // manual quoting.
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false,
                ArgumentList = { AppPaths.Logs }
            });
        }
        catch (Exception)
        {
            await ReportFailureAsync("logs.open-failed");
            notifications.Publish(Localization["OpenFolderFailed"], SafeFailureMessage, NotificationLevel.Error);
        }
    }

    private async Task PreviewDiagnosticsAsync()
    {
        try
        {
            var preview = await diagnosticService.PreviewAsync(CancellationToken.None);
            // Each key is localized and prefixed with a bullet, one item per line. An empty list
            // gives an empty string.
            DiagnosticIncluded = string.Join(Environment.NewLine, preview.IncludedItems.Select(key => $"• {Localization[key]}"));
            DiagnosticExcluded = string.Join(Environment.NewLine, preview.ExcludedItems.Select(key => $"• {Localization[key]}"));
            // The panel is shown only after both texts are set. If the preview fails, it keeps its
            // previous visibility.
            IsDiagnosticPreviewVisible = true;
        }
        catch (Exception)
        {
            await ReportFailureAsync("diagnostics.preview-failed");
            notifications.Publish(Localization["DiagnosticsFailed"], SafeFailureMessage, NotificationLevel.Error);
        }
    }

    private async Task CreateDiagnosticsAsync()
    {
        try
        {
            // A blank or whitespace-only export folder falls back to a "Zenrevio" folder under
            // Documents. For example, "   " becomes Documents\Zenrevio.
            var output = string.IsNullOrWhiteSpace(DefaultExportFolder) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Zenrevio") : DefaultExportFolder;
            var archive = await diagnosticService.CreateAsync(output, CancellationToken.None);
            // The preview panel closes only when the archive was created; on failure it stays as
            // it was.
            IsDiagnosticPreviewVisible = false;
            // The value returned by CreateAsync is formatted into the {0} slot of the localized
            // description.
            notifications.Publish(Localization["DiagnosticsCreated"], string.Format(Localization["DiagnosticsCreatedDescription"], archive), NotificationLevel.Success);
        }
        catch (Exception)
        {
            await ReportFailureAsync("diagnostics.create-failed");
            notifications.Publish(Localization["DiagnosticsFailed"], SafeFailureMessage, NotificationLevel.Error);
        }
    }

    /// <summary>
    /// With no reporter this does nothing. Only the code and a fixed generic text are recorded,
    /// never exception details.
    /// </summary>
    private async Task ReportFailureAsync(string code)
    {
        if (errorReporting is null)
        {
            return;
        }
        try
        {
            await errorReporting.RecordLocallyAsync(new SafeError(code, "A settings operation failed safely."), CancellationToken.None);
        }
        catch (Exception)
        {
            // Logging is a best-effort auxiliary operation and must not hide the visible recovery notice.
        }
    }

    /// <summary>
    /// Reads the persisted setting, so toggling the checkbox without saving does not change failure
    /// messages.
    /// </summary>
    private string SafeFailureMessage => state.Settings.AnonymousErrorReports
        ? Localization["SafeErrorMessage"]
        : Localization["SafeErrorMessageNoLogs"];
}

/// <summary>
/// Unlike the settings page, this one requires a launcher, and its command can always run.
/// </summary>
public sealed class SetupPageViewModel : PageViewModel
{
    public SetupPageViewModel(LocalizationService localization, ISetupWizardLauncher launcher)
        : base(localization, "NavSetup")
            => OpenWizardCommand = new RelayCommand(_ => launcher.Open());

    public RelayCommand OpenWizardCommand { get; }
}
