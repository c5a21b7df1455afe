/*
 * Drives a first-run setup wizard: stages 0–4 collect choices (welcome, Windows optimizations,
 * applications, gaming preset, review) and stage 5 shows progress. InitializeAsync loads detected
 * optimizations and the application catalog in parallel into selectable choice lists,
 * pre-selecting ids saved in settings or restored from a cloud profile. Each forward step saves a
 * draft first. ApplyAsync re-detects, builds a plan from the selection, runs it through the
 * executor with progress marshalled back to the calling context, optionally uploads a profile,
 * then records completion and raises Completed. Every command's availability depends on IsBusy and
 * CurrentStage, and it is re-evaluated whenever either changes.
 */
using System.Collections.ObjectModel;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Application.Profiles;
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App.ViewModels;

public sealed class SetupWizardViewModel : ObservableObject
{
    private readonly LocalizationService localization;
    private readonly OnboardingService onboardingService;
    private readonly AppState state;
    private readonly IOptimizationService optimizations;
    private readonly IApplicationCatalogService applicationCatalog;
    private readonly FirstRunSetupExecutor executor;
    private readonly IErrorReportingService? errorReporting;
    private readonly ISetupAccountService? accountService;
    private readonly OneDriveSetupProfileService? cloudProfileService;
    /// <summary>
    /// Exists only while ApplyAsync runs; CancelCommand cancels it, and at any other time the
    /// null-conditional call makes cancel a no-op.
    /// </summary>
    private CancellationTokenSource? operationCancellation;
    /// <summary>
    /// Ranges from 0 to 5, where 4 is the review stage and 5 the progress stage entered only by
    /// ApplyAsync.
    /// </summary>
    private int currentStage;
    private bool isBusy;
    private bool isFinished;
    private bool cloudSyncEnabled;
    private double progressPercentage;
    private int completedSteps;
    private int failedSteps;
    private string accountStatus;
    /// <summary>
    /// Last known cloud profile revision; it only grows, through ApplyCloudProfile's Math.Max or a
    /// successful upload.
    /// </summary>
    private int cloudProfileRevision;
    private string gamingPreset = "balanced";
    private string statusText = string.Empty;
    private string errorMessage = string.Empty;

    public SetupWizardViewModel(
        LocalizationService localization,
        OnboardingService onboardingService,
        AppState state,
        IOptimizationService optimizations,
        IApplicationCatalogService applicationCatalog,
        FirstRunSetupExecutor executor,
        IErrorReportingService? errorReporting = null,
        ISetupAccountService? accountService = null,
        OneDriveSetupProfileService? cloudProfileService = null)
    {
        this.localization = localization;
        // Placeholder status until InitializeAsync replaces it based on whether an account service
        // is configured.
        accountStatus = localization["SetupAccountLocalOnly"];
        this.onboardingService = onboardingService;
        this.state = state;
        this.optimizations = optimizations;
        this.applicationCatalog = applicationCatalog;
        this.executor = executor;
        this.errorReporting = errorReporting;
        this.accountService = accountService;
        this.cloudProfileService = cloudProfileService;
        // Next stops at stage 4; from there only ApplyCommand can move forward, into stage 5.
        NextCommand = new AsyncRelayCommand(_ => MoveNextAsync(), _ => !IsBusy && CurrentStage < 4);
        // Back stays available at stage 5 after a cancelled or failed run because IsFinished is
        // still false, but not after success.
        BackCommand = new RelayCommand(_ => MoveBack(), _ => !IsBusy && CurrentStage > 0 && !IsFinished);
        ApplyCommand = new AsyncRelayCommand(_ => ApplyAsync(), _ => !IsBusy && CurrentStage == 4);
        SkipCommand = new AsyncRelayCommand(_ => SkipAsync(), _ => !IsBusy);
        CancelCommand = new RelayCommand(_ => operationCancellation?.Cancel(), _ => IsBusy);
        SelectRecommendedCommand = new RelayCommand(_ => SelectRecommended(), _ => !IsBusy);
        // Requires a configured account service; SignInAsync checks the same condition again for
        // direct calls from ApplyAsync.
        SignInCommand = new AsyncRelayCommand(_ => SignInAsync(), _ => !IsBusy && IsAccountConfigured);
    }

    /// <summary>
    /// Raised after a successful ApplyAsync and after SkipAsync, both once settings have been
    /// persisted and pushed into state.
    /// </summary>
    public event EventHandler? Completed;

