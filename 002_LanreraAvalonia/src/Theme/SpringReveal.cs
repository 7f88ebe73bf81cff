using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lanrera.Avalonia.Theme;

/// <summary>
/// SpringReveal: SwiftUI's <c>.animation(.snappy, value:)</c> modifier analog.
/// Attach to a Control to animate it on any transition of its <see cref="IsOpenProperty"/>
/// attached property: height + opacity (+ optional move) driven by the spring.
///
/// The tween runs off <c>TopLevel.RequestAnimationFrame</c> ticks, with a timer that
/// settles the final state if the frames stop arriving. </summary>
public static class SpringReveal
{
    private sealed class Seq
    {
        public int N; // per-control token: a newer animation supersedes an in-flight one
    }

    /// <summary>
    /// Weak table: per-control tokens disappear with their controls.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Seq> Seqs = new();
    /// <summary>
    /// Control points of the common CSS ease-in-out curve.
    /// </summary>
    private static readonly SplineEasing EaseInOut = new(new KeySpline(0.42, 0, 0.58, 1));

    public static readonly AttachedProperty<bool> IsOpenProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsOpen", typeof(SpringReveal));

    public static readonly AttachedProperty<double> ResponseProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("Response", typeof(SpringReveal), 0.22);

    public static readonly AttachedProperty<double> DampingFractionProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("DampingFraction", typeof(SpringReveal), 0.9);

    /// <summary>&gt; 0 replaces the spring's own pacing with a plain ease-in-out tween of this
    /// duration (seconds). 0 keeps the spring's own motion.</summary>
    public static readonly AttachedProperty<double> EaseSecondsProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("EaseSeconds", typeof(SpringReveal), 0.0);

    /// <summary>Opt-in vertical travel: the attached element translates from its full height above
    /// to its resting position (clipping stays off while it moves), while the height
    /// spring still owns the layout.</summary>
    public static readonly AttachedProperty<bool> MoveFromTopProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("MoveFromTop", typeof(SpringReveal));

    public static bool GetIsOpen(Control c) => c.GetValue(IsOpenProperty);
    public static void SetIsOpen(Control c, bool v) => c.SetValue(IsOpenProperty, v);
    public static double GetResponse(Control c) => c.GetValue(ResponseProperty);
    public static void SetResponse(Control c, double v) => c.SetValue(ResponseProperty, v);
    public static double GetDampingFraction(Control c) => c.GetValue(DampingFractionProperty);
    public static void SetDampingFraction(Control c, double v) => c.SetValue(DampingFractionProperty, v);
    public static double GetEaseSeconds(Control c) => c.GetValue(EaseSecondsProperty);
    public static void SetEaseSeconds(Control c, double v) => c.SetValue(EaseSecondsProperty, v);
    public static bool GetMoveFromTop(Control c) => c.GetValue(MoveFromTopProperty);
    public static void SetMoveFromTop(Control c, bool v) => c.SetValue(MoveFromTopProperty, v);

    static SpringReveal()
    {
        // Registered once for every Control, so any IsOpen change, including one set in markup,
        // starts an animation.
        IsOpenProperty.Changed.AddClassHandler<Control>((c, e) => Animate(c, e.GetNewValue<bool>()));
    }

