using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering;
using Lanrera.Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Avalonia.Navigation;
using Lanrera.Avalonia.UpdateKit;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Avalonia.Views.MainUI.Toolbar;
using Lanrera.Avalonia.Views.MainUI.Components;
using Lanrera.Avalonia.Views.Common;
using Lanrera.Avalonia.Views.Tray;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Avalonia.Threading;
using Serilog;

namespace Lanrera.Avalonia
{
    public partial class MainWindow : Window
    {
        /// <summary>앱 전체 배너 스토어(`AppSignals` 토스트 알림) 구독의 `IDisposable` 핸들.</summary>
        private IDisposable? _toastSub;
        /// <summary><see cref="OnClosingConfirm"/> 을 통과시킬 닫기를 표시한다.</summary>
        private bool _closeConfirmed;
        /// <summary>Close-behavior 확인 창이 지금 열려 있음 — <see cref="OnClosingConfirm"/> 의 재진입(이중 팝업) 방지.</summary>
        private bool _askingCloseBehavior;
        /// <summary>서비스에서 트레이 컨트롤러를 얻지 못할 때 쓰는 대체 인스턴스.</summary>
        private TrayResidencyController? _trayFallback;

        // 리사이즈 끊김 계측 — `LANRERA_RESIZE_PROBE` 가 켜져 있으면 창 크기가 바뀐 구간마다
        //   창크기변경 횟수 · 실제 그려진 프레임 수 · 새 그림까지 걸린 시간을 구간이 끝날 때 한 줄로 적는다.
        //   기본은 **꺼짐**.
        //   "창크기변경 이벤트는 많이 오는데 실제 그려진 프레임은 적다" → **화면 갱신이 느린 문제**,
        //   "새 그림까지 걸린 시간이 길다" → **배치·측정 작업이 끌기를 붙잡고 있다** 로 판독한다.
        //   새 그림은 `RequestAnimationFrame` 의 다음 콜백으로 표본을 잡는다.
        private bool _probeOn;
        private bool _probeBurst;            // 크기가 바뀌는 구간 중
        private int _probeResizeEvents;      // 이 구간의 창크기변경 횟수
        private int _probeFrames;            // 이 구간에 실제로 그려진 프레임 수
        private long _probeBurstStart;
        private double _probeWorstLatencyMs; // 이 구간에서 가장 늦어진 경우 — 창크기변경 순간 → 새 그림까지
        private double _probeTotalLatencyMs; // 이 구간의 총합 — 평균 = total / 표본 수
        private int _probeLatencySamples;    // 프레임 콜백으로 재서 끝난 창크기변경 수
        private long _probePendingSince;     // 아직 그려지지 않은 가장 오래된 창크기변경 순간 — 한 번 처리되면 **비운다**.
        private double _probeStartWidth;
        private double _probeStartHeight;
        private DispatcherTimer? _probeFlush;

        public MainWindow()
        {
            InitializeComponent();
            ApplyTitleBar();
            WireTitlebarFeedbackVisibility();
            Opened += OnOpenedApplyDwm;
            Loaded += OnLoadedSubscribeBanners;
            Closing += OnClosingConfirm;
            Closed += OnClosedUnsubscribe;
            ActualThemeVariantChanged += OnActualThemeVariantChanged;
            PropertyChanged += OnWindowPropertyChanged;
            // Presses that no control took (the empty caption band) move the window.
            PointerPressed += OnCaptionDrag;
        }

        private static IWindowTitleBar TitleBar => WindowTitleBar.Current;

        private static double CaptionHeight => TitleBar.CaptionDragHeight;