    public ObservableCollection<SetupChoiceViewModel> OptimizationChoices { get; } = [];
    public ObservableCollection<SetupChoiceViewModel> ApplicationChoices { get; } = [];
    public string[] GamingPresets { get; } = ["conservative", "balanced", "competitive"];
    public AsyncRelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public AsyncRelayCommand SkipCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand SelectRecommendedCommand { get; }
    public AsyncRelayCommand SignInCommand { get; }
    public bool IsAccountConfigured => accountService?.IsConfigured == true;
    public bool IsSignedIn => accountService?.IsSignedIn == true;
    public string AccountStatus { get => accountStatus; private set => SetProperty(ref accountStatus, value); }
    /// <summary>
    /// Every Is*Stage flag, StageNumber and PrimaryActionText derive from the stage, so each one is
    /// announced, and the commands are re-queried because their CanExecute checks read the stage.
    /// </summary>
    public int CurrentStage { get => currentStage; private set { if (SetProperty(ref currentStage, value)) { OnPropertyChanged(nameof(StageNumber)); OnPropertyChanged(nameof(IsWelcomeStage)); OnPropertyChanged(nameof(IsWindowsStage)); OnPropertyChanged(nameof(IsApplicationsStage)); OnPropertyChanged(nameof(IsGamingStage)); OnPropertyChanged(nameof(IsReviewStage)); OnPropertyChanged(nameof(IsProgressStage)); OnPropertyChanged(nameof(PrimaryActionText)); RefreshCommands(); } } }
    public int StageNumber => CurrentStage + 1;
    public bool IsWelcomeStage => CurrentStage == 0;
    public bool IsWindowsStage => CurrentStage == 1;
    public bool IsApplicationsStage => CurrentStage == 2;
    public bool IsGamingStage => CurrentStage == 3;
    public bool IsReviewStage => CurrentStage == 4;
    public bool IsProgressStage => CurrentStage == 5;
    public string PrimaryActionText => CurrentStage == 4 ? localization["OnbStart"] : localization["OnbContinue"];
    /// <summary>
    /// Recomputed on every read; ChoiceChanged raises the notifications when any choice's
    /// IsSelected flips.
    /// </summary>
    public int SelectedOptimizationCount => OptimizationChoices.Count(item => item.IsSelected);
    public int SelectedApplicationCount => ApplicationChoices.Count(item => item.IsSelected);
    public int TotalSelectedCount => SelectedOptimizationCount + SelectedApplicationCount;

    public string GamingPreset
    {
        get => gamingPreset;
        // Values not in GamingPresets are ignored silently. Setting a new preset reapplies its
        // gaming defaults, so manual toggles of gaming choices are overwritten; assigning the
        // current value changes nothing.
        set { if (GamingPresets.Contains(value, StringComparer.Ordinal) && SetProperty(ref gamingPreset, value)) { OnPropertyChanged(nameof(GamingPresetDescription)); ApplyGamingPreset(); } }
    }

    /// <summary>
    /// Any unrecognised value, including one written straight into the backing field, falls back to
    /// the balanced description.
    /// </summary>
    public string GamingPresetDescription => GamingPreset switch
    {
        "conservative" => localization["SetupPresetConservative"],
        "competitive" => localization["SetupPresetCompetitive"],
        _ => localization["SetupPresetBalanced"],
    };

    public bool CloudSyncEnabled { get => cloudSyncEnabled; set => SetProperty(ref cloudSyncEnabled, value); }
    /// <summary>
    /// Commands are refreshed here because every CanExecute predicate reads IsBusy.
    /// </summary>
    public bool IsBusy { get => isBusy; private set { if (SetProperty(ref isBusy, value)) { RefreshCommands(); } } }
    public bool IsFinished { get => isFinished; private set => SetProperty(ref isFinished, value); }
    public double ProgressPercentage { get => progressPercentage; private set => SetProperty(ref progressPercentage, value); }
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    public string ErrorMessage { get => errorMessage; private set { if (SetProperty(ref errorMessage, value)) { OnPropertyChanged(nameof(HasError)); } } }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public int CompletedSteps { get => completedSteps; private set => SetProperty(ref completedSteps, value); }
    public int FailedSteps { get => failedSteps; private set => SetProperty(ref failedSteps, value); }

