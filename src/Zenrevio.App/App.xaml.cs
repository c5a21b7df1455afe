/*
 * Starts the WPF application in one of two ways. When the arguments ask for a single elevated or
 * housekeeping job (legacy install migration, enabling startup, preparing uninstall, driver
 * updates, service management or maintenance), OnStartup runs that job and shuts down with a
 * numeric exit code. No window is shown and no container is built. Otherwise it loads the culture
 * and settings, may relaunch itself elevated, and claims a per-user single-instance gate. It then
 * builds the container from ConfigureServices, shows the main window, tray icon and background
 * services, and may show onboarding. The serviceProvider and instanceGate fields are set only on
 * that normal path, so OnExit null-checks both before releasing them.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using Zenrevio.Application.Contracts;
using Zenrevio.Application.Navigation;
using Zenrevio.Application.Operations;
using Zenrevio.Application.Profiles;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;
using Zenrevio.App.Services;
using Zenrevio.App.ViewModels;
using Zenrevio.App.Views;
using System.Net.Http;
using Zenrevio.Infrastructure.Windows.Diagnostics;
using Zenrevio.Infrastructure.Windows.Persistence;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Assigned only after the single-instance gate and elevation checks pass. OnExit disposes
        /// it, which disposes the singletons it created.
        /// </summary>
        private ServiceProvider? serviceProvider;
        /// <summary>
        /// Owned by this process for its whole lifetime. It is disposed first in OnExit.
        /// </summary>
        private SingleInstanceGate? instanceGate;

        /// <summary>
        /// Every command-line branch below calls Shutdown and then returns. That return keeps the
        /// normal UI path from running after a one-shot job.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // SequenceEqual matches only when this is the sole argument. Passing it with any extra
            // argument falls through to the later checks. Exit code 0 means migrated and 2 means
            // not migrated, including any exception, because the helper swallows all of them.
            if (e.Args.SequenceEqual(new[] { "--migrate-per-user-install" }, StringComparer.Ordinal))
            {
                var migrated = await TryMigrateLegacyInstallAsync();
                Shutdown(migrated ? 0 : 2);
                return;
            }

            if (e.Args.SequenceEqual(new[] { "--enable-startup" }, StringComparer.Ordinal))
            {
                try
                {
                    var startupResult = await new WindowsTaskSchedulerService()
                        .SetStartupEnabledAsync(true, CancellationToken.None);

                    // Settings are saved only when the scheduler accepted the change. This keeps
                    // the stored RunAtStartup flag from claiming a startup entry that was never
                    // registered.
                    if (startupResult.Accepted)
                    {
                        var startupStore = new JsonSettingsStore(AppPaths.Root);
                        var currentSettings = await startupStore.LoadAsync(CancellationToken.None);
                        await startupStore.SaveAsync(
                            currentSettings with { RunAtStartup = true },
                            CancellationToken.None);
                    }

                    // Exit code 0 means accepted and 2 means refused. Only the three listed
                    // exception types are mapped to 2 by the catch below.
                    Shutdown(startupResult.Accepted ? 0 : 2);
                }
                catch (Exception exception) when (
                    exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                {
                    Shutdown(2);
                }

                return;
            }

            // Contains matches this flag at any position in the arguments. The three restore steps
            // each have their own try, so a failing step does not skip the ones after it.
            if (e.Args.Contains("--prepare-uninstall", StringComparer.Ordinal))
            {
                var exitCode = 0;
                try
                {
                    if (!WindowsStartupService.RestoreAllDisabledEntries().Accepted)
                    {
                        // exitCode is overwritten by each later failure, so the last failing step
                        // decides the code. For example, if startup entries fail (2) and service
                        // modes also fail (4), the process exits with 4.
                        exitCode = 2;
                    }
                }
                catch (Exception)
                {
                    exitCode = 2;
                }

                try
                {
                    var undo = await new WindowsOptimizationService().UndoAllBackedUpAsync(
                        new Progress<OperationProgress>(),
                        CancellationToken.None);
                    // A "no-backup" status counts as success, because with nothing backed up there
                    // is nothing to undo.
                    if (!undo.Accepted && undo.StatusCode != "no-backup") exitCode = 3;
                }
                catch (Exception)
                {
                    exitCode = 3;
                }

                try
                {
                    if (!(await new WindowsServiceManagementService().RestoreAllStartModesAsync(CancellationToken.None)).Accepted)
                    {
                        exitCode = 4;
                    }
                }
                catch (Exception)
                {
                    exitCode = 4;
                }

                Shutdown(exitCode);
                return;
            }

            if (e.Args.Contains("--install-driver-updates", StringComparer.Ordinal))
            {
                // The invocation must pass the argument check, a supported 64-bit-capable Windows
                // version and an administrator token. If any of the three is false, the process
                // exits with 21 before installing anything.
                if (!WindowsDriverUpdateClient.IsPrivilegedInvocationAllowed(
                        e.Args,
                        WindowsSupportPolicy.IsSupported(
                            Environment.OSVersion.Version,
                            Environment.Is64BitOperatingSystem),
                        WindowsDriverUpdateClient.IsAdministrator()))
                {
                    Shutdown(21);
                    return;
                }

                try
                {
                    // Skip(1) drops the first argument only. For example,
                    // ["--install-driver-updates","a","b"] passes ["a","b"] to the installer.
                    var result = await new WindowsDriverUpdateClient().InstallAvailableAsync(
                        e.Args.Skip(1).ToArray(),
                        new Progress<OperationProgress>(),
                        CancellationToken.None);
                    // The installer result is translated into this process's exit code, so the
                    // caller that launched the elevated copy can read the outcome.
                    var exitCode = WindowsDriverUpdateClient.ToElevatedExitCode(result);
                    Shutdown(exitCode);
                }
                catch (Exception)
                {
                    Shutdown(21);
                }

                return;
            }
            if (e.Args.Contains("--manage-service", StringComparer.Ordinal))
            {
                if (!WindowsServiceManagementService.IsPrivilegedInvocationAllowed(e.Args,
                    WindowsSupportPolicy.IsSupported(Environment.OSVersion.Version, Environment.Is64BitOperatingSystem),
                    WindowsServiceManagementService.IsAdministrator()))
                {
                    Shutdown(21);
                    return;
                }

                try
                {
                    // The second and third arguments are read by position. A too-short argument
                    // list throws inside the try and ends with exit code 22, the same as any other
                    // failure.
                    var exitCode = await WindowsServiceManagementService.ExecutePrivilegedAsync(
                        e.Args[1], e.Args[2], CancellationToken.None);
                    Shutdown(exitCode);
                }
                catch (Exception)
                {
                    Shutdown(22);
                }

                return;
            }

            if (e.Args.Contains("--maintenance", StringComparer.Ordinal))
            {
                if (!WindowsMaintenanceService.IsPrivilegedInvocationAllowed(e.Args,
                    WindowsSupportPolicy.IsSupported(Environment.OSVersion.Version, Environment.Is64BitOperatingSystem),
                    WindowsMaintenanceService.IsAdministrator()))
                {
                    Shutdown(21);
                    return;
                }

                try
                {
                    // The maintenance job name is the second argument. Any exception, including a
                    // missing argument, exits with 22.
                    var exitCode = await WindowsMaintenanceService.ExecutePrivilegedAsync(
                        e.Args[1], CancellationToken.None);
                    Shutdown(exitCode);
                }
                catch (Exception)
                {
                    Shutdown(22);
                }

                return;
            }

            // The policy is read here but used later: to decide whether to wake an existing
            // instance, show the main window and offer the first-run wizard.
            var launchPolicy = StartupLaunchPolicy.FromArguments(e.Args);

            // The shared "Loc" resource is switched to the OS UI culture before settings load.
            // This lets the unsupported-Windows dialog below already show in a matching language.
            var localization = (LocalizationService)Resources["Loc"];
            localization.ChangeCulture(LocalizationService.ResolveDefaultCulture(System.Globalization.CultureInfo.CurrentUICulture));

            if (!WindowsSupportPolicy.IsSupported(
                Environment.OSVersion.Version,
                Environment.Is64BitOperatingSystem))
            {
                var unsupportedDialog = new ZenrevioDialog(
                    localization,
                    localization["UnsupportedWindowsTitle"],
                    localization["UnsupportedWindowsDescription"],
                    showCancel: false);
                unsupportedDialog.ShowDialog();
                // Exit code 1 is used only for an unsupported Windows version.
                Shutdown(1);
                return;
            }

            // Self-elevation applies only outside the Store edition. A settings file that cannot
            // be read falls back to the defaults, so the launch still proceeds.
            if (!DistributionPolicy.IsStoreEdition)
            {
                UserSettings launchSettings;
                try
                {
                    var launchSettingsStore = new JsonSettingsStore(AppPaths.Root);
                    launchSettings = await launchSettingsStore.LoadAsync(CancellationToken.None);
                }
                catch (Exception)
                {
                    launchSettings = UserSettings.Default;
                }

                if (AdminLaunchPolicy.ShouldElevate(
                    launchSettings.RunAsAdministrator,
                    DistributionPolicy.IsStoreEdition,
                    WindowsServiceManagementService.IsAdministrator(),
                    e.Args))
                {
                    try
                    {
                        // The "runas" verb only triggers the UAC prompt when UseShellExecute is
                        // true. The working directory is pinned to the app folder.
                        var startInfo = new ProcessStartInfo(Environment.ProcessPath
                                                             ?? throw new InvalidOperationException(
                                                                 "Application executable path is unavailable."))
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                            WorkingDirectory = AppContext.BaseDirectory
                        };
                        foreach (var argument in AdminLaunchPolicy.RelaunchArguments(e.Args))
                        {
                            startInfo.ArgumentList.Add(argument);
                        }

                        // The process handle is released at once. This instance only needs to know
                        // that the elevated copy started.
                        using var process = Process.Start(startInfo)
                                            ?? throw new InvalidOperationException(
                                                "The elevated process did not start.");
                    }
                    catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                                                          or InvalidOperationException
                                                          or IOException)
                    {
                        // A declined UAC prompt surfaces as a Win32Exception, so it lands here.
                        // This instance then exits with 5 and nothing else starts.
                        Shutdown(5);
                        return;
                    }

                    // The elevated copy carries on from here, so this unelevated instance exits
                    // with the default code 0.
                    Shutdown();
                    return;
                }
            }

            // The gate name carries the user's SID, or the user name if no SID is available. Each
            // Windows user therefore gets a separate gate, and different users do not block each
            // other.
            var windowsUserIdentity = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
                                      ?? System.Environment.UserName;
            instanceGate = new SingleInstanceGate("Local\\Zenrevio.Desktop." + windowsUserIdentity);
            // A second launch either asks the primary instance to show itself or exits silently,
            // depending on the launch policy.
            if (!instanceGate.IsPrimary)
            {
                if (launchPolicy.ActivateExistingInstance)
                {
                    instanceGate.RequestActivation();
                }
                Shutdown();
                return;
            }

            WindowsTaskbarIdentity.Apply();

            // The migration runs again without being awaited. The helper catches every exception,
            // so the discarded task never faults.
            _ = TryMigrateLegacyInstallAsync();

            var collection = ConfigureServices(localization);
            // ValidateOnBuild makes a missing or unresolvable registration fail here, at startup,
            // instead of on first use. ValidateScopes rejects scoped services resolved from the
            // root provider.
            serviceProvider = collection.BuildServiceProvider(new ServiceProviderOptions
            {
                ValidateOnBuild = true,
                ValidateScopes = true
            });

            var state = serviceProvider.GetRequiredService<AppState>();
            var settingsStore = serviceProvider.GetRequiredService<ISettingsStore>();
            // File existence is captured before loading, so a true first launch can be told apart
            // from a saved settings file.
            var settingsFileExisted = File.Exists(AppPaths.SettingsFile);
            UserSettings settings;
            try
            {
                settings = await settingsStore.LoadAsync(CancellationToken.None);
            }
            catch (Exception)
            {
                settings = UserSettings.Default;
            }

            if (!settingsFileExisted)
            {
                // On first launch the language comes from the OS culture instead of the defaults.
                settings = settings with
                {
                    Language = LocalizationService
                        .ResolveDefaultCulture(System.Globalization.CultureInfo.CurrentUICulture).Name
                };
            }

            state.Update(settings);
            // Only two cultures are honoured. For example, a stored "de-DE" or any other value
            // selects "en-US".
            localization.ChangeCulture(System.Globalization.CultureInfo.GetCultureInfo(
                settings.Language == "tr-TR" ? "tr-TR" : "en-US"));

            var theme = serviceProvider.GetRequiredService<ThemeService>();
            theme.Apply(settings.Theme, settings.AccentColor);

            var startupLog = serviceProvider.GetRequiredService<ILocalLogService>();
            await startupLog.WriteAsync("information", "application.started", cancellationToken: CancellationToken.None);

            // The Store edition removes any registry startup entry this app owns. Other editions
            // re-register scheduled startup on every launch while RunAtStartup is set.
            if (DistributionPolicy.IsStoreEdition)
            {
                WindowsTaskSchedulerService.RemoveOwnedRegistryStartup();
            }
            else if (settings.RunAtStartup)
            {
                await serviceProvider.GetRequiredService<ITaskSchedulerService>()
                    .SetStartupEnabledAsync(true, CancellationToken.None);
            }

            var window = serviceProvider.GetRequiredService<MainWindow>();
            await startupLog.WriteAsync("information", "application.window.resolved", cancellationToken: CancellationToken.None);
            // Setting MainWindow before the tray and onboarding matters because the setup account
            // service reads Application.Current.MainWindow to get its owner handle.
            MainWindow = window;
            serviceProvider.GetRequiredService<TrayIconService>().Initialize(window);
            await startupLog.WriteAsync("information", "application.tray.initialized", cancellationToken: CancellationToken.None);
            // When the policy hides the window, it is still created and owned by the tray, so the
            // tray can show it later.
            if (launchPolicy.ShowMainWindow)
            {
                window.Show();
                await startupLog.WriteAsync("information", "application.window.shown", cancellationToken: CancellationToken.None);
            }

            // Activation requests from later launches are marshalled onto the UI dispatcher with
            // BeginInvoke, whatever thread calls back. They are ignored once shutdown has begun.
            instanceGate.Listen(() =>
            {
                if (Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    serviceProvider?.GetRequiredService<TrayIconService>().ShowMainWindow();
                }));
            });
            if (settings.TaskbarSensorEnabled)
            {
                serviceProvider.GetRequiredService<TaskbarSensorWidgetService>().SetEnabled(true);
            }
            // The background coordinators start only after the window and tray exist.
            serviceProvider.GetRequiredService<MemoryReliefCoordinator>().Start();
            serviceProvider.GetRequiredService<SessionSummaryNotifier>().Start();
            serviceProvider.GetRequiredService<GameSessionTracker>().Start();
            serviceProvider.GetRequiredService<HealthHistoryRecorder>().Start();

            // The wizard is modal and owned by the main window. It appears only when setup has not
            // finished and the launch policy allows it.
            if (!settings.FirstRunCompleted && launchPolicy.ShowFirstRunWizard)
            {
                var onboarding = serviceProvider.GetRequiredService<OnboardingWindow>();
                onboarding.Owner = window;
                onboarding.ShowDialog();
            }
        }

        /// <summary>
        /// The gate is released first so a new launch can become primary. The widget is switched
        /// off before the container is disposed. If the widget was never resolved,
        /// GetRequiredService creates the singleton just so it can be disabled.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            instanceGate?.Dispose();
            serviceProvider?.GetRequiredService<TaskbarSensorWidgetService>().SetEnabled(false);
            serviceProvider?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Every exception is turned into false. Callers only need to know whether the migration
        /// succeeded.
        /// </summary>
        private static async Task<bool> TryMigrateLegacyInstallAsync()
        {
            try
            {
                return await WindowsLegacyInstallMigrationService.TryMigrateAsync(CancellationToken.None);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Most registrations are singletons that live until OnExit disposes the provider.
        /// FirstRunSetupExecutor, SetupWizardViewModel and OnboardingWindow are transient, so each
        /// resolve gets a new instance.
        /// </summary>
        private static ServiceCollection ConfigureServices(LocalizationService localization)
        {
            var services = new ServiceCollection();
            // The existing XAML resource instance is registered, so views and services share the
            // culture already chosen in OnStartup.
            services.AddSingleton(localization);
            services.AddSingleton<AppState>();
            services.AddSingleton<ThemeService>();
            services.AddSingleton<NotificationCenter>();
            services.AddSingleton<IConfirmationService, ConfirmationService>();
            services.AddSingleton<SettingsUpdateService>();
            services.AddSingleton(_ => new SponsoredContentService(
                Path.Combine(AppContext.BaseDirectory, "Sponsorship", "campaign.json")));
            services.AddSingleton(NavigationRegistry.CreateDefault());
            services.AddSingleton<OperationCoordinator>();
            services.AddSingleton<ProfileMergeService>();
            services.AddSingleton<OnboardingService>();
            services.AddTransient<FirstRunSetupExecutor>();
            // The settings store uses the same root folder as the store created directly in the
            // early command-line branches. Both read and write the same settings.
            services.AddSingleton<ISettingsStore>(_ => new JsonSettingsStore(AppPaths.Root));
            // One sanitizer, built with the user profile path, is shared by the log service and
            // the diagnostic package service.
            services.AddSingleton(_ => new SensitiveDataSanitizer(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)));
            services.AddSingleton<ILocalLogService>(provider =>
                new LocalJsonLogService(AppPaths.Logs, provider.GetRequiredService<SensitiveDataSanitizer>()));
            services.AddSingleton<IDiagnosticPackageService>(provider =>
                new DiagnosticPackageService(
                    AppPaths.Logs,
                    provider.GetRequiredService<SensitiveDataSanitizer>(),
                    typeof(App).Assembly.GetName().Version?.ToString() ?? "0.14.18"));
            services.AddSingleton<IApplicationCatalogService, CuratedApplicationCatalogService>();
            services.AddSingleton<IWinGetService, WindowsWinGetService>();
            services.AddSingleton<IInstalledApplicationService, WindowsInstalledApplicationService>();
            services.AddSingleton<IApplicationControlService, WindowsApplicationControlService>();
            services.AddSingleton<IStoreApplicationService, WindowsStoreApplicationService>();
            services.AddSingleton<IOfficialDownloadService, SafeOfficialDownloadService>();
            // The two interface registrations forward to this one registration, so both interfaces
            // resolve to the same instance. Mapping each interface straight to the class would
            // create two separate objects.
            services.AddSingleton<WindowsSystemInformationService>();
            services.AddSingleton<IHardwareDetectionService>(provider =>
                provider.GetRequiredService<WindowsSystemInformationService>());
            services.AddSingleton<ISystemInformationService>(provider =>
                provider.GetRequiredService<WindowsSystemInformationService>());
            services.AddSingleton<IDriverService, WindowsDriverService>();
            services.AddSingleton<INvidiaDriverUpdateService, WindowsNvidiaDriverUpdateService>();
            services.AddSingleton<IAmdDriverUpdateService, WindowsAmdDriverUpdateService>();
            // One HttpClient with a 30-second timeout is shared by the OneDrive profile service
            // and the driver catalog service.
            services.AddSingleton(new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
            // The handle callback returns IntPtr.Zero when no main window exists yet. Otherwise it
            // reads the current main window's handle each time it is called.
            services.AddSingleton<ISetupAccountService>(_ => new MicrosoftSetupAccountService(
                MicrosoftSetupAccountService.ResolveConfiguredClientId(AppContext.BaseDirectory),
                () => System.Windows.Application.Current?.MainWindow is null
                    ? IntPtr.Zero
                    : new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle));
            services.AddSingleton(provider => new OneDriveSetupProfileService(
                provider.GetRequiredService<HttpClient>(),
                provider.GetRequiredService<ISetupAccountService>()));
            var catalogDirectory = Path.Combine(AppContext.BaseDirectory, "Catalog");
            var publicKeyPath = Path.Combine(catalogDirectory, "catalog-public-key.pem");
            // The catalog service is registered only when the public key file ships in the app
            // folder.
            if (File.Exists(publicKeyPath))
            {
                // Without a key the Drivers page keeps its own empty catalog and shows "catalog missing".
                services.AddSingleton<IDriverCatalogService>(provider =>
                {
                    // The key is read on first resolve, not at registration, so a missing or
                    // unreadable file only surfaces when the catalog is first requested.
                    var publicKeyPem = File.ReadAllText(publicKeyPath);
                    return new WindowsDriverCatalogService(
                        AppPaths.DriverCatalog,
                        catalogDirectory,
                        publicKeyPem,
                        provider.GetRequiredService<HttpClient>());
                });
            }
            services.AddSingleton<IDriverUpdateDiscoveryService, WindowsDriverUpdateClient>();
            services.AddSingleton<IPowerToolsService, WindowsPowerToolsService>();
            services.AddSingleton<IOptimizationService, WindowsOptimizationService>();
            services.AddSingleton<IMemoryReliefService, WindowsMemoryReliefService>();
            services.AddSingleton<ICleanupService, WindowsCleanupService>();
            services.AddSingleton<IDiskAnalyzerService, DiskAnalyzerService>();
            services.AddSingleton<ILeftoverService, WindowsLeftoverService>();
            services.AddSingleton<IStartupService, WindowsStartupService>();
            services.AddSingleton<IBootPerformanceService, WindowsBootPerformanceService>();
            services.AddSingleton<ISecurityCheckService, WindowsSecurityCheckService>();
            services.AddSingleton<IWindowsServiceManagementService, WindowsServiceManagementService>();
            services.AddSingleton<ISystemHealthService, WindowsSystemHealthService>();
            services.AddSingleton<IHardwareMonitorService, WindowsHardwareMonitorService>();
            services.AddSingleton<IHardwareSensorService, WindowsSafeHardwareSensorService>();
            services.AddSingleton<IPowerManagementService, WindowsPowerManagementService>();
            services.AddSingleton<IMaintenanceService, WindowsMaintenanceService>();
            services.AddSingleton<ISystemRepairService, WindowsSystemRepairService>();
            // Startup registration is backed by a different implementation for the Store edition
            // than for other editions.
            if (DistributionPolicy.IsStoreEdition)
            {
                services.AddSingleton<ITaskSchedulerService, StoreStartupTaskService>();
            }
            else
            {
                services.AddSingleton<ITaskSchedulerService, WindowsTaskSchedulerService>();
            }
            services.AddSingleton<IProfileTransferService, JsonProfileTransferService>();
            services.AddSingleton<IUpdateCheckService, SafeUpdateCheckService>();
            services.AddSingleton<IErrorReportingService, PrivacyAwareErrorReportingService>();
            services.AddSingleton<ILocalNotificationService, SafeLocalNotificationService>();
            services.AddSingleton<IWindowsToolsService, WindowsToolsService>();
            services.AddSingleton<IWindowProductivityService, WindowProductivityService>();
            services.AddSingleton<ISetupWizardLauncher, SetupWizardLauncher>();
            services.AddSingleton(new DriverUpdateHistoryStore(AppPaths.DriverUpdateHistory));
            services.AddSingleton<HomePageViewModel>();
            services.AddSingleton<SetupPageViewModel>();
            services.AddSingleton<ApplicationsPageViewModel>();
            services.AddSingleton<DriversPageViewModel>();
            services.AddSingleton<InformationPageViewModel>();
            services.AddSingleton<TaskbarSensorWidgetService>();
            // The history file sits under the app root, and the store is given a fixed entry cap.
            services.AddSingleton(new HealthHistoryStore(
                Path.Combine(AppPaths.Root, "health-history.jsonl"), maxEntries: 10080));
            services.AddSingleton<HealthHistoryRecorder>();
            services.AddSingleton<HealthHistoryViewModel>();
            services.AddSingleton<MemoryReliefCoordinator>();
            services.AddSingleton(new GameSessionStore(
                Path.Combine(AppPaths.Root, "game-sessions.jsonl"), maxEntries: 5000));
            services.AddSingleton<IGameLibraryService, GameLibraryService>();
            services.AddSingleton<SessionSummaryNotifier>();
            services.AddSingleton<GamesPageViewModel>();
            // A factory is needed because the tracker also takes the AutoProfileState path, which
            // the container cannot supply on its own.
            services.AddSingleton<GameSessionTracker>(provider => new GameSessionTracker(
                provider.GetRequiredService<IGameLibraryService>(),
                provider.GetRequiredService<IPowerManagementService>(),
                provider.GetRequiredService<GameSessionStore>(),
                AppPaths.AutoProfileState,
                provider.GetRequiredService<ISettingsStore>(),
                provider.GetRequiredService<IMemoryReliefService>()));
            services.AddSingleton<TrayIconService>();
            services.AddSingleton<SensorsPageViewModel>();
            services.AddSingleton<PerformancePageViewModel>();
            services.AddSingleton<ToolsPageViewModel>();
            services.AddSingleton<ChangeLogPageViewModel>();
            services.AddSingleton<OptimizationPageViewModel>();
            services.AddSingleton<CleanupPageViewModel>();
            services.AddSingleton<StartupPageViewModel>();
            services.AddSingleton<SystemHealthPageViewModel>();
            services.AddSingleton<RepairPageViewModel>();
            services.AddSingleton<SettingsPageViewModel>();
            services.AddSingleton<ShellViewModel>();
            services.AddTransient<SetupWizardViewModel>();
            services.AddTransient<OnboardingWindow>();
            // The main window is a singleton, so App.MainWindow, the tray and the activation
            // callback all refer to the same window.
            services.AddSingleton<MainWindow>();

            return services;
        }
    }
}
