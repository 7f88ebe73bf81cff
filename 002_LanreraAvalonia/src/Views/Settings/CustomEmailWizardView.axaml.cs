/*
 * Drives the animated parts of the custom email wizard by listening to its view model's property
 * change events. Just before Step changes, it renders the visible stage into a bitmap laid over
 * the stage. Once the change lands, it cross-fades the new stage in while the snapshot fades out.
 * Other view-model flags fade in help, advanced and preset sections, the stage index sets classes
 * on three stage dots, and the preset grid's column count follows its width. ReduceMotion skips
 * the snapshot and the fade-ins.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Serilog;

namespace Lanrera.Avalonia.Views.Settings;

public partial class CustomEmailWizardView : UserControl
{
    // 1단계 프리셋 카드 최소 가로 폭과 카드 간격.
    // UpdatePresetColumns는 이 폭으로 열 수를 정한다.
    private const double PresetMinWidth = 150;
    private const double PresetSpacing = 12;

    private CustomEmailWizardViewModel? _vm;
    /// <summary>
    /// Identifies the latest cross-fade; frames and cleanup timers of an earlier transition compare
    /// their captured value with it and stop once it has moved on.
    /// </summary>
    private int _fadeSeq;

    public CustomEmailWizardView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Rewire();
        PresetGrid.SizeChanged += (_, _) => UpdatePresetColumns();
    }

    private void Rewire()
    {
        // Unsubscribing the old view model first keeps a replaced DataContext from still driving
        // this view.
        if (_vm is not null)
        {
            _vm.PropertyChanging -= OnVmChanging;
            _vm.PropertyChanged -= OnVmChanged;
        }
        _vm = DataContext as CustomEmailWizardViewModel;
        if (_vm is null) return;
        _vm.PropertyChanging += OnVmChanging;
        _vm.PropertyChanged += OnVmChanged;
        // Refreshes the dots at once so they match the new view model without waiting for a change
        // event.
        UpdateStageDots();
    }

    // 단계(Step) 전환: 바꾸기 "앞에" 스테이지를 찍어 스냅샷 Image에 얹는다.
    // 크기는 스테이지가 렌더된 상태(Bounds>0)여야 나온다. 찍기 실패 시에는
    // 스냅샷을 숨기고 연출을 건너뛴다.
    private void OnVmChanging(object? sender, PropertyChangingEventArgs e)
    {
        if (e.PropertyName != nameof(CustomEmailWizardViewModel.Step)) return;
        if (ScreenSettings.ReduceMotion) return;
        var w = StepScroll.Bounds.Width;
        var h = StepScroll.Bounds.Height;
        // Before layout the stage has zero size, so no snapshot is taken and no cross-fade is set
        // up here.
        if (w < 1 || h < 1 || TopLevel.GetTopLevel(this) is not { } top) return;
        try
        {
            // 창의 RenderScaling으로 찍어 화면과 같은 px 해상도로 맞춘다.
            var scale = top.RenderScaling;
            // Example: a 400x300 stage at scale 1.5 gives a 600x450 pixel bitmap at 144 DPI, which
            // maps back to 400x300 logical units.
            var bmp = new RenderTargetBitmap(
                new PixelSize((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale)), new Vector(96 * scale, 96 * scale));
            bmp.Render(StepScroll);
            (StepSnapshot.Source as IDisposable)?.Dispose();
            StepSnapshot.Source = bmp;
            // 스냅샷을 스테이지와 같은 크기로 못 박는다.
            StepSnapshot.Width = w;
            StepSnapshot.Height = h;
            StepSnapshot.Opacity = 1;
            StepSnapshot.IsVisible = true;
        }
        catch (Exception ex)
        {
            Log.Debug("[마법사/단계] 화면 뜨기 실패 — 연출 건너뜀 kind={Kind} size={W}x{H}",
                ex.GetType().Name, w, h);
            // A hidden snapshot makes OnVmChanged skip CrossFadeStep, so the step switches without
            // animation.
            StepSnapshot.IsVisible = false;
        }
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CustomEmailWizardViewModel.CurrentStageIndex):
                UpdateStageDots();
                break;
            // When the snapshot is hidden (reduced motion, unmeasured stage or failed render), the
            // new stage simply appears.
            case nameof(CustomEmailWizardViewModel.Step):
                // 스냅샷이 떠 있으면 새 스테이지 위에서 걷어 낸다.
                if (StepSnapshot.IsVisible) CrossFadeStep();
                break;
            case nameof(CustomEmailWizardViewModel.ShowAppPasswordHelp):
                if (_vm?.ShowAppPasswordHelp == true) FadeIn(GmailHelpBody);
                break;
            case nameof(CustomEmailWizardViewModel.ShowAdvanced):
                if (_vm?.ShowAdvanced == true)
                {
                    FadeIn(GmailAdvBody);
                    FadeIn(OtherAdvBody);
                    FadeIn(DnsHelpBody);
                }
                break;
            case nameof(CustomEmailWizardViewModel.HasSelectedPreset):
                if (_vm?.HasSelectedPreset == true) FadeIn(PresetForm);
                break;
        }
    }

    private void UpdateStageDots()
    {
        // With no view model, stage 1 counts as current.
        var idx = _vm?.CurrentStageIndex ?? 1;
        foreach (var (dot, n) in new[] { (StageDot1, 1), (StageDot2, 2), (StageDot3, 3) })
        {
            // Example: idx 2 marks dots 1 and 2 "on" and only dot 2 "current".
            dot.Classes.Set("on", n <= idx);
            dot.Classes.Set("current", n == idx);
        }
    }

    // 1단계 프리셋 카드 열 수: PresetMinWidth/PresetSpacing 값으로 들어가는
    // 열을 헤아려 UniformGrid.Columns를 맞춘다.
    private void UpdatePresetColumns()
    {
        if (PresetGrid.ItemsPanelRoot is not UniformGrid grid) return;
        var available = PresetGrid.Bounds.Width - PresetSpacing;
        // A zero width before layout leaves the column count unchanged.
        if (available <= 0) return;
        // Example: width 500 gives available 488, then (488+12)/(150+12) ≈ 3.09, floored to 3
        // columns; narrow widths still get 1.
        var cols = Math.Max(1, (int)Math.Floor((available + PresetSpacing) / (PresetMinWidth + PresetSpacing)));
        if (grid.Columns != cols) grid.Columns = cols;
    }

    /// <summary>
    /// Ease-in-out cubic spline shared by the fade-in and the cross-fade.
    /// </summary>
    private static readonly Easing StepEase = new SplineEasing(new KeySpline(0.42, 0, 0.58, 1));
    private static readonly TimeSpan StepDuration = TimeSpan.FromSeconds(0.22);
    private static readonly TimeSpan RevealDuration = TimeSpan.FromSeconds(0.18);

    /// <summary>
    /// 도움말 영역 등 목표 요소 페이드인(RevealDuration, 스플라인 이징).
    /// 연출이 끝난 뒤 타이머가 Opacity 지정을 풀어 둔다.
    /// </summary>
    private void FadeIn(Control target)
    {
        if (ScreenSettings.ReduceMotion || TopLevel.GetTopLevel(this) is not { } top) return;
        target.Opacity = 0;
        TimeSpan? start = null;
        // Fires 80 ms after the nominal end and clears the local Opacity, so the value from styles
        // or bindings applies again.
        DispatcherTimer.RunOnce(() => target.ClearValue(OpacityProperty), RevealDuration + TimeSpan.FromMilliseconds(80));
        void Frame(TimeSpan t)
        {
            // Start comes from the first frame's timestamp, so progress counts from when frames
            // actually begin.
            var at = t - (start ??= t);
            var p = Math.Clamp(at.TotalMilliseconds / RevealDuration.TotalMilliseconds, 0, 1);
            target.Opacity = StepEase.Ease(p);
            if (p < 1) top.RequestAnimationFrame(Frame);
        }
        top.RequestAnimationFrame(Frame);
    }

    /// <summary>
    /// 단계 옮김 크로스페이드(StepDuration, 스플라인 이징): 새 스테이지는 0→1,
    /// 지난 스테이지 스냅샷은 1→0으로 걷힌다. 전환이 겹치면 마지막 것만 이어 가고,
    /// 끝나면 타이머가 스냅샷을 내린다.
    /// </summary>
    private void CrossFadeStep()
    {
        // Incrementing invalidates any earlier transition's frames and timer.
        var seq = ++_fadeSeq;
        if (TopLevel.GetTopLevel(this) is not { } top)
        {
            // Without a TopLevel no frames can run, so the snapshot is dropped at once.
            StepSnapshot.IsVisible = false;
            return;
        }
        StepScroll.Opacity = 0;
        TimeSpan? start = null;
        // Only the latest transition's timer hides the snapshot and restores full stage opacity.
        DispatcherTimer.RunOnce(
            () => { if (_fadeSeq == seq) { StepSnapshot.IsVisible = false; StepScroll.Opacity = 1; } },
            StepDuration + TimeSpan.FromMilliseconds(80));
        void Frame(TimeSpan t)
        {
            // Stops when a newer transition has started or the timer has already hidden the
            // snapshot.
            if (_fadeSeq != seq || !StepSnapshot.IsVisible) return;
            var at = t - (start ??= t);
            var p = Math.Clamp(at.TotalMilliseconds / StepDuration.TotalMilliseconds, 0, 1);
            StepScroll.Opacity = StepEase.Ease(p);
            // Both opacities add up to 1 on every frame, so the two layers trade places evenly.
            StepSnapshot.Opacity = 1 - StepEase.Ease(p);
            if (p < 1) top.RequestAnimationFrame(Frame);
        }
        top.RequestAnimationFrame(Frame);
    }
}
