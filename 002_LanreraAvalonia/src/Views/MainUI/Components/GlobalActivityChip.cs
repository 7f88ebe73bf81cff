/*
 * Shows a small tinted pill beside the window's title-bar inset, only while the activity state
 * calls for one. On load it subscribes to `ActivityAxes` and refreshes. Each change is marshalled
 * to the UI thread, turned into an `ActivityChipDisplay` by `ActivityChip.Decide`, then passed to
 * `Apply`. `Apply` either updates the current pill's text or fades the old pill out and springs a
 * new one in. Both directions run through one frame-driven animation guarded by a per-pill
 * sequence number. `LabelRow`, a separate row model, raises change notification only for
 * `IsSelected`.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.Components;

/// <summary>観測軸が状態を持ったときだけ現れる、ガラスの小さな吹き出し。常設要素ではない。</summary>
public partial class GlobalActivityChip : UserControl
{
    /// <summary>
    /// Holds the pills. While a change is animating, the outgoing pill and the incoming one sit
    /// here together, because removal waits for the exit animation.
    /// </summary>
    private readonly Panel _host;
    private Pill? _current;
    /// <summary>
    /// Kind of the last applied display, even when it is Nothing and no pill exists. `Apply`
    /// compares against it to decide between update and replace.
    /// </summary>
    private ActivityChipKind _kind;
    /// <summary>
    /// Handle returned by `ActivityAxes.Watch`. Disposing it ends the subscription.
    /// </summary>
    private IDisposable? _axisWatch;

    private const double AccessoryGap = 9;
    private const double LeadingPadding = 12;

    private static readonly SwiftUISpring PillSpring = new(0.32, 0.82);

    public GlobalActivityChip()
    {
        InitializeComponent();
        _host = PillHost;
        ApplyTitleBand();

        // Refreshing right after subscribing shows the current state without waiting for the first
        // change.
        Loaded += (_, _) => { SubscribeAxes(); Refresh(); };
        Unloaded += (_, _) =>
        {
            UnsubscribeAxes();
            _current?.StopPulse();
            _current = null;
            _kind = ActivityChipKind.Nothing;
            // Drops every pill, including any still fading out.
            _host.Children.Clear();
        };
    }

    private void ApplyTitleBand()
    {
        var bar = WindowTitleBar.Current;
        _host.Height = bar.TitleStripHeight;
        // The left margin adds both constants to the title bar's inset. For example, an inset of
        // 70 gives 70 + 9 + 12 = 91.
        _host.Margin = new Thickness(bar.LeadingInset + AccessoryGap + LeadingPadding, 0, 0, 0);
    }

    /// <summary>状態は自分では持たない。<see cref="ActivityAxes"/> の成分が変わったときだけ再評価して知らされる。</summary>
    private void SubscribeAxes()
    {
        // Disposing any earlier watch first keeps a second Loaded from stacking subscriptions.
        _axisWatch?.Dispose();
        _axisWatch = ActivityAxes.Watch(() => OnAxisChangedSimple());
    }

    private void UnsubscribeAxes()
    {
        _axisWatch?.Dispose();
        _axisWatch = null;
    }

    private void OnAxisChangedSimple()
    {
        // `Refresh` touches controls, so a callback arriving off the UI thread is posted there
        // instead of run inline.
        if (Dispatcher.UIThread.CheckAccess()) Refresh();
        else Dispatcher.UIThread.Post(Refresh);
    }

    private void Refresh() => Apply(ActivityChip.Decide(ActivityAxes.Current, InsightLocalizer.L));

    private void Apply(ActivityChipDisplay d)
    {
        // The same kind keeps the existing pill with no re-entry animation. Only text and tooltip
        // change, not icon, tint or pulsing.
        if (d.Kind == _kind && _current != null)
        {
            if (d.Kind != ActivityChipKind.Nothing) _current.Update(d);
            return;
        }

        // A different kind dismisses the old pill, which stays in the host until its exit
        // finishes, while the new one is added beside it.
        if (_current is { } old) Dismiss(old);
        _current = null;
        _kind = d.Kind;
        if (d.Kind == ActivityChipKind.Nothing) return;

        var pill = new Pill(d);
        _host.Children.Add(pill.Root);
        _current = pill;
        Present(pill);
    }

    private void Present(Pill pill)
    {
        // Entry starts from the same opacity 0 and scale 0.6 that a dismissal ends on.
        pill.Root.Opacity = 0;
        pill.Scale.ScaleX = pill.Scale.ScaleY = 0.6;
        Animate(pill, show: true);
        if (pill.Pulsing) pill.StartPulse();
    }

    private void Dismiss(Pill pill)
    {
        // 退場中に走らせ続けない。StopPulse が呼ばれるのは <see cref="Apply"/> と Unloaded の分岐の両方の経路。
        pill.StopPulse();
        Animate(pill, show: false, onDone: () => _host.Children.Remove(pill.Root));
    }

    private void Animate(Pill pill, bool show, Action? onDone = null)
    {
        // Bumping `Seq` makes any earlier animation on this pill stop at its next frame, and turns
        // its `Finish` into a no-op.
        var seq = ++pill.Seq;
        double toO = show ? 1 : 0, toS = show ? 1 : 0.6;
        // Starting from the current values lets a reversed or interrupted animation continue from
        // where the pill is.
        double fromO = pill.Root.Opacity, fromS = pill.Scale.ScaleX;
        var done = false;

        void Finish()
        {
            if (done || seq != pill.Seq) return;
            done = true;
            pill.Root.Opacity = toO;
            pill.Scale.ScaleX = pill.Scale.ScaleY = toS;
            onDone?.Invoke();
        }

        var top = TopLevel.GetTopLevel(this);
        // Without a top level no frames arrive, so the end state and `onDone` are applied at once.
        if (top is null) { Finish(); return; }

        // 呼び出し側の onDone（退場後の除去）が必ず呼ばれるよう付けた保険の時限。
        DispatcherTimer.RunOnce(Finish, PillSpring.Settling + TimeSpan.FromMilliseconds(120));
        // Progress comes from elapsed wall time, not frame count, so the frame rate does not
        // change the duration.
        var start = Stopwatch.GetTimestamp();

        void Frame(TimeSpan _)
        {
            if (done || seq != pill.Seq) return;
            var t = Stopwatch.GetElapsedTime(start).TotalSeconds;
            if (t >= PillSpring.Settling.TotalSeconds) { Finish(); return; }
            var p = PillSpring.Value(t);
            // Opacity is clamped to 0–1 because `p` is not bounded here. Scale is left unclamped.
            pill.Root.Opacity = Math.Clamp(fromO + (toO - fromO) * p, 0, 1);
            var s = fromS + (toS - fromS) * p;
            pill.Scale.ScaleX = pill.Scale.ScaleY = s;
            // Each frame schedules the next one. The loop ends once the settling time passes or
            // `done`/`Seq` changes.
            top.RequestAnimationFrame(Frame);
        }
        top.RequestAnimationFrame(Frame);
    }

    private sealed class Pill
    {
        public readonly Panel Root;
        /// <summary>
        /// Used as the root's render transform, with its origin at the left edge and mid-height, so
        /// the pill grows out of its leading side.
        /// </summary>
        public readonly ScaleTransform Scale = new(1, 1);
        public readonly bool Pulsing;
        public int Seq;

        private readonly TextBlock _text;
        private readonly SymbolIcon _icon;
        private CancellationTokenSource? _pulse;

        public Pill(ActivityChipDisplay d)
        {
            // Fixed at construction. A later `Update` with a different `Pulsing` value has no
            // effect on this pill.
            Pulsing = d.Pulsing;

            // ガラス面。
            var tint = new Border
            {
                [!Border.BackgroundProperty] = new DynamicResourceExtension(d.TintKey),
                CornerRadius = new CornerRadius(999),
                Opacity = 0.12,
            };
            // Border and fill share the tint key but at different opacities, 0.22 and 0.12, so the
            // edge reads slightly stronger.
            var edge = new Border
            {
                [!Border.BorderBrushProperty] = new DynamicResourceExtension(d.TintKey),
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(999),
                Opacity = 0.22,
            };

            _icon = new SymbolIcon
            {
                Symbol = d.Symbol,
                PointSize = 10,
                Weight = SymbolWeight.Semibold,
                FallbackSize = 12,
                [!SymbolIcon.BrushProperty] = new DynamicResourceExtension(d.TintKey),
                VerticalAlignment = VerticalAlignment.Center,
            };
            _text = new TextBlock
            {
                Text = d.Text,
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraSystemSecondaryLabelBrush"),
                LineHeight = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Margin = new Thickness(9, 3, 9, 3),
                Children = { _icon, _text },
            };

            Root = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = Scale,
                RenderTransformOrigin = new RelativePoint(0, 0.5, RelativeUnit.Relative),
                // 背景なしのパネルは当たり判定が無い。透明背景にしてホバー用に備える。
                Background = Brushes.Transparent,
                Children = { tint, edge, row },
            };
            ToolTip.SetTip(Root, d.Text);
        }

        public void Update(ActivityChipDisplay d)
        {
            _text.Text = d.Text;
            ToolTip.SetTip(Root, d.Text);
        }

        /// <summary>opacity 1.0⇄0.4 を autoreverses で無限に繰り返す。</summary>
        public void StartPulse()
        {
            // A pulse already running is left alone rather than started twice.
            if (_pulse != null) return;
            _pulse = new CancellationTokenSource();
            var animation = new global::Avalonia.Animation.Animation
            {
                Duration = TimeSpan.FromSeconds(0.75),
                IterationCount = IterationCount.Infinite,
                PlaybackDirection = PlaybackDirection.Alternate, // autoreverses
                Easing = new SplineEasing(new KeySpline(0.42, 0, 0.58, 1)), // easeInOut
                Children =
                {
                    new KeyFrame { Cue = new Cue(0), Setters = { new Setter(Visual.OpacityProperty, 1.0) } },
                    new KeyFrame { Cue = new Cue(1), Setters = { new Setter(Visual.OpacityProperty, 0.4) } },
                },
            };
            // StopPulse で止められるよう自前のトークンを渡す。
            animation.RunAsync(_icon, _pulse.Token).ContinueWith(static t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public void StopPulse()
        {
            if (_pulse == null) return;
            _pulse.Cancel();
            _pulse.Dispose();
            _pulse = null;
            // Puts the icon back at full opacity whatever value the pulse had reached when
            // cancelled.
            _icon.Opacity = 1;
        }
    }
}

/// <summary>
/// Row model whose name and swatch are set once at initialization. Only `IsSelected` changes
/// afterwards and notifies.
/// </summary>
public sealed class LabelRow : INotifyPropertyChanged
{
    public string Name { get; init; } = string.Empty;
    public IBrush? SwatchBrush { get; init; }
    public bool HasSwatch { get; init; }

    private bool _isSelected;

    /// <summary>現在値。<see cref="PropertyChanged"/> を立てる。</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value raises no event.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
