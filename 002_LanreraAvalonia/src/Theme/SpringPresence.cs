using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lanrera.Avalonia.Theme;

/// <summary>
/// Physical presenting/dismissing for an overlay panel, the decoupled counterpart of
/// <see cref="SpringReveal"/> (which animates an *inline* panel's layout via a height/transform
/// tweener). This is the SwiftUI analog of an overlay's present/dismiss spring: the panel goes
/// ```IsVisible=true``` immediately and its *motion* drives its hiding. Only the panel's own
/// temporary translation + opacity are spring-driven.
/// <list type="bullet">
/// <item>```Show``` -> ```IsVisible=true```, a freshly shown panel starts at its offscreen offset
///   with Opacity 0, then the spring moves the offset back to 0 and raises opacity to 1. A
///   superseded call does nothing further (the newer call wins by token).</item>
/// <item>```Hide``` -> the spring moves the panel toward its offscreen offset and fades it; once
///   its estimated settling time (<see cref="SwiftUISpring.Settling"/>) has elapsed the panel is
///   set to ```IsVisible=false``` and ```onHidden``` is called (to drop the scrim).
///   ```IsVisible=false``` is the single authority that removes the panel from hit testing.</item>
/// </list>
/// Each call captures a token, and the settle work item and every frame re-check it before acting.
/// </summary>
public static class SpringPresence
{
    private sealed class State
    {
        public int Seq; // per-control token: work item acting only if still the latest call
    }

    /// <summary>
    /// Keyed weakly by control, so the token state never keeps a closed panel alive and goes away
    /// with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, State> States = new();

    /// <summary>
    /// Present <paramref name="control"/> with <paramref name="spring"/>. The panel is made
    /// visible first (so hit testing / layout pick it up immediately), then its own
    /// <see cref="TranslateTransform.Y"/> + <see cref="Control.Opacity"/> spring back from
    /// the offscreen offset / 0 to 0 / 1. A re-present (or a <see cref="Hide"/>
    /// superseding it) owns the control and the superseded work item does nothing further.
    /// </summary>
    public static void Show(Control control, SwiftUISpring spring, double? travel = null, bool fromBottom = false) =>
        Run(control, spring, show: true, travel, onHidden: null, fromBottom);

    /// <summary>
    /// Dismiss <paramref name="control"/>: animate its <see cref="TranslateTransform.Y"/> +
    /// <see cref="Control.Opacity"/> toward the offscreen offset / 0, then, once the spring has settled,
    /// hide the panel via <see cref="Control.IsVisible"/> and call <paramref name="onHidden"/>
    /// (to drop its scrim). A <see cref="Show"/> that re-owns the control before
    /// settling wins by token -- ```onHidden``` does not run and the panel stays in its
    /// present state.
    /// </summary>
    public static void Hide(Control control, SwiftUISpring spring, double? travel = null, Action? onHidden = null, bool fromBottom = false) =>
        Run(control, spring, show: false, travel, onHidden, fromBottom);

    private static void Run(Control c, SwiftUISpring spring, bool show, double? travel, Action? onHidden, bool fromBottom)
    {
        var st = States.GetOrCreateValue(c);
        // Bumped before anything else, so any frame or settle timer still pending from an earlier
        // call on this control sees a stale token and stops.
        var seq = ++st.Seq;

        // re-own the element's translate transform; any other render transform is replaced
        // by a fresh translate.
        TranslateTransform? tt = c.RenderTransform as TranslateTransform;
        if (tt == null)
        {
            tt = new TranslateTransform();
            c.RenderTransform = tt;
        }

        var top = TopLevel.GetTopLevel(c);
        // Hiding an already hidden panel schedules no timer and no frames; onHidden runs
        // synchronously here.
        if (!show && !c.IsVisible)
        {
            // Already hidden: nothing left to animate; still honor a caller's own
            // scrim cleanup deterministically in one step.
            onHidden?.Invoke();
            return;
        }
        // Without a top level there is no frame pump, so the end state is applied at once.
        if (top == null)
        {
            // Headless/no-top-level fallback (matches SpringReveal.Animate's defensive path):
            // set the final state immediately, but still honor the post-hide callback.
            tt.Y = 0;
            c.Opacity = 1;
            c.IsVisible = show;
            if (!show) onHidden?.Invoke();
            return;
        }

        // Only a show from hidden starts offscreen. A show that interrupts a hide continues from
        // the current offset and opacity.
        var fresh = show && !c.IsVisible;
        if (fresh)
        {
            c.Opacity = 0;
            // The offscreen offset is unknown until the first frame, so the panel waits in place
            // at opacity 0; invisible, it cannot flash.
            tt.Y = 0;
        }

        c.IsVisible = true;
        // Captured from the live state, so a reversal mid-motion resumes where the panel is
        // instead of jumping.
        var fromY = tt.Y;
        var fromO = c.Opacity;
        // The offscreen distance is evaluated on the first frame (not here) so it comes from
        // the panel's arranged bounds. `travel` overrides the measured bounds+margin distance
        // when supplied.
        var dy = double.NaN;
        var start = Stopwatch.GetTimestamp();
        var waits = 0;
        var done = false;
        var seq0 = seq;

        void Settle()
        {
            // Both the timer and the last frame call this; done makes the second call a no-op.
            if (done || seq0 != st.Seq) return; // superseded: a newer Show/Hide already owns it
            done = true;
            // Offset and opacity are reset even on hide, so a later re-show starts from a neutral
            // state.
            tt.Y = 0;
            c.Opacity = 1;
            if (!show)
            {
                c.IsVisible = false;
                onHidden?.Invoke();
            }
        }

        // Backup in case frames stop arriving; the extra 120 ms lets the frame path normally
        // settle first.
        DispatcherTimer.RunOnce(Settle, spring.Settling + TimeSpan.FromMilliseconds(120));

        top.RequestAnimationFrame(Frame);
        return;

        void Frame(TimeSpan _)
        {
            if (done || seq0 != st.Seq) return;
            if (double.IsNaN(dy))
            {
                // resolve the offscreen distance from the panel's own current bounds + margin.
                // Without an explicit travel, wait up to a few frames for a real height.
                if (!travel.HasValue && c.Bounds.Height <= 0 && waits++ < 4)
                {
                    top.RequestAnimationFrame(Frame);
                    return;
                }
                // Offscreen is above the panel by default; `fromBottom` places it below instead.
                dy = fromBottom
                    ? travel ?? (c.Bounds.Height + c.Margin.Bottom)
                    : -(travel ?? (c.Bounds.Height + c.Margin.Top));
                if (fresh)
                {
                    fromY = dy;
                    // The clock restarts after any waiting frames, so the show plays in full. The
                    // settle timer keeps its original schedule.
                    start = Stopwatch.GetTimestamp();
                }
            }

            var t = Stopwatch.GetElapsedTime(start).TotalSeconds;
            var toTarget = show ? 0 : dy;
            var toO = show ? 1.0 : 0.0;

            // Also ends the animation through Settle, so the frame path and the timer share one
            // end state.
            if (t >= spring.Settling.TotalSeconds)
            {
                Settle();
                return;
            }

            var v = spring.Value(t);
            // The spring value can exceed 1, so the offset briefly overshoots the target; only
            // opacity is clamped.
            tt.Y = fromY + (toTarget - fromY) * v;
            c.Opacity = Math.Clamp(fromO + (toO - fromO) * v, 0, 1);
            top.RequestAnimationFrame(Frame);
        }
    }
}