    public async Task InitializeAsync()
    {
        // Runs once per instance; a failed load leaves both lists empty, so a later call retries.
        if (OptimizationChoices.Count > 0 || ApplicationChoices.Count > 0)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            // Both tasks start before the await so they run concurrently; CancellationToken.None
            // means this load cannot be cancelled.
            var optimizationTask = optimizations.DetectAsync(CancellationToken.None);
            var applicationTask = applicationCatalog.GetCatalogAsync(CancellationToken.None);
            await Task.WhenAll(optimizationTask, applicationTask);

            // Ids match case-insensitively, so a saved "Foo" restores a detected "foo".
            var savedOptimizations = new HashSet<string>(state.Settings.SetupOptimizationIds, StringComparer.OrdinalIgnoreCase);
            var savedApplications = new HashSet<string>(state.Settings.SetupApplicationIds, StringComparer.OrdinalIgnoreCase);

            foreach (var item in optimizationTask.Result.OrderBy(item => item.Category).ThenBy(item => localization[item.Name]))
            {
                var choice = new SetupChoiceViewModel(item.Id, localization[item.Name], localization[item.Description], item.Category, item.Risk, savedOptimizations.Contains(item.Id));
                choice.PropertyChanged += ChoiceChanged;
                OptimizationChoices.Add(choice);
            }

            foreach (var item in applicationTask.Result.OrderBy(item => item.Name))
            {
                // Applications borrow the publisher (or a fallback label) as description, with a
                // fixed "application" category and Low risk.
                var choice = new SetupChoiceViewModel(item.Id, item.Name, item.Publisher ?? localization["SetupSilentInstall"], "application", RiskLevel.Low, savedApplications.Contains(item.Id));
                choice.PropertyChanged += ChoiceChanged;
                ApplicationChoices.Add(choice);
            }

            // Writes the backing field directly to skip the setter, so ApplyGamingPreset does not
            // overwrite the gaming selections just restored from settings; the notifications are
            // raised by hand instead.
            gamingPreset = state.Settings.GamingPreset;
            OnPropertyChanged(nameof(GamingPreset));
            OnPropertyChanged(nameof(GamingPresetDescription));
            CloudSyncEnabled = state.Settings.CloudProfileSyncEnabled;
            cloudProfileRevision = state.Settings.CloudProfileRevision;
            AccountStatus = IsAccountConfigured ? localization["SetupAccountHint"] : localization["SetupAccountNotConfigured"];
            // A downloaded cloud profile replaces the selections restored from local settings.
            if (CloudSyncEnabled && cloudProfileService is not null && IsAccountConfigured)
            {
                var cloudProfile = await cloudProfileService.DownloadAsync(CancellationToken.None);
                if (cloudProfile is not null) { ApplyCloudProfile(cloudProfile); AccountStatus = localization["SetupProfileRestored"]; }
            }
            StatusText = string.Format(localization["SetupReadyCounts"], OptimizationChoices.Count, ApplicationChoices.Count);
        }
        catch (Exception exception)
        {
            ErrorMessage = localization["SetupLoadFailed"];
            // The user sees the localized message, while StatusText carries the exception type and
            // message.
            StatusText = "catalog-load-failed:" + exception.GetType().Name + ":" + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ApplyAsync()
    {
        ErrorMessage = string.Empty;
        // The selection is captured before the stage switch, so it reflects the choices as
        // reviewed.
        var selection = CreateSelection();
        CurrentStage = 5;
        IsBusy = true;
        IsFinished = false;
        operationCancellation = new CancellationTokenSource();

        try
        {
            // Detection and catalog are fetched again with the cancellable token, so the plan is
            // built against current availability rather than the lists loaded at startup.
            var availableOptimizations = await optimizations.DetectAsync(operationCancellation.Token);
            var availableApplications = await applicationCatalog.GetCatalogAsync(operationCancellation.Token);

            // An empty selection skips the executor and reports 100% directly.
            if (selection.OptimizationIds.Count > 0 || selection.ApplicationIds.Count > 0)
            {
                var plan = SetupPlanBuilder.Build(selection, availableOptimizations, availableApplications);
                // Captured on the calling thread so that snapshots reported from another context
                // are posted back to it; reports made on the same context are applied immediately.
                var synchronizationContext = SynchronizationContext.Current;
                var progress = new InlineProgress<SetupProgressSnapshot>(snapshot =>
                {
                    if (synchronizationContext is not null && !ReferenceEquals(synchronizationContext, SynchronizationContext.Current))
                    {
                        synchronizationContext.Post(_ => ApplyProgress(snapshot), null);
                        return;
                    }
                    ApplyProgress(snapshot);
                });
                var result = await executor.ExecuteAsync(plan, progress, operationCancellation.Token);
                // The final result replaces whatever the last progress snapshot showed.
                ProgressPercentage = result.Percentage;
                CompletedSteps = result.Steps.Count(step => step.State == SetupStepState.Completed);
                // Cancelled steps count as failures, matching ApplyProgress.
                FailedSteps = result.Steps.Count(step => step.State is SetupStepState.Failed or SetupStepState.Cancelled);
            }
            else
            {
                ProgressPercentage = 100;
                StatusText = localization["SetupFinishedEmpty"];
            }

            // Cloud sync runs only after the plan, and it may first prompt a sign-in; if sign-in
            // does not succeed, the upload is skipped without an error.
            if (CloudSyncEnabled && accountService is not null && cloudProfileService is not null)
            {
                if (!accountService.IsSignedIn) { await SignInAsync(); }
                if (accountService.IsSignedIn)
                {
                    // The next revision is one past the last known, with a minimum of 1: revision
                    // 0 gives 1, and revision 4 gives 5.
                    var profile = SetupProfileDocument.Create(selection, state.Settings.Theme.ToString(), state.Settings.Language, Math.Max(1, cloudProfileRevision + 1));
                    // The local revision advances only when the upload reports success.
                    if (await cloudProfileService.UploadAsync(profile, CancellationToken.None)) { cloudProfileRevision = profile.Revision; AccountStatus = localization["SetupProfileSynced"]; }
                }
            }
            // Receives the uploaded revision, or the unchanged one when no upload happened.
            var settings = await onboardingService.CompleteSetupAsync(state.Settings, selection, CloudSyncEnabled, CancellationToken.None, cloudProfileRevision);
            state.Update(settings);
            IsFinished = true;
            StatusText = FailedSteps == 0 ? localization["SetupFinished"] : string.Format(localization["SetupFinishedWithFailures"], FailedSteps);
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            ErrorMessage = localization["SetupCancelled"];
        }
        catch (Exception)
        {
            ErrorMessage = localization["SetupFailed"];
            if (errorReporting is not null)
            {
                // A failure while recording the error is swallowed so it cannot replace the setup
                // failure already shown.
                try
                {
                    await errorReporting.RecordLocallyAsync(new SafeError("setup-wizard.failed", "The first-run setup could not finish."), CancellationToken.None);
                }
                catch (Exception)
                {
                }
            }
        }
        finally
        {
            // Disposed and cleared so CancelCommand becomes a no-op once the run ends.
            operationCancellation.Dispose();
            operationCancellation = null;
            IsBusy = false;
        }
    }

    public async Task SaveDraftAsync()
    {
        // Ignored while an initialization or apply is running.
        if (IsBusy) { return; }
        state.Update(await onboardingService.SaveDraftAsync(state.Settings, CreateSelection(), CloudSyncEnabled, CancellationToken.None));
    }

    private async Task SkipAsync()
    {
        // Records an empty selection with the current preset and cloud sync off; it does not set
        // IsBusy.
        var settings = await onboardingService.CompleteSetupAsync(state.Settings, new SetupSelection([], [], GamingPreset), false, CancellationToken.None);
        state.Update(settings);
        Completed?.Invoke(this, EventArgs.Empty);
    }

    private SetupSelection CreateSelection()
    {
        var optimizationIds = OptimizationChoices.Where(item => item.IsSelected).Select(item => item.Id).ToArray();
        var applicationIds = ApplicationChoices.Where(item => item.IsSelected).Select(item => item.Id).ToArray();
        return new SetupSelection(optimizationIds, applicationIds, GamingPreset);
    }

    private void SelectRecommended()
    {
        foreach (var choice in OptimizationChoices)
        {
            // Only low-risk optimizations are selected and everything else is cleared. Under the
            // conservative preset only the gaming and explorer categories qualify, so a low-risk
            // choice in any other category is selected under balanced but cleared under
            // conservative. Application choices are left untouched.
            choice.IsSelected = choice.Risk == RiskLevel.Low && (GamingPreset != "conservative" || choice.Category is "gaming" or "explorer");
        }
    }

    private void ApplyGamingPreset()
    {
        foreach (var choice in OptimizationChoices.Where(item => item.Category == "gaming"))
        {
            // Conservative selects only game mode, balanced adds the game bar controller setting,
            // and competitive also adds game captures; any other gaming choice is deselected.
            choice.IsSelected = choice.Id switch
            {
                "enable-game-mode" => true,
                "disable-gamebar-controller-launch" => GamingPreset is "balanced" or "competitive",
                "disable-game-captures" => GamingPreset == "competitive",
                _ => false,
            };
        }
    }

    private async Task SignInAsync()
    {
        if (accountService is null || !accountService.IsConfigured)
        {
            AccountStatus = localization["SetupSignInNotConfigured"];
            return;
        }

        var result = await accountService.SignInAsync(CancellationToken.None);
        // A successful result shows the display name; a "sign-in-cancelled" status code gets its
        // own message, and any other failure a generic one.
        AccountStatus = result.Succeeded ? string.Format(localization["SetupConnected"], result.DisplayName) : result.StatusCode == "sign-in-cancelled" ? localization["SetupSignInCancelled"] : localization["SetupSignInFailed"];
        // IsSignedIn is read live from the service, so the change has to be announced by hand.
        OnPropertyChanged(nameof(IsSignedIn));
        if (!result.Succeeded || cloudProfileService is null) { return; }
        // A successful sign-in turns cloud sync on, and a downloaded profile replaces the current
        // selections.
        CloudSyncEnabled = true;
        var cloudProfile = await cloudProfileService.DownloadAsync(CancellationToken.None);
        if (cloudProfile is not null)
        {
            ApplyCloudProfile(cloudProfile);
            AccountStatus = string.Format(localization["SetupConnectedRestored"], result.DisplayName);
        }
    }

    private void ApplyCloudProfile(SetupProfileDocument profile)
    {
        // The revision never goes backwards, even when the downloaded profile is older.
        cloudProfileRevision = Math.Max(cloudProfileRevision, profile.Revision);
        var optimizations = new HashSet<string>(profile.Selection.OptimizationIds, StringComparer.OrdinalIgnoreCase);
        var applications = new HashSet<string>(profile.Selection.ApplicationIds, StringComparer.OrdinalIgnoreCase);
        // The preset is applied before the id loops, so the profile's explicit ids win over the
        // preset's gaming defaults; an invalid preset is ignored by the setter.
        GamingPreset = profile.Selection.GamingPreset;
        foreach (var choice in OptimizationChoices) { choice.IsSelected = optimizations.Contains(choice.Id); }
        foreach (var choice in ApplicationChoices) { choice.IsSelected = applications.Contains(choice.Id); }
    }

    private void ChoiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only selection changes affect the counts, so other property changes are ignored.
        if (args.PropertyName != nameof(SetupChoiceViewModel.IsSelected)) { return; }
        OnPropertyChanged(nameof(SelectedOptimizationCount));
        OnPropertyChanged(nameof(SelectedApplicationCount));
        OnPropertyChanged(nameof(TotalSelectedCount));
    }