        /// <summary>플랫폼별 타이틀바 설정을 적용한다.</summary>
        private void ApplyTitleBar()
        {
            IWindowTitleBar bar = TitleBar;
            WindowDecorations = bar.Decorations;
            ExtendClientAreaToDecorationsHint = bar.ExtendsClientArea;
            ExtendClientAreaTitleBarHeightHint = bar.TitleBarHeightHint;

            if (CaptionButtons is not null)
                CaptionButtons.IsVisible = bar.AppDrawsWindowFrame;
            if (TitlebarFeedback is not null)
            {
                TitlebarFeedback.Height = bar.TitleStripHeight;
                TitlebarFeedback.Margin = new global::Avalonia.Thickness(0, 0, bar.TrailingInset, 0);
            }
            // This is the initial visibility. UpdateMaxGlyph also hides the handles while the
            // window is maximized.
            if (ResizeHandles is not null)
                ResizeHandles.IsVisible = bar.AppDrawsWindowFrame;

            // Prepare runs after the decoration hints above are set, and it runs again when the
            // window opens.
            bar.Prepare(this);
        }

        /// <summary>
        /// 확성기 아이콘(<see cref="FeedbackTitlebarButton"/>)과 활동 칩의 표시 여부를 <c>AppStateViewModel.IsTitlebarFeedbackVisible</c> 에 묶는다.
        /// 앱 상태를 얻지 못하면 늘 보인다.
        /// </summary>
        private void WireTitlebarFeedbackVisibility()
        {
            if (TitlebarFeedback is null) return;
            try
            {
                var services = App.Services;
                var obj = services?.GetService(typeof(AppStateViewModel));
                var state = obj as AppStateViewModel;
                if (state is null)
                {
                    Log.Information("[MainWindow] 앱 상태 없음 — 확성기 늘 보임(갤러리 · 디자인타임)");
                    return;
                }
                state.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(AppStateViewModel.IsTitlebarFeedbackVisible))
                        return;
                    // PropertyChanged may be raised off the UI thread. Control properties must
                    // only be touched on the UI thread, so such calls are marshalled there.
                    if (Dispatcher.UIThread.CheckAccess())
                        apply(state);
                    else
                        Dispatcher.UIThread.Post(() => apply(state));
                };
                // The current value is applied once at wiring time. The handler above only reacts
                // to later changes.
                apply(state);

