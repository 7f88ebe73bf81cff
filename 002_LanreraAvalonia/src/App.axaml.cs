/*
 * Starts the Avalonia desktop app. It wires platform, theme and logging, then allows only one
 * running instance, builds and starts a generic host, and runs boot-time store maintenance,
 * telemetry, deep-link, update and background-service wiring around creating the main window.
 * Static fields track whether the window is active and throttle foreground session checks, which
 * run on activation, on resume from sleep and from a timer that starts on first activation.
 * Shutdown passes through a gate, stops services in a fixed order, stops and disposes the host
 * under time budgets, and always flushes the log. Three global handlers send unhandled exceptions
 * through a storm gate that drops repeats and logs their counts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views.Common;
using Lanrera.Avalonia.Views.Gallery;
using Lanrera.Avalonia.Views.Tour;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.AppStatus.ErrorKit;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Bootstrap;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.UpdateKit;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Lanrera.Windows.Views.Tour;
using Lanrera.Windows.Views.Workflow.Alarm;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Managers;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Avalonia
{
    /// <summary>
    /// Most wiring steps sit in their own try/catch, so a failing step disables only its own
    /// feature and startup or teardown carries on with the next step.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Null when the host failed to build or start, and null again once shutdown has swapped it
        /// out; Services then returns null too.
        /// </summary>
        private IHost _host;
        /// <summary>
        /// Set by the window Activated and Deactivated handlers; the poll timer reads it so no
        /// session checks run while the window is in the background.
        /// </summary>
        private static bool _appIsActive;
        /// <summary>
        /// Created at most once, on the first activation, and disposed during shutdown; the null
        /// check in StartForegroundSessionPollingIfNeeded keeps a second timer from being created.
        /// </summary>
        private static IUiTimer _foregroundSessionPollTimer;
        /// <summary>
        /// Null until the first session check finishes, so the first result always differs from it
        /// and is logged at Information level.
        /// </summary>
        private static bool? _lastVerifyAlive;
        /// <summary>
        /// Starts at MinValue so the very first check always clears the throttle.
        /// </summary>
        private static DateTimeOffset _lastForegroundSessionCheckAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Minimum gap between two session checks; the poll timer fires at half this interval.
        /// </summary>
        private static readonly TimeSpan ForegroundSessionCheckThrottle = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Resolves through Application.Current on every call, so static code and closures see null
        /// once the host is gone; callers use null-conditional access for that reason.
        /// </summary>
        public static IServiceProvider Services => (Application.Current as App)?._host?.Services;

        public override void Initialize()
        {
            // The XAML markup loads first, and only then is this instance handed to IconLibrary.
            AvaloniaXamlLoader.Load(this);
            IconLibrary.LoadInto(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Logging starts before the single-instance check, so a losing second instance can
            // still log why it is leaving.
            AvaloniaPlatform.Wire();
            // The accent flag is set before Initialize so theme initialisation already sees it
            // disabled.
            LanreraThemeManager.Shared.UserAccentEnabled = false;
            LanreraThemeManager.Shared.Initialize();
            LogPipeline.Start(Path.Combine(AppDataFolder.Root, "logs"), "lanrera-avalonia-", "lanrera-avalonia-detail-", null, AppDataFolder.LegacyDefaultRoot);
            IconLibrary.FlushLog();
            AppFonts.LogCoverage();

            // When another instance owns the lock, EnsureSingleInstance ends the process itself.
            // This return covers the false path, and it means a second instance never installs the
            // handlers or the host below.
            if (!EnsureSingleInstance())
            {
                return;
            }

            // Handlers go in only after this process has won the instance lock.
            Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // Only the classic desktop lifetime gets a host and a window; any other lifetime goes
            // straight to the base call.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Args can be null here, so an empty array is used instead, keeping the later
                // deep-link and logging code null-free.
                string[] args = desktop.Args ?? Array.Empty<string>();
                // On failure StartHost leaves _host null; the DI-dependent steps below are then
                // skipped, but the main window is still created.
                StartHost(args);

                IServiceProvider services = _host?.Services;
                if (services != null)
                {
                    // Store maintenance blocks until it finishes, so later steps run against
                    // migrated stores.
                    MigrateStores(services);
                    WireObservability(services);
                    WireDeepLinks(services);
                    try
                    {
                        SystemEventsHandler.Attach(services);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[시동] SystemEventsHandler 구독 실패 — 복귀 복구 비활성");
                    }
                }

                // Runs even without a host; WireScreenHosts checks Services itself and only the
                // tour overlay host is set unconditionally.
                WireScreenHosts();
                desktop.ShutdownRequested += OnShutdownRequested;

                var mainWindow = new MainWindow();
                desktop.MainWindow = mainWindow;
                // The menu action looks up Services at click time instead of capturing the
                // provider, so after shutdown it finds null and does nothing.
                AppMenuBar.Current.Install(mainWindow, new AppMenuActions(() =>
                {
                    IServiceProvider current = Services;
                    if (current == null)
                    {
                        return;
                    }
                    current.GetService<VelopackUpdateManager>()?.CheckForUpdatesFromMenu();
                }));

                // A debugging window shown only when this environment variable is exactly "1"; if
                // it fails, startup still continues.
                if (Environment.GetEnvironmentVariable("LANRERA_GALLERY") == "1")
                {
                    try
                    {
                        new PanelGalleryWindow().Show();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[Gallery] 검사 창을 띄우지 못했다");
                    }
                }

                // Scene-phase wiring, resident services and cold-start deep links need the host,
                // so they run only when it started. Deep links are handled last, after the window
                // and services exist.
                if (services != null)
                {
                    WireScenePhase(mainWindow);
                    StartResidentServices(services);
                    Log.Information("Lanrera Avalonia started. args={Args}", DeepLinkListener.DescribeArgsForLog(args));
                    ProcessStartupDeepLinkArgs(services, args);
                }
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Returns true when this process holds the instance mutex and stores it in
        /// AppInstanceGuard.Owner. Otherwise it forwards the command-line arguments to the running
        /// instance, flushes the log and exits the process with code 0, so false is never seen by
        /// the caller.
        /// </summary>
        private bool EnsureSingleInstance()
        {
            string[] args;
            try
            {
                // Element 0 of GetCommandLineArgs is the program path, so it is skipped to keep
                // only user arguments; any failure here falls back to no arguments.
                args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            }
            catch
            {
                args = Array.Empty<string>();
            }

            if (AppInstanceGuard.TryAcquire(out Mutex mutex))
            {
                AppInstanceGuard.Owner = mutex;
                return true;
            }

            // A process started with --relaunch gets a second, retrying attempt at the lock (30
            // seconds and 250 ms are passed in). Without that flag the first failure is final.
            if (Array.Exists(args, arg => string.Equals(arg, "--relaunch", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    mutex = AppInstanceGuard.TryAcquireWithRetryAsync(TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(250)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[부트] 재기동 Mutex 재획득 실패");
                }
            }

            // A mutex from either the retry or the out value of the failed first attempt counts as
            // ownership.
            if (mutex != null)
            {
                AppInstanceGuard.Owner = mutex;
                return true;
            }

            Log.Information("[부트] 이미 실행 중인 인스턴스가 있다 — 인수를 넘기고 물러난다 (인수 {N}개)", args.Length);
            try
            {
                // The forwarding runs on the thread pool so that this blocking Wait on the UI
                // thread doesn't wait on work queued back to it. After 3 seconds the process gives
                // up and exits anyway.
                if (!Task.Run(() => AppInstanceGuard.ForwardArgsToRunningInstanceAsync(args)).Wait(TimeSpan.FromSeconds(3)))
                {
                    Log.Warning("[부트] 인수 전달이 3초 안에 끝나지 않았다 — 그냥 물러난다");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[부트] 실행 중 인스턴스로 인수 전달 실패");
            }

            try
            {
                // Flushed by hand because Environment.Exit skips the normal shutdown path that
                // would otherwise close the log.
                Log.CloseAndFlush();
            }
            catch
            {
            }

            Environment.Exit(0);
            return false;
        }

        private void StartHost(string[] args)
        {
            try
            {
                // AvaloniaPlatform.Register adds the platform's registrations to the builder.
                // StartAsync is blocked on synchronously, so hosted services have started before
                // anything below resolves from the container.
                _host = HostBuilderFactory.Create(args, AvaloniaPlatform.Register).Build();
                _host.StartAsync().GetAwaiter().GetResult();
                // OnMissing is set before Use, so a resolve attempt made once no host is available
                // is reported through it.
                AppServices.OnMissing = () =>
                    Log.Error("[DI] AppServices 해석 실패 — 호스트가 없다(미초기화 또는 종료 후). 이 시점 이후의 DI 의존 UI 는 폴백으로 떨어진다(현지화 파사드는 키 원문 표시).");
                AppServices.Use(_host.Services);
                WireLocalization(_host.Services);
            }
            catch (Exception ex)
            {
                // _host is reset so a host that was built but failed to start is not used later.
                _host = null;
                Console.Error.WriteLine($"[DI] 아발론 호스트 구동 실패 — 표본 모드로 계속:{Environment.NewLine}{ex}");
                Log.Error(ex, "[DI] 아발론 호스트 구동 실패 — 표본 모드로 계속");
            }
        }

        /// <summary>
        /// Applies the stored language setting to the LocalizationManager when it is not blank,
        /// then gives the same manager to three static consumers. Without a registered manager it
        /// returns quietly, and a failure here leaves screens showing raw keys.
        /// </summary>
        private static void WireLocalization(IServiceProvider sp)
        {
            try
            {
                var localization = sp.GetService<LocalizationManager>();
                if (localization == null)
                {
                    return;
                }

                string language = GeneralSettingsViewModel.LanguageSetting;
                if (!string.IsNullOrWhiteSpace(language))
                {
                    localization.CurrentLanguage = LocalizationManager.CodeToLanguage(language);
                }

                InsightLocalizer.Configure(localization);
                WorkflowNodeOutputSchema.Configure(localization);
                WorkflowValidator.Configure(localization);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[i18n] 배선 실패 — 화면이 원시 키를 찍는다: {ex}");
                Log.Warning(ex, "[i18n] 배선 실패 — 화면이 원시 키를 찍는다");
            }
        }

        /// <summary>
        /// Four independent steps, each with its own catch. The telemetry providers are set before
        /// the crash reporter and session tracker start, and the session tracker receives the
        /// telemetry session id.
        /// </summary>
        private static void WireObservability(IServiceProvider sp)
        {
            try
            {
                WireTelemetryRuntime(sp);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[telemetry] ambient 훅 배선 실패 — 텔레메트리 필드가 빈 채로 나간다");
            }

            try
            {
                WireSoftTeardown(sp);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[auth] 소프트 teardown 훅 배선 실패 — 401 이 재로그인으로 이어지지 않는다");
            }

            try
            {
                sp.GetRequiredService<CrashReporter>().Start();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CrashReporter start failed — skipping");
            }

            try
            {
                sp.GetRequiredService<SessionLifecycleTracker>().Start(AppErrorObservability.TelemetryAppSessionId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SessionLifecycleTracker start failed — skipping");
            }
        }

        /// <summary>
        /// Installs delegates on TelemetryRuntime. Most are lambdas that read the live property on
        /// each call rather than a snapshot taken now. All three services are resolved before any
        /// assignment, so a missing service leaves every provider unassigned.
        /// </summary>
        private static void WireTelemetryRuntime(IServiceProvider sp)
        {
            var userManager = sp.GetRequiredService<UserManager>();
            var sessionTokenManager = sp.GetRequiredService<SessionTokenManager>();
            var appStateVM = sp.GetRequiredService<AppStateViewModel>();

            TelemetryRuntime.ComputeAccountIdHash = userManager.ComputeAccountIdHash;
            TelemetryRuntime.AccountIdHashProvider = () => userManager.TelemetryAccountIdHash;
            TelemetryRuntime.UserIdHashProvider = () => userManager.TelemetryUserIdHash;
            TelemetryRuntime.AccountTierProvider = () => userManager.TelemetryAccountTier;
            TelemetryRuntime.AccountCountProvider = () => userManager.AccountCount;
            TelemetryRuntime.AccountProvidersProvider = () => userManager.AccountProviders;
            TelemetryRuntime.SessionTokenProvider = sessionTokenManager.GetTokenSync;
            TelemetryRuntime.HasValidCachedTokenProvider = () => sessionTokenManager.HasValidCachedToken;
            TelemetryRuntime.CurrentScreenNameProvider = () => appStateVM.CurrentScreenName;
            TelemetryRuntime.IsOnlineProvider = () => appStateVM.IsOnline;
            TelemetryRuntime.IsSessionValidProvider = () => appStateVM.IsSessionValid;
            TelemetryRuntime.HasAttemptedSignInProvider = () => appStateVM.HasAttemptedSignIn;
            TelemetryRuntime.EverHadSessionProvider = () => appStateVM.EverHadSession;
            TelemetryRuntime.CurrentLoginAttemptIdProvider = () => appStateVM.CurrentLoginAttemptId;
            // Error presentation and modal dismissal are posted to the UI thread, so telemetry
            // code can call them from any thread.
            TelemetryRuntime.PresentError = presentation => UiThread.Post(() => appStateVM.Present(presentation));
            TelemetryRuntime.DismissModal = () => UiThread.Post(() => appStateVM.DismissModalCommand.Execute(null));

            // The legacy consent value is migrated before the consent provider is assigned, so the
            // first read sees the migrated value.
            GeneralSettingsViewModel.MigrateLegacyTelemetryConsent();
            TelemetryRuntime.TelemetryConsentGrantedProvider = TelemetryRuntime.ReadOnboardingConsent;
            TelemetryRuntime.BaseUrlProvider = ApiClient.ResolveBaseUrl;
        }

        /// <summary>
        /// Lets SessionTokenManager trigger sign-out and device-owner checks through AuthManager
        /// without holding a reference to it. Pending server logouts are retried once now and again
        /// after every LoginCompleted event, and neither call is awaited.
        /// </summary>
        private static void WireSoftTeardown(IServiceProvider sp)
        {
            var sessionTokenManager = sp.GetRequiredService<SessionTokenManager>();
            var auth = sp.GetRequiredService<AuthManager>();

            sessionTokenManager.SoftTeardownHook = reason => auth.SoftSignOutAsync(reason, CancellationToken.None);
            sessionTokenManager.AccountGoneTeardownHook = reason => auth.AccountGoneSignOutAsync(reason, CancellationToken.None);
            sessionTokenManager.LoginOwnerHook = (userId, email) => auth.EnsureDeviceOwnerAsync(userId, email);

            auth.RetryPendingServerLogoutsAsync(CancellationToken.None);
            // Uses the static Services instead of sp; both point at the same host while startup is
            // running, since this runs after StartHost.
            Services.GetRequiredService<EventBus>().On<LoginCompleted>().Subscribe(_ =>
            {
                auth.RetryPendingServerLogoutsAsync(CancellationToken.None);
            });
        }

        private static void WireDeepLinks(IServiceProvider sp)
        {
            try
            {
                // Listening starts before the URL scheme is registered; a failure in either leaves
                // the app running without deep-link reception.
                DeepLinkListener.StartListening(sp);
                DeepLinkListener.RegisterUrlScheme();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "DeepLinkListener start failed — 딥링크 수신 없이 계속");
            }
        }

        /// <summary>
        /// Runs all boot store work on the thread pool and blocks the UI thread until it finishes.
        /// The three cleanup steps run one after another, each with its own catch, and then two
        /// branches run in parallel. An uncaught failure in either branch reaches the outer catch
        /// through WhenAll.
        /// </summary>
        private static void MigrateStores(IServiceProvider sp)
        {
            try
            {
                Task.Run(async () =>
                {
                    using IServiceScope scope = sp.CreateScope();
                    // The scope lives until the async lambda completes, so scoped services stay
                    // valid across the awaited branches below.
                    var persistence = scope.ServiceProvider.GetRequiredService<PersistenceController>();

                    try
                    {
                        // A failure here is only logged, so the purge is attempted again on the
                        // next boot.
                        persistence.PurgePendingDeletesAtBoot();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "pending-delete 부팅 정리 실패 — 다음 부팅에 재시도");
                    }

                    try
                    {
                        scope.ServiceProvider.GetRequiredService<AppPaths>().RetryPendingWipeAtBoot();
                    }
                    catch (Exception ex)
                    {
                        // Only the exception type name is logged, not the exception itself.
                        Log.Warning("계정 삭제 잔재 되지우기 실패 kind={Kind}", ex.GetType().Name);
                    }

                    try
                    {
                        scope.ServiceProvider.GetRequiredService<AppPaths>().PurgeDataExports("boot");
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("내려받기 임시 폴더 정리 실패 kind={Kind}", ex.GetType().Name);
                    }

                    // UserManager comes from the root provider while the two persistence
                    // controllers come from the scope.
                    var userManager = sp.GetRequiredService<UserManager>();
                    var workflowPersistence = scope.ServiceProvider.GetRequiredService<WorkflowPersistenceController>();

                    // Accounts are demoted only after the global store migration completes. A
                    // migration exception is not caught in this branch and fails the whole
                    // WhenAll.
                    Task globalStoreTask = Task.Run(async () =>
                    {
                        await persistence.MigrateGlobalStoreAsync();
                        try
                        {
                            await userManager.DemoteMalformedAccountsAtBootAsync(CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "[#2266] malformed 계정 부팅 강등 실패 — skipping");
                        }
                    });

                    // Synchronous work on its own pool thread. The temp-copy sweep is given a
                    // one-day age and null as its second argument.
                    Task workflowStoreTask = Task.Run(() =>
                    {
                        persistence.CheckpointWorkflowStoreAtBoot();
                        workflowPersistence.ReportLegacyStoreAtBoot();
                        DeviceStoreCheck.LogAtBoot(AppDataFolder.Root, AppDataFolder.TempRoot);
                        sp.GetRequiredService<AppPaths>().SweepTempCopies(TimeSpan.FromDays(1), null);
                    });

                    // Both branches are awaited; if both fault, GetResult rethrows the first
                    // exception and the outer catch logs it.
                    await Task.WhenAll(globalStoreTask, workflowStoreTask);
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[db] 부팅 마이그레이션 실패 — 저장 기능이 불완전할 수 있다:{Environment.NewLine}{ex}");
                Log.Error(ex, "[db] 부팅 마이그레이션 실패 — 저장 기능이 불완전할 수 있다");
            }
        }

        private static void WireScreenHosts()
        {
            // The only step that runs whether or not the host exists.
            TourManager.Shared.SetOverlayHost(new TourOverlayHost());

            try
            {
                Services?.GetService<ThemeSuggestionManager>()?.StartMonitoring();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[theme] 감시 시작 실패");
            }

            if (Services != null)
            {
                // The shared manager doesn't take a provider, so it only starts when the host is
                // present.
                OrgMembershipSuggestionManager.Shared.StartAppMonitoring();
            }

            try
            {
                // Both services are resolved and discarded here. GetRequiredService throws when
                // UpdateCheckGate is not registered, and the catch then skips the rest of the
                // update wiring.
                Services?.GetRequiredService<UpdateCheckGate>();
                Services?.GetService<UpdateUIState>();

                VelopackUpdateManager updateManager = Services?.GetService<VelopackUpdateManager>();
                if (updateManager != null)
                {
                    // The feed override is applied only when the platform supplies one, and always
                    // before Configure, so the configuration sees it.
                    string feedUrl = AvaloniaPlatform.UpdateFeedUrl;
                    if (feedUrl != null)
                    {
                        updateManager.Policy.FeedUrlOverride = feedUrl;
                    }
                }
                // Configure runs before the launch check is scheduled.
                updateManager?.Configure();
                updateManager?.ScheduleOnLaunchCheck();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[UpdateKit] 자동 업데이트 배선 실패");
            }

            // The shortcut reports false when no update manager can be resolved, for example when
            // the host failed or has already been torn down.
            UpdateShortcut.Install(() =>
            {
                VelopackUpdateManager updateManager = Services?.GetService<VelopackUpdateManager>();
                if (updateManager == null)
                {
                    return false;
                }
                updateManager.CheckForUpdatesFromMenu();
                return true;
            });
        }

        /// <summary>
        /// Activation marks the app active, moves sensors to the Active phase, starts foreground
        /// recovery without awaiting it, runs a throttled session check and, on the first
        /// activation only, starts the poll timer. Deactivation clears the flag and moves sensors
        /// to Background. Resume from sleep only runs the session check.
        /// </summary>
        private static void WireScenePhase(Window main)
        {
            main.Activated += (_, _) =>
            {
                Log.Information("[lifecycle] scenePhase=Active (window activated)");
                _appIsActive = true;
                SensorRegistry.HandleScenePhase(ScenePhase.Active);
                ForegroundRecovery.HandleBecameActiveAsync(Services, BecameActiveTrigger.ScenePhase);
                VerifyForegroundSessionIfNeeded("복귀");
                StartForegroundSessionPollingIfNeeded();
            };

            SystemSignals.PowerChanged += change =>
            {
                if (change == SystemPowerChange.Resumed)
                {
                    VerifyForegroundSessionIfNeeded("절전 복귀");
                }
            };

            main.Deactivated += (_, _) =>
            {
                Log.Information("[lifecycle] scenePhase=Background (window deactivated)");
                _appIsActive = false;
                SensorRegistry.HandleScenePhase(ScenePhase.Background);
            };
        }

        /// <summary>
        /// Checks the session at most once per throttle window and only after the token manager has
        /// finished its first restore. Example: a check at 0 s, an activation at 20 s is skipped
        /// (20 ≤ 30), poll ticks at 15 s and 30 s are skipped because the comparison is ≤, and a
        /// tick at 45 s runs.
        /// </summary>
        private static void VerifyForegroundSessionIfNeeded(string trigger)
        {
            try
            {
                SessionTokenManager sessionTokenManager = Services?.GetService<SessionTokenManager>();
                if (sessionTokenManager == null || !sessionTokenManager.InitialRestoreComplete)
                {
                    Log.Debug("[verify게이트] InitialRestoreComplete=false → skip ({Trigger})", trigger);
                    return;
                }

                DateTimeOffset now = DateTimeOffset.UtcNow;
                if (now - _lastForegroundSessionCheckAt <= ForegroundSessionCheckThrottle)
                {
                    Log.Debug("[verify게이트] throttle skip ({Trigger})", trigger);
                    return;
                }

                // The timestamp moves before the verify starts, so a verify that fails still uses
                // up the throttle window.
                _lastForegroundSessionCheckAt = now;
                // Not awaited; VerifyAndReportAsync catches its own exceptions, so nothing escapes
                // as an unobserved task.
                VerifyAndReportAsync(sessionTokenManager, trigger);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Foreground session verify failed — skipping ({Trigger})", trigger);
            }
        }

        /// <summary>
        /// The session counts as alive when the token is non-empty after verification. A state
        /// change is logged at Information, including the first result where the previous value is
        /// null, while an unchanged state goes to Debug. ConfigureAwait(false) means the field
        /// update can run on a pool thread.
        /// </summary>
        private static async Task VerifyAndReportAsync(SessionTokenManager stm, string trigger)
        {
            try
            {
                await stm.VerifySessionAsync(CancellationToken.None).ConfigureAwait(false);
                bool alive = !string.IsNullOrEmpty(stm.CurrentToken);
                bool? previous = _lastVerifyAlive;
                _lastVerifyAlive = alive;

                if (previous == alive)
                {
                    Log.Debug("[verify게이트] 포그라운드 {Trigger} — 세션 그대로({State})", trigger, alive ? "유효" : "없음");
                    return;
                }

                Log.Information("[verify게이트] 포그라운드 {Trigger} — 세션 {Prev} → {State}",
                    trigger,
                    !previous.HasValue ? "처음" : previous.Value ? "유효" : "없음",
                    alive ? "유효" : "없음");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[verify게이트] 포그라운드 {Trigger} — 세션 확인 실패", trigger);
            }
        }

        private static void StartForegroundSessionPollingIfNeeded()
        {
            if (_foregroundSessionPollTimer != null)
            {
                return;
            }

            // The interval is half the throttle, 15 s. Because checks need a gap strictly greater
            // than 30 s, a check while the window stays active lands 30 to 45 s after the previous
            // one. Ticks while inactive return at once, and the timer keeps running until shutdown
            // disposes it.
            _foregroundSessionPollTimer = UiTimer.Every(TimeSpan.FromTicks(ForegroundSessionCheckThrottle.Ticks / 2), () =>
            {
                if (!_appIsActive)
                {
                    return;
                }
                VerifyForegroundSessionIfNeeded("머묾");
            });
            // The logged seconds are the throttle window, not the tick interval.
            Log.Information("[verify게이트] 포그라운드 머묾 폴링 start — {Sec}s", (int)ForegroundSessionCheckThrottle.TotalSeconds);
        }

        /// <summary>
        /// Starts each background service in its own try, so one failure skips only that service.
        /// The order here is roughly mirrored in reverse by the stops in OnShutdownRequested.
        /// </summary>
        private static void StartResidentServices(IServiceProvider sp)
        {
            try
            {
                var appState = sp.GetRequiredService<AppStateViewModel>();
                // The result of InitializeAsync is not awaited, so this catch only sees exceptions
                // thrown before the call returns.
                sp.GetRequiredService<StartupManager>().InitializeAsync(appState);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "StartupManager start failed — 세션 복원/IDLE 없이 계속");
            }

            try
            {
                sp.GetRequiredService<CalendarUpcomingAlarmService>().Start();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CalendarUpcomingAlarmService start failed — skipping");
            }

            try
            {
                sp.GetRequiredService<CalendarWorkflowTriggerService>().Start();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CalendarWorkflowTriggerService start failed — skipping");
            }

            try
            {
                SensorRegistry.StartAll();
                Log.Information("[lifecycle] SensorRegistry.StartAll OK — always-on sensors started");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SensorRegistry.StartAll failed — skipping");
            }

            try
            {
                // Translates bus connection events into the two SyncSensor notifications; any
                // event that is not Connected counts as a disconnect.
                sp.GetRequiredService<EventBus>().On<WebSocketConnectionChanged>().Subscribe(e =>
                {
                    if (e.Connected)
                    {
                        SyncSensor.Shared.NotifyWebSocketConnected();
                        return;
                    }
                    SyncSensor.Shared.NotifyWebSocketDisconnected();
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SyncSensor WS wiring failed — skipping");
            }

            try
            {
                // The alarm center listens on the same EventBus instance as the other subscribers
                // in this method.
                WorkflowAlarmCenter.Shared.AttachBus(sp.GetRequiredService<EventBus>());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "WorkflowAlarmCenter.AttachBus failed — skipping");
            }

            try
            {
                sp.GetRequiredService<AlarmSyncService>().EnsureStarted();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[App] AlarmSyncService 기동 실패 — skipping");
            }

            try
            {
                sp.GetRequiredService<ConfirmedOrgConvergeService>().EnsureStarted();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[App] ConfirmedOrgConvergeService 기동 실패 — skipping");
            }

            try
            {
                MailArrivalAlarmService.Shared.Start();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "MailArrivalAlarmService start failed — skipping");
            }

            try
            {
                AutoAiTriggerService.Shared.Start();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AutoAiTriggerService start failed — skipping");
            }

            try
            {
                // Resolved only to construct it now; the value is discarded.
                sp.GetRequiredService<AiRequestManager>();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AiRequestManager 조기 해석 실패 — 요약 백필 트리거 비활성");
            }

            try
            {
                // The dispatcher is given the same EventBus that the rest of this method
                // subscribes to.
                sp.GetRequiredService<WorkflowTriggerDispatcher>().StartListening(sp.GetRequiredService<EventBus>());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "WorkflowTriggerDispatcher start failed — skipping");
            }

            try
            {
                sp.GetRequiredService<WorkflowSyncService>().EnsureStarted();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[App] WorkflowSyncService 기동 실패 — skipping");
            }

            try
            {
                sp.GetRequiredService<WorkflowScheduleDaemon>().Start();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "WorkflowScheduleDaemon start failed — skipping");
            }
        }

        /// <summary>
        /// Handles any launch arguments that are deep-link URIs. The prefix test uses the untrimmed
        /// argument, so one with leading spaces is skipped, while trailing spaces are trimmed
        /// before parsing. An exception from Handle ends the loop, and any remaining arguments are
        /// not processed.
        /// </summary>
        private static void ProcessStartupDeepLinkArgs(IServiceProvider sp, string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return;
            }

            try
            {
                var deepLinkManager = sp.GetRequiredService<DeepLinkManager>();
                foreach (string arg in args)
                {
                    if (string.IsNullOrWhiteSpace(arg) || !arg.StartsWith("owluapp://", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (Uri.TryCreate(arg.Trim(), UriKind.Absolute, out Uri uri))
                    {
                        // Only scheme and host are logged; the query and fragment stay out of the
                        // log.
                        Log.Information("Processing cold-start deep link: {Scheme} {Host} (query/fragment redacted)", uri.Scheme, uri.Host);
                        deepLinkManager.Handle(uri);
                    }
                    else
                    {
                        // The raw argument is redacted before it is written.
                        Log.Warning("Cold-start arg is not a valid URI: {Arg}", DeepLinkListener.RedactForLog(arg));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "cold-start 딥링크 처리 실패 — skipping");
            }
        }

        /// <summary>
        /// Runs teardown once. QuitGate can cancel the request, and Interlocked.Exchange lets only
        /// the first allowed request get the host; later ones return early. Producers stop first,
        /// then the host stops, stores are checkpointed, a clean shutdown is recorded and the host
        /// is disposed. The three bounded phases cap the blocking wait at about 22 s (6 + 10 + 6).
        /// </summary>
        private void OnShutdownRequested(object sender, ShutdownRequestedEventArgs e)
        {
            if (!QuitGate.AllowShutdown(e))
            {
                return;
            }

            // Called before the host check, so it runs on every shutdown the gate allows,
            // including a repeated one.
            UiFreezeWatchdog.MarkShuttingDown();
            IHost host = Interlocked.Exchange(ref _host, null);
            if (host == null)
            {
                return;
            }

            IServiceProvider sp = host.Services;
            try
            {
                // Each stop has an empty catch of its own so a failure never skips the stops after
                // it.
                try { sp.GetService<WorkflowScheduleDaemon>()?.Stop(); } catch { }
                try { sp.GetService<WorkflowTriggerDispatcher>()?.StopListening(); } catch { }
                try { AutoAiTriggerService.Shared.Stop(); } catch { }
                try { MailArrivalAlarmService.Shared.Stop(); } catch { }
                try
                {
                    SensorRegistry.StopAll();
                    Log.Information("[lifecycle] SensorRegistry.StopAll OK — shutdown cleanup done");
                }
                catch { }
                try { sp.GetService<CalendarWorkflowTriggerService>()?.Stop(); } catch { }
                try { sp.GetService<CalendarUpcomingAlarmService>()?.Stop(); } catch { }
                try { sp.GetService<VelopackUpdateManager>()?.StopResidentTriggers(); } catch { }
                try
                {
                    (_foregroundSessionPollTimer as IDisposable)?.Dispose();
                    _foregroundSessionPollTimer = null;
                }
                catch { }
                try { DeepLinkListener.StopListening(); } catch { }
                try { SystemEventsHandler.Detach(); } catch { }
                // The instance lock is released before the slow host stop and checkpoint phases.
                try { AppInstanceGuard.Release(); } catch { }

                // The host gets its own 3 s stop timeout inside a 6 s outer budget, so a host that
                // ignores its timeout still can't hold up shutdown past 6 s.
                RunBounded("host stop", TimeSpan.FromSeconds(6), () => host.StopAsync(TimeSpan.FromSeconds(3)));
                // The checkpoint runs after the host has stopped, so services are no longer
                // writing to the stores.
                RunBounded("wal checkpoint", TimeSpan.FromSeconds(10), () =>
                {
                    sp.GetService<PersistenceController>()?.CheckpointAllStores();
                    return Task.CompletedTask;
                });

                // Recorded only after the checkpoint phase has finished or run out of time.
                try { sp.GetService<SessionLifecycleTracker>()?.MarkCleanShutdown(); } catch { }
                try { AppErrorSender.PrepareForTermination(); } catch { }

                RunBounded("host dispose", TimeSpan.FromSeconds(6), () =>
                {
                    if (host is IAsyncDisposable asyncDisposable)
                    {
                        return asyncDisposable.DisposeAsync().AsTask();
                    }
                    // Without async disposal, the synchronous Dispose runs on the pool so
                    // RunBounded can still cap it.
                    return Task.Run(host.Dispose);
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[teardown] 종료 정리 중 예외 — 남은 단계는 계속 진행");
            }
            finally
            {
                // The finally runs even when teardown threw, so suppression summaries and the
                // session end marker are written before the log closes.
                try
                {
                    foreach (var (signature, count) in ExceptionStormGate.Shared.DrainSummaries(DateTime.UtcNow))
                    {
                        Log.Warning("[storm] 종료 시점 잔여 억제 {Count}건 — {Signature} [#2276]", count, signature);
                    }
                }
                catch { }
                try { AiObservation.FlushCheckSummary(); } catch { }
                try { AppErrorManager.Shared.FlushSuppressSummary(); } catch { }
                try { SessionLogHeader.WriteEnd("shutdown", null); } catch { }
                // Last step and outside any try, so nothing is logged after the log is closed
                // here.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Runs the work on the thread pool and waits at most the budget. Task.Run with a Func of
        /// Task unwraps the inner task, so the wait covers the whole async work. On timeout the
        /// task keeps running and only a warning is logged; a fault surfaces from Wait and is
        /// logged. Example: a 6 s budget with a stop taking 8 s logs a warning at 6 s, and teardown
        /// continues.
        /// </summary>
        private static void RunBounded(string phase, TimeSpan budget, Func<Task> work)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                if (Task.Run(work).Wait(budget))
                {
                    Log.Information("[teardown] {Phase} 완료 ({Ms}ms)", phase, stopwatch.ElapsedMilliseconds);
                    return;
                }
                Log.Warning("[teardown] {Phase} 이(가) {Sec}초 안에 끝나지 않아 포기하고 종료를 계속한다 [#2313]", phase, (int)budget.TotalSeconds);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[teardown] {Phase} 실패 — 종료는 계속 진행", phase);
            }
        }

        /// <summary>
        /// Marks every UI exception as handled, so the dispatcher loop keeps running on every path.
        /// Known harmless exceptions are absorbed and only logged when Absorb asks for it. Repeats
        /// the storm gate rejects are dropped, and the rest are logged and reported as
        /// non-terminating crashes.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (BenignUiExceptions.Absorb(e.Exception, out long count, out bool shouldLog, null))
            {
                if (shouldLog)
                {
                    Log.Warning("[양성예외] 죽은 웹뷰 포인터 입력 COM 예외 누적 {Count}건 — 앱 동작에 영향 없음 (리딩펜 합성 컨트롤러 정리 경합)", count);
                }
                e.Handled = true;
                return;
            }

            var decision = ExceptionStormGate.Shared.Admit("dispatcher", e.Exception);
            // A summary can be due even for an exception that is itself suppressed, so it is
            // logged before the Process check.
            if (decision.EmitSummary)
            {
                Log.Warning("[storm] 동일 예외 {Count}건 억제 — {Signature} (dispatcher) [#2276]", decision.SummaryCount, decision.Signature);
            }
            if (!decision.Process)
            {
                e.Handled = true;
                return;
            }

            Log.Error(e.Exception, "Unhandled UI exception");
            Console.Error.WriteLine($"[ui] 미처리 예외:{Environment.NewLine}{e.Exception}");
            try
            {
                Services?.GetService<AppStatusReporter>()?.ReportCrash(e.Exception, false);
            }
            catch
            {
            }
            e.Handled = true;
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Non-Exception objects can be thrown from other code; they are ignored here.
            if (e.ExceptionObject is not Exception exception)
            {
                return;
            }

            // Only non-terminating exceptions pass through the storm gate. A terminating one is
            // always logged as fatal and reported with the terminating flag set.
            if (!e.IsTerminating)
            {
                var decision = ExceptionStormGate.Shared.Admit("domain", exception);
                if (decision.EmitSummary)
                {
                    Log.Warning("[storm] 동일 예외 {Count}건 억제 — {Signature} (domain) [#2276]", decision.SummaryCount, decision.Signature);
                }
                if (!decision.Process)
                {
                    return;
                }
            }

            Log.Fatal(exception, "Unhandled domain exception. terminating={Terminating}", e.IsTerminating);
            Console.Error.WriteLine($"[fatal] 도메인 미처리 예외(terminating={e.IsTerminating}):{Environment.NewLine}{exception}");
            try
            {
                Services?.GetService<AppStatusReporter>()?.ReportCrash(exception, e.IsTerminating);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks the exception observed before the storm gate runs, so suppressed repeats are
        /// observed too. Admitted ones are logged as a warning and are not reported as crashes.
        /// </summary>
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            e.SetObserved();
            var decision = ExceptionStormGate.Shared.Admit("unobserved_task", e.Exception);
            if (decision.EmitSummary)
            {
                Log.Warning("[storm] 동일 예외 {Count}건 억제 — {Signature} (unobserved_task) [#2276]", decision.SummaryCount, decision.Signature);
            }
            if (!decision.Process)
            {
                return;
            }
            Log.Warning(e.Exception, "Unobserved task exception");
        }
    }
}