    private static void Animate(Control c, bool open)
    {
        var seq = Seqs.GetOrCreateValue(c);
        // A newer animation on the same control makes older frames and timers return without
        // touching it.
        var my = ++seq.N;
        var top = TopLevel.GetTopLevel(c);
        // A control that is detached or not loaded cannot receive frames, so its end state is
        // applied directly.
        if (top == null || !c.IsAttachedToVisualTree())
        {
            c.IsVisible = open;
            c.Opacity = 1;
            c.MaxHeight = double.PositiveInfinity;
            return;
        }

        var spring = new SwiftUISpring(GetResponse(c), GetDampingFraction(c));
        var easeSeconds = GetEaseSeconds(c);
        // This duration drives both the frame cutoff and the settle timer.
        var total = easeSeconds > 0 ? easeSeconds : spring.Settling.TotalSeconds;
        var relocate = GetMoveFromTop(c);

        var wasVisible = c.IsVisible;
        // Clipping hides content beyond the shrinking MaxHeight. It is off while relocating so the
        // translated content is not cut away.
        c.ClipToBounds = !relocate;
        c.IsVisible = true;
        // fromO stays current so a reversal continues from how far the element already traveled;
        // an element that was not visible starts from 0.
        var fromO = wasVisible ? c.Opacity : 0.0;

        // measure the target height while un-constrained
        double fromH, toH;
        var toO = open ? 1.0 : 0.0;
        if (open)
        {
            // Reopening a visible element grows from its current height rather than from 0.
            fromH = wasVisible ? c.Bounds.Height : 0;
            // MaxHeight is lifted before measuring; otherwise the natural height would be capped
            // by the previous animation's limit.
            c.MaxHeight = double.PositiveInfinity;
            // Width falls back to the parent's width, then to unbounded. Height is unbounded so
            // DesiredSize reports the full content height.
            c.Measure(new Size(c.Bounds.Width > 0 ? c.Bounds.Width : (c.Parent as Control)?.Bounds.Width ?? double.PositiveInfinity,
                              double.PositiveInfinity));
            toH = c.DesiredSize.Height;
        }
        else
        {
            fromH = c.Bounds.Height;
            toH = 0;
        }

        // Pins the layout to the start height before the first frame, avoiding a one-frame jump to
        // full size.
        c.MaxHeight = fromH;
        c.Opacity = fromO;

        TranslateTransform? move = null;
        // Distance traveled equals the fully open height in both directions.
        var e = open ? toH : fromH;
        if (relocate)
        {
            move = c.RenderTransform as TranslateTransform ?? new TranslateTransform();
            c.RenderTransform = move;
            // Only a fresh open starts a full height above. A reversal keeps the current Y.
            if (open && !wasVisible)
                move.Y = -e;
        }

        var fromY = move?.Y ?? 0;
        var toY = open ? 0 : -e;

        var start = Stopwatch.GetTimestamp();

        // A guaranteed settle independent of the frame pump: if animation frames stop arriving,
        // the timer still snaps the element to its end state.
        var done = false;

        void Settle()
        {
            if (done || my != seq.N) return;
            done = true; // settle: exact final values
            // An unbounded MaxHeight hands sizing back to layout. Opacity 1 on close is harmless
            // because the element is hidden just below.
            c.MaxHeight = double.PositiveInfinity;
            c.Opacity = 1;
            c.ClipToBounds = false;
            if (move != null) move.Y = 0;
            // Visibility flips only after the hierarchy has fully converged.
            c.IsVisible = open;
        }

        // 50 ms of slack lets the frame path reach Settle first when frames are flowing.
        DispatcherTimer.RunOnce(Settle, TimeSpan.FromSeconds(total) + TimeSpan.FromMilliseconds(50));

        top.RequestAnimationFrame(Frame);
        return;

        // easeSeconds > 0 paces the tween with a plain ease-in-out over that duration;
        // otherwise the spring's own value drives it.
        double EaseT(double t) => easeSeconds > 0 ? EaseInOut.Ease(Math.Clamp(t / easeSeconds, 0, 1)) : spring.Value(t);

        void Frame(TimeSpan _)
        {
            if (done || my != seq.N) return;
            var t = Stopwatch.GetElapsedTime(start).TotalSeconds;
            if (t >= total)
            {
                Settle();
                return;
            }
            var v = EaseT(t);
            // Overshoot past 1 would make the height negative on close: 100 + (0 - 100) * 1.02 =
            // -2, clamped to 0.
            c.MaxHeight = Math.Max(0, fromH + (toH - fromH) * v);
            c.Opacity = Math.Clamp(fromO + (toO - fromO) * v, 0, 1);
            if (move != null) move.Y = fromY + (toY - fromY) * v;
            top.RequestAnimationFrame(Frame);
        }
    }

    /// <summary>
    /// A top level alone is not enough; IsLoaded also has to be true.
    /// </summary>
    private static bool IsAttachedToVisualTree(this Control c) =>
        TopLevel.GetTopLevel(c) != null && c.IsLoaded;
}