                void apply(AppStateViewModel s)
                {
                    TitlebarFeedback.IsVisible = s.IsTitlebarFeedbackVisible;
                    // 활동 칩도 확성기와 같은 조건으로 보인다.
                    if (ActivityChip is not null) ActivityChip.IsVisible = s.IsTitlebarFeedbackVisible;
                }
            }
            catch (Exception ex)
            {
                // 실패해도 확성기는 늘 보인다
                Log.Warning("[MainWindow] 확성기 표시 배선 실패 — 늘 보임 code={Code}", ex.GetType().Name);
            }
        }

        /// <summary>창이 열릴 때 타이틀바·창 표면을 적용하고, 요청된 진단을 켠다.</summary>
        private void OnOpenedApplyDwm(object? sender, EventArgs e)
        {
            UpdateMaxGlyph();
            TitleBar.Prepare(this);
            ApplyWindowSurfaceFill();
            EnableRenderDiagnosticsIfRequested();
            StartResizeProbeIfRequested();
        }

        /// <summary>리사이즈 끊김 계측을 시작한다 — `LANRERA_RESIZE_PROBE` 가 비어 있거나 0 · off 이면 아무 일도 하지 않는다.</summary>
        private void StartResizeProbeIfRequested()
        {
            var env = System.Environment.GetEnvironmentVariable("LANRERA_RESIZE_PROBE");
            // An unset, blank, "0" or "off" value leaves the probe off. Any other value turns it
            // on.
            if (string.IsNullOrWhiteSpace(env) || env.Trim() is "0" or "off") return;
            _probeOn = true;
            Resized += OnProbeResized;
            Log.Information("[리사이즈 계측] 켜짐 — 창을 끌면 구간이 끝날 때마다 한 줄로 요약한다. 끄려면 LANRERA_RESIZE_PROBE 를 지워라");

            // 기동 직후 프레임 표본 — 창을 끌기 전의 정상 상태와 대비하도록
            //   기동 때 한 번, 그리고 15초마다 같은 잣대로 잰다.
            RunProbeSelfTest();
        }

        /// <summary>표본 채취 1회 — 기동 직후 1초 표본과 15초 이동 표본이 같은 경로를 쓴다.</summary>
        private void RunProbeSelfTest() => RunProbeFpsSample("기동직후");

        /// <summary>1초간 그려진 프레임을 센다 — <c>tag</c> 는 로그에서 표본끼리 섞이지 않도록 나눈다.</summary>
        private void RunProbeFpsSample(string tag)
        {
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            int frames = 0;
            bool done = false;
            void Sample(TimeSpan _)
            {
                if (done) return;
                frames++;
                // Frames are requested back to back until 1 s has passed, so the count
                // approximates the frame rate. For example, 60 frames in 1.00 s logs as 60 fps,
                // which is at or above 45 and so judged normal.
                if (System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalSeconds < 1.0)
                {
                    RequestAnimationFrame(Sample);
                    return;
                }
                done = true;
                // 판정까지 한 줄에 적는다.
                double secs = System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalSeconds;
                Log.Information("[리사이즈 계측/프레임표본:{Tag}] {Sec:F2}초에 프레임 {Fr}장 = {Fps:F0}fps — {Verdict}",
                    tag, secs, frames, frames / secs,
                    frames == 0 ? "**한 장도 안 왔다 — 계측 고장. 요약을 믿지 마라**"
                    : frames / secs >= 45 ? "정상"
                    : frames / secs >= 20 ? "낮다 — 프레임을 계속 요청하는데도 이 정도면 렌더가 눌리고 있다"
                    : "**매우 낮다 — 이 값이 평상시에도 유지되면 리사이즈 깨짐은 그 결과일 뿐이다**");
            }
            RequestAnimationFrame(Sample);
            // 2초 안에 프레임이 한 장도 안 오면 렌더 문제가 아니라 계측 고장으로 따로 남긴다.
            DispatcherTimer.RunOnce(() =>
            {
                // The 2 s watchdog reports only when not a single frame arrived. A sample that is
                // merely slow is left to the verdict in Sample.
                if (done || frames > 0) return;
                done = true;
                Log.Warning("[리사이즈 계측/프레임표본:{Tag}] 2초 동안 프레임 콜백이 **한 번도** 오지 않았다 — 계측이 고장났다. 요약의 '실제프레임 0장' 을 렌더 문제로 읽지 마라", tag);
            }, TimeSpan.FromSeconds(2));
            // Only the startup sample schedules the repeats. The repeated samples use other tags,
            // so they do not each start another timer.
            if (tag != "기동직후") return;
            // 같은 표본을 15초마다 반복한다 — 한 줄은 그 시점의 1초 동안만 센 값이다.
            int seq = 0;
            var repeat = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background, (_, __) => { });
            repeat.Tick += (_, __) =>
            {
                seq++;
                RunProbeFpsSample($"{seq * 15}초경과");
                // The timer stops after the sixth tick, at 6 × 15 = 90 s.
                if (seq >= 6) repeat.Stop();   // 여섯 번(90초)에서 멈춘다
            };
            repeat.Start();
        }

        private void OnProbeResized(object? sender, WindowResizedEventArgs e)
        {
            if (!_probeOn) return;
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (!_probeBurst)
            {
                _probeBurst = true;
                _probeBurstStart = now;
                _probeResizeEvents = 0;
                _probeFrames = 0;
                _probeWorstLatencyMs = 0;
                _probeTotalLatencyMs = 0;
                _probeLatencySamples = 0;
                _probeStartWidth = e.ClientSize.Width;
                _probeStartHeight = e.ClientSize.Height;
                HookProbeFrame();            // 구간 중 프레임 수를 센다
            }
            _probeResizeEvents++;
            // Zero means no resize is waiting to be drawn. Only the first unrendered resize sets
            // the timestamp, so the latency measured is from the oldest pending change to the next
            // frame.
            if (_probePendingSince == 0) _probePendingSince = now;   // 아직 그려지지 않은 가장 오래된 크기변경 순간

            // This is a debounce. Every resize restarts the 400 ms timer, so a burst ends 400 ms
            // after the last resize event. Resizes at 16 ms intervals for 2 s make one burst, not
            // 120.
            _probeFlush ??= new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, (_, __) => FlushProbe());
            _probeFlush.Stop();
            _probeFlush.Start();            // 크기 변경이 멈추면 구간을 마무리한다
        }

        /// <summary>
        /// The callback re-registers itself on every frame while a burst is active. After
        /// FlushProbe clears _probeBurst, the next callback returns without re-registering, which
        /// ends the chain.
        /// </summary>
        private void HookProbeFrame() => RequestAnimationFrame(_ =>
        {
            if (!_probeBurst) return;
            _probeFrames++;
            if (_probePendingSince != 0)
            {
                // 그려지지 않은 크기변경이 있을 때만 지연을 잰다.
                double ms = System.Diagnostics.Stopwatch.GetElapsedTime(_probePendingSince).TotalMilliseconds;
                // Clearing the timestamp here means each run of resizes between two frames counts
                // as exactly one latency sample.
                _probePendingSince = 0;                              // 같은 변경을 두 번 재지 않는다
                _probeWorstLatencyMs = Math.Max(_probeWorstLatencyMs, ms);
                _probeTotalLatencyMs += ms;
                _probeLatencySamples++;
            }
            HookProbeFrame();
        });

        private void FlushProbe()
        {
            _probeFlush?.Stop();
            if (!_probeBurst) return;
            _probeBurst = false;
            // The timestamp is cleared at the end of a burst. Otherwise a leftover timestamp would
            // be measured against the first frame of the next burst and inflate its worst case.
            _probePendingSince = 0;        // 구간이 끝났는데 모인 크기변경을 두면 **다음 구간 최악에 끼워 넣는다**
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_probeBurstStart).TotalSeconds;
            // This guards the per-second rates below against division by zero.
            if (elapsed <= 0) return;
            // The average is over latency samples, not resize events. For example, 3 samples
            // totalling 48 ms give 16.0 ms. With no samples, 0 is reported.
            double avg = _probeLatencySamples > 0 ? _probeTotalLatencyMs / _probeLatencySamples : 0;

            Log.Information(
                "[리사이즈 계측] {Sec:F2}초 · 창크기변경 {Ev}회({EvPs:F0}/s) · 실제프레임 {Fr}장({Fps:F0}fps) · 새그림대기 평균 {Avg:F1}ms 최악 {Worst:F1}ms · 크기 {W0:F0}x{H0:F0} → {W1:F0}x{H1:F0}",
                elapsed, _probeResizeEvents, _probeResizeEvents / elapsed,
                _probeFrames, _probeFrames / elapsed,
                avg, _probeWorstLatencyMs,
                _probeStartWidth, _probeStartHeight, ClientSize.Width, ClientSize.Height);
        }

        /// <summary>렌더 계측 오버레이를 `LANRERA_RENDER_DIAG` 가 켜진 창에만 건다 — 리사이즈가 끊길 때 <c>RenderTime · LayoutTime</c> 으로 렌더 과잉과 측정·배치 과다를 가른다.</summary>
        private void EnableRenderDiagnosticsIfRequested()
        {
            var env = System.Environment.GetEnvironmentVariable("LANRERA_RENDER_DIAG");
            // The same value rules apply as for LANRERA_RESIZE_PROBE.
            if (string.IsNullOrWhiteSpace(env) || env.Trim() is "0" or "off") return;
            try
            {
                RendererDiagnostics.DebugOverlays =
                    RendererDebugOverlays.Fps | RendererDebugOverlays.RenderTimeGraph
                    | RendererDebugOverlays.LayoutTimeGraph | RendererDebugOverlays.DirtyRects;
                Log.Information("[렌더 진단] 오버레이 켜짐 — Fps · RenderTime · LayoutTime · DirtyRects. 끄려면 LANRERA_RENDER_DIAG 를 지워라");
            }
            catch (Exception ex) { Log.Warning(ex, "[렌더 진단] 오버레이를 켜지 못했다"); }
        }

        /// <summary>창 표면 채우기 갱신 — 창 배경 브러시 리소스에서 색을 읽는다.</summary>
        private void ApplyWindowSurfaceFill()
        {
            // The brush is looked up for the current theme variant, which is why theme changes
            // call this again. A brush that is missing or not a solid colour leaves the surface
            // fill unchanged.
            if (!this.TryFindResource("LanreraWindowBackgroundBrush", ActualThemeVariant, out var brush)) return;
            if (brush is not ISolidColorBrush solid) return;
            WindowSurfaceFill.Current.Apply(this, solid.Color);
        }

        private void OnLoadedSubscribeBanners(object? sender, RoutedEventArgs e)
        {
            // This guards against subscribing twice if Loaded fires more than once for the same
            // window.
            if (_toastSub is not null) return;
            try
            {
                _toastSub = AppSignals.OnToastAlert(code =>
                    ProblemReportDialog.Present(this, code, ProblemReportOrigin.ErrorBanner));
            }
            catch (Exception ex) { Log.Warning(ex, "[MainWindow] 배너 구독 실패 — 알림 배너 없이 진행"); }
        }

        private void UnsubscribeBanners()
        {
            _toastSub?.Dispose();
            _toastSub = null;
            _trayFallback?.Dispose();
            _trayFallback = null;
        }

        private void OnActualThemeVariantChanged(object? sender, EventArgs e)
            => ApplyWindowSurfaceFill();

        private void OnClosedUnsubscribe(object? sender, EventArgs e)
            => UnsubscribeBanners();

        private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == WindowStateProperty)
                UpdateMaxGlyph();
        }

        private void OnMinimize(object? sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        private void OnMaximize(object? sender, RoutedEventArgs e)
            => ToggleMaximize();

        private void OnClose(object? sender, RoutedEventArgs e)
            => Close();

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void UpdateMaxGlyph()
        {
            bool maximized = WindowState == WindowState.Maximized;
            if (MaxGlyphRestore is not null) MaxGlyphRestore.IsVisible = !maximized;
            if (MaxGlyphMaximized is not null) MaxGlyphMaximized.IsVisible = maximized;
            // 최대화됐거나 앱이 창 틀을 그리지 않으면 가장자리 끌기 조각을 숨긴다.
            if (ResizeHandles is not null)
                ResizeHandles.IsVisible = !maximized && TitleBar.AppDrawsWindowFrame;
        }

        private void OnCaptionDrag(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

            var pos = e.GetPosition(this);
            // Presses below the caption band fall through to the content, so only the top strip
            // moves the window.
            if (pos.Y > CaptionHeight) return; // 상단 캡션 밴드 밖

            if (e.ClickCount == 2)
            {
                e.Handled = true;
                OnTitleBarDoubleClick();
                return;
            }

            // BeginMoveDrag can throw if the press is no longer current. A failed drag is ignored,
            // so a click is never turned into an exception.
            try { BeginMoveDrag(e); } catch { }
        }

        /// <summary>빈 끌기 표면 더블클릭 — 플랫폼 규칙을 따른다.</summary>
        private void OnTitleBarDoubleClick()
        {
            switch (TitleBar.DoubleClickAction)
            {
                case TitleBarDoubleClickAction.Minimize:
                    WindowState = WindowState.Minimized;
                    break;
                case TitleBarDoubleClickAction.None:
                    break;
                // Any action other than Minimize or None toggles maximize.
                default:
                    ToggleMaximize();
                    break;
            }
        }

        private void OnResizePressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // Edge resizing works only in the Normal state. A maximized or minimized window does
            // not start a resize drag.
            if (WindowState != WindowState.Normal) return;
            if (sender is not Control { Tag: string tag }) return;
            // Each Tag in the XAML must be a WindowEdge member name. A tag that does not parse
            // does nothing and leaves the press unhandled.
            if (!Enum.TryParse<WindowEdge>(tag, out var edge)) return;
            e.Handled = true;
            try { BeginResizeDrag(edge, e); } catch { }
        }

        private void OnClosingConfirm(object? sender, WindowClosingEventArgs e)
        {
            // This is set only by ConfirmAndClose, right before its own Close() call. Without it,
            // that Close() would be cancelled here and the dialog would reopen.
            if (_closeConfirmed)
            {
                Log.Debug("[close] already confirmed → pass through");
                return;
            }

            // 재시작·트레이 종료·업데이트 설치처럼 전제가 이미 확인된 닫기는 확인 창 없이 통과시킨다.
            if (AppLifecycle.IsRelaunching)
            {
                Log.Information("[close] relaunch bypass (IsRelaunching) → closing");
                return;
            }
            if (AppLifecycle.IsDeleteWipeInProgress)
            {
                // 전체 삭제 중에는 닫기를 막는다 — 곧 재기동이 창을 닫는다.
                Log.Information("[close] delete-wipe hold (pre-prompt) → e.Cancel=true, 재기동이 곧 닫는다");
                // The close is cancelled rather than allowed. Letting the window close in the
                // middle of the wipe would break the relaunch that is expected to close it.
                e.Cancel = true;
                return;
            }
            if (TrayResidencyController.IsTrayQuitRequested)
            {
                Log.Information("[close] tray quit bypass (IsTrayQuitRequested) → closing [#2209]");
                return;
            }
            if (AppLifecycle.IsUpdateInstallRequested)
            {
                Log.Information("[close] update install bypass (IsUpdateInstallRequested) → closing [#2413]");
                return;
            }
            // An OS shutdown or restart must never be cancelled, or the app would hold up the
            // session end with a dialog.
            if (QuitGate.IsQuitConfirmed || e.CloseReason == WindowCloseReason.OSShutdown)
            {
                // 명시적 종료 확인 통과 또는 OS 시스템 종료/재시작은 닫는다
                Log.Information("[close] quit confirmed / OS shutdown → closing (reason={Reason}) [G-56]", e.CloseReason);
                return;
            }

            // 그 밖의 닫기는 막고 close-behavior 를 묻는다.
            e.Cancel = true;
            // The Closing handler runs again for every close attempt, including ones made while
            // the dialog is open. This flag keeps a second dialog from stacking on the first. The
            // event is always cancelled above, so a repeated attempt is simply dropped.
            if (_askingCloseBehavior) return;   // 확인 창이 이미 열려 있다 — 별도 창이 겹치지 않게 한다
            _askingCloseBehavior = true;

            // 현재 닫기 처리가 끝난 뒤 확인 창을 띄운다.
            Dispatcher.UIThread.Post(() =>
            {
                // The dialog is posted at Background priority so the current Closing event
                // finishes (already cancelled) before a modal loop starts. The finally clears the
                // flag even when the dialog throws, so the next close can ask again.
                try { AskCloseBehaviorAndAct(); }
                finally { _askingCloseBehavior = false; }
            }, DispatcherPriority.Background);
        }

        /// <summary>닫기 버튼의 close-behavior 확인 — 백그라운드로 두기 또는 완전 종료.</summary>
        private void AskCloseBehaviorAndAct()
        {
            try
            {
                // 묻지 않기로 저장된 선택이 있으면 확인 창 없이 그대로 처리한다.
                if (!GeneralSettingsViewModel.CloseBehaviorAskEveryTimeSetting)
                {
                    if (GeneralSettingsViewModel.QuitOnLastWindowClosedSetting)
                    {
                        Log.Information("[close] prompt suppressed → saved choice=Quit [#2209]");
                        // 종료 확인(QuitGate)부터 거친다
                        if (!QuitGate.ConfirmQuit(this))
                            return;
                        ConfirmAndClose();
                    }
                    else
                    {
                        Log.Information("[close] prompt suppressed → saved choice=Background [#2209]");
                        EnterBackgroundResidency();
                    }
                    return;
                }
                var backgroundLabel = AppCopy.L("app.closeBehavior.keepBackground");
                var quitLabel = AppCopy.L("app.closeBehavior.quitFully");
                // 닫기 버튼 기본은 **백그라운드**(완전 종료 실수 방지).
                var choice = LanreraChoiceDialog.Show(this,
                    AppCopy.L("app.closeBehavior.title"),
                    AppCopy.L(AppResidency.Current.CloseMessageKey),
                    new[]
                    {
                        new LanreraChoiceOption(backgroundLabel, LanreraChoiceRole.Prominent),
                        new LanreraChoiceOption(quitLabel, LanreraChoiceRole.Normal)
                    },
                    0,
                    AppCopy.L("app.closeBehavior.rememberChoice"),
                    out var remember,
                    null,
                    true);
                // 전체 삭제가 진행 중이면 선택을 처리하지도, 저장하지도 않는다.
                if (AppLifecycle.IsDeleteWipeInProgress)
                {
                    Log.Information("[close] delete-wipe hold (post-prompt, picked={Picked}) → 창 유지", choice);
                    return;
                }
                // Esc 등으로 확인 창을 그냥 닫으면 창을 그대로 둔다.
                if (choice == -1)
                {
                    Log.Information("[close] behavior: dismissed(Esc · 창 닫기) → keep window");
                }
                else if (choice == 1)    // Quit
                {
                    Log.Information("[close] behavior: Quit (remember={Remember})", remember);

                    // The quit gate runs before the choice is saved. Backing out of the quit then
                    // leaves the stored setting untouched, and the user is asked again next time.
                    if (!QuitGate.ConfirmQuit(this)) return;
                    if (remember)
                        PersistCloseChoice(quitFully: true);
                    ConfirmAndClose();
                }
                else   // Background
                {
                    Log.Information("[close] behavior: Background (remember={Remember}) [#2209]", remember);
                    if (remember)
                        PersistCloseChoice(quitFully: false);
                    EnterBackgroundResidency();
                }
            }
            catch (Exception ex)
            {
                // 확인 단계가 예외로 무산되면 확인 없이 닫는다.
                Log.Warning(ex, "[close] close-behavior 확인 단계 실패 → 확인 없이 그대로 닫음");
                // When asking fails, the quit gate is marked as passed so later closes go through
                // without asking. The window closes anyway instead of being left open with the
                // close cancelled.
                QuitGate.MarkConfirmed();
                ConfirmAndClose();
            }
        }

        private void ConfirmAndClose()
        {
            _closeConfirmed = true;
            Close();
        }

        /// <summary>창을 숨겨 앱을 백그라운드에 둔다 — 트레이가 없는 플랫폼은 숨기기만 하고, 트레이를 켜지 못하면 최소화해 복귀 수단을 남긴다.</summary>
        private void EnterBackgroundResidency()
        {
            // On platforms without a tray icon, the window can be hidden directly; the comment
            // there notes that the user returns through the Dock.
            if (!AppResidency.Current.UsesTrayIcon)
            {
                Hide();
                Log.Information("[close] background residency → hidden (Dock 복귀 — 트레이 없음) [G-56]");
                return;
            }
            bool activated = false;
            try
            {
                // A locally created controller is kept in _trayFallback so repeated background
                // trips reuse one tray icon. UnsubscribeBanners disposes it when the window
                // closes.
                var tray = App.Services?.GetService(typeof(TrayResidencyController)) as TrayResidencyController ?? _trayFallback ?? (_trayFallback = new TrayResidencyController());
                activated = tray.TryActivate();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[close] 트레이 컨트롤러 해석 실패 → 최소화로 열화 [#2209]");
            }
            if (activated)
            {
                Hide();
                Log.Information("[close] background residency → hidden (tray active) [#2209]");
                return;
            }
            // If the tray could not be activated, the window is minimized instead of hidden.
            // Hiding it with no tray icon would leave no way back to the window.
            WindowState = WindowState.Minimized;
            Log.Warning("[close] background residency → minimized (tray 없음 — 복귀 수단 보존) [#2209]");
        }

        /// <summary>Close-behavior 선택을 설정에 저장하고 다음부터 묻지 않는다.</summary>
        private static void PersistCloseChoice(bool quitFully)
        {
            try
            {
                if (!(App.Services?.GetService(typeof(GeneralSettingsViewModel)) is GeneralSettingsViewModel gs))
                {
                    Log.Warning("[close] 선택 저장 실패 — GeneralSettingsViewModel 미해석 [#2209]");
                    return;
                }
                // 종료 설정을 먼저 저장한 뒤 "묻지 않기" 를 켠다.
                gs.QuitOnLastWindowClosed = quitFully;
                gs.CloseBehaviorAskEveryTime = false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[close] 선택 저장 실패 → 다음 닫기에 다시 묻는다 [#2209]");
            }
        }
    }
}
