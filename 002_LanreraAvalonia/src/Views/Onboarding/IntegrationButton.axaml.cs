/*
 * A user control for a labelled button: when OnClick runs and the control is not disabled, it
 * tints a ring, fades the ring's opacity up and back down, and raises its own Click event. Each
 * click cancels the previous ripple through the shared _rippleCts, so only the newest animation
 * keeps running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;

namespace Lanrera.Avalonia.Views.Onboarding;

public partial class IntegrationButton : UserControl
{
    public static readonly StyledProperty<string> ButtonTextProperty =
        AvaloniaProperty.Register<IntegrationButton, string>(nameof(ButtonText), string.Empty);

    public static readonly StyledProperty<bool> IsDisabledProperty =
        AvaloniaProperty.Register<IntegrationButton, bool>(nameof(IsDisabled), false);

    public string ButtonText
    {
        get => GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }

    public bool IsDisabled
    {
        get => GetValue(IsDisabledProperty);
        set => SetValue(IsDisabledProperty, value);
    }

    /// <summary>
    /// Raised on a completed click. Suppressed while IsDisabled is true.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? Click;

    /// <summary>
    /// Holds the source for the latest ripple only; each click replaces it after cancelling the old
    /// one.
    /// </summary>
    private CancellationTokenSource? _rippleCts;

    public IntegrationButton()
    {
        InitializeComponent();
    }

    private void OnClick(object? sender, RoutedEventArgs e)
    {
        // Returning here skips both the ripple and the Click event.
        if (IsDisabled)
        {
            return;
        }

        // RunRippleAsync is not awaited, so subscribers run while the ripple is already animating.
        PlayRipple();
        Click?.Invoke(this, e);
    }

    private void PlayRipple()
    {
        // Cancel any in-flight ripple so rapid taps don't stack a pending
        // fade-out against a fresh opacity jump to 1.
        _rippleCts?.Cancel();
        var cts = new CancellationTokenSource();
        _rippleCts = cts;

        // The ring tint depends on whether the pointer is over Inner at click time; both colours
        // share alpha 0x33.
        var hovered = Inner.IsPointerOver;
        RippleRing.Background = new SolidColorBrush(hovered
            ? Color.FromArgb(0x33, 0x00, 0x88, 0xff)
            : Color.FromArgb(0x33, 0x8E, 0x8E, 0x93));

        _ = RunRippleAsync(cts.Token);
    }

    private async Task RunRippleAsync(CancellationToken ct)
    {
        try
        {
            // Starting from the current opacity lets a cancelled fade resume without a jump. The
            // full cycle is 100 ms rise, 100 ms hold and 300 ms fade, 500 ms in all.
            await Fade(RippleRing.Opacity, 1.0, 100).RunAsync(RippleRing, ct);
            await Task.Delay(100, ct);
            await Fade(1.0, 0.0, 300).RunAsync(RippleRing, ct);
        }
        catch (OperationCanceledException)
        {
            // A newer click superseded this animation — let it settle.
        }
    }

    /// <summary>
    /// FillMode.Forward keeps the final opacity after the animation ends, so the ring stays at 1
    /// during the hold and at 0 afterwards.
    /// </summary>
    private static Animation Fade(double from, double to, int ms) => new()
    {
        Duration = TimeSpan.FromMilliseconds(ms),
        Easing = new SplineEasing(new KeySpline(0, 0, 0.58, 1)),
        FillMode = FillMode.Forward,
        Children =
        {
            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(OpacityProperty, from) } },
            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(OpacityProperty, to) } },
        },
    };
}
