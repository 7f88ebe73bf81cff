using System;
using System.Diagnostics;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Settings;

public partial class CustomEmailWizardView : UserControl
{
    /// <summary>
    /// Fades the given control in from fully transparent, frame by frame, along the step easing curve.
    /// </summary>
    private static void RevealContent(Control target)
    {
        var top = TopLevel.GetTopLevel(target);
        // Not attached to a window, so no frames will come; show the content at once instead of
        // leaving it invisible.
        if (top is null)
        {
            target.Opacity = 1;
            return;
        }

        // The clock starts on the first frame, not at the call, so time spent before the first
        // render doesn't eat into the fade.
        long? start = null;
        void OnFrame(TimeSpan _)
        {
            var elapsed = Stopwatch.GetElapsedTime(start ??= Stopwatch.GetTimestamp()).TotalSeconds;
            var t = elapsed / RevealDuration.TotalSeconds;
            if (t >= 1)
            {
                target.Opacity = 1;
            }
            else
            {
                target.Opacity = StepEase.Ease(t);
                top.RequestAnimationFrame(OnFrame);
            }
        }

        // Opacity is set to zero before the first frame so the control never flashes fully opaque.
        target.Opacity = 0;
        top.RequestAnimationFrame(OnFrame);
    }

    /// <summary>
    /// Crossfades the body (live content + a snapshot of the outgoing step), frame by frame, along the
    /// step easing curve. A newer fade makes this one stop.
    /// </summary>
    private void FadeStep(int seq)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
        {
            Finish();
            return;
        }

        long? start = null;
        void OnFrame(TimeSpan _)
        {
            // A newer FadeStep call has bumped _fadeSeq; this stale loop stops without touching
            // opacity the newer fade now owns.
            if (seq != _fadeSeq)
            {
                return;
            }

            var elapsed = Stopwatch.GetElapsedTime(start ??= Stopwatch.GetTimestamp()).TotalSeconds;
            var t = elapsed / StepDuration.TotalSeconds;
            if (t >= 1)
            {
                Finish();
                return;
            }

            var eased = StepEase.Ease(t);
            StepScroll.Opacity = eased;
            StepSnapshot.Opacity = 1 - eased;
            top.RequestAnimationFrame(OnFrame);
        }

        void Finish()
        {
            // Finish can run after a newer fade started; the check keeps it from hiding or
            // disposing that fade's snapshot.
            if (seq != _fadeSeq)
            {
                return;
            }

            StepScroll.Opacity = 1;
            StepSnapshot.IsVisible = false;
            (StepSnapshot.Source as IDisposable)?.Dispose(); // the snapshot owns a bitmap we no longer need
            StepSnapshot.Source = null;
        }

        top.RequestAnimationFrame(OnFrame);
    }
}