    private async Task MoveNextAsync()
    {
        if (CurrentStage >= 4) { return; }
        // The stage advances only after the draft is saved; a save failure keeps the user on the
        // current stage.
        try { await SaveDraftAsync(); CurrentStage++; }
        catch (Exception) { ErrorMessage = localization["SetupSaveFailed"]; }
    }

    private void MoveBack() { if (CurrentStage > 0) { CurrentStage--; } }

    /// <summary>
    /// Called whenever IsBusy or CurrentStage changes, since every CanExecute predicate depends on
    /// one or both.
    /// </summary>
    private void RefreshCommands()
    {
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        ApplyCommand.NotifyCanExecuteChanged();
        SkipCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        SelectRecommendedCommand.NotifyCanExecuteChanged();
        SignInCommand.NotifyCanExecuteChanged();
    }

    private void ApplyProgress(SetupProgressSnapshot snapshot)
    {
        ProgressPercentage = snapshot.Percentage;
        // Counts are derived the same way as the final result in ApplyAsync, so the totals stay
        // consistent when the result overrides them.
        CompletedSteps = snapshot.Steps.Count(step => step.State == SetupStepState.Completed);
        FailedSteps = snapshot.Steps.Count(step => step.State is SetupStepState.Failed or SetupStepState.Cancelled);
        StatusText = snapshot.IsFinished ? localization["SetupFinished"] : localization["SetupApplying"];
    }

    /// <summary>
    /// Invokes the callback synchronously on whichever thread reports; thread marshalling is left
    /// to the callback built in ApplyAsync.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
