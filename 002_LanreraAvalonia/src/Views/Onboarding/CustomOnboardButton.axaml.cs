using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Onboarding;

/// <summary>
/// Onboarding pill button (180x60) with a ripple ring that fades in and out on click.
/// </summary>
public partial class CustomOnboardButton : UserControl
{
    // Ripple opacity = RippleOpacityAt(elapsed):
    //   0-0.5s : fade in
    //   0.4-0.9s: fade out (100ms overlap with the fade-in)
    internal const double RippleSeconds = 0.9;

    private readonly Transitions _rippleTransitions;

    public CustomOnboardButton()
    {
        // One instance is built here and reused by every PlayRipple call.
        _rippleTransitions =
        [
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromSeconds(RippleSeconds),
                Easing = new RippleCurveEasing(),
            },
        ];

        InitializeComponent();

        // Mirror the inner button's hover state onto the ripple ring.
        Inner.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsPointerOverProperty)
                RippleRing.Classes.Set("hover", Inner.IsPointerOver);
        };
    }

    public static readonly StyledProperty<string> ButtonTextProperty =
        AvaloniaProperty.Register<CustomOnboardButton, string>(nameof(ButtonText), string.Empty);

    public string ButtonText
    {
        get => GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }

    public event EventHandler<RoutedEventArgs>? Click;

    // Fade-in 0-0.5s, fade-out 0.4-0.9s, opacity range [0,1].
    internal static double RippleOpacityAt(double t)
    {
        // Inputs outside [0,1] are pinned, so the spline is only evaluated inside its range.
        static double E(double x) => x <= 0 ? 0 : x >= 1 ? 1 : s_easeOut.Ease(x);
        // The two phases overlap between 0.4s and 0.5s, so the peak stays just under 1. t=0 gives
        // 0 and t=0.9 gives E(1.8) - E(1) = 0.
        return Math.Clamp(E(t / 0.5) - E((t - 0.4) / 0.5), 0, 1);
    }

    private static readonly SplineEasing s_easeOut =
        new(new KeySpline(0, 0, 0.58, 1));

    // Maps the 1 -> 0 opacity transition onto the ripple curve.
    private sealed class RippleCurveEasing : Easing
    {
        /// <summary>
        /// A 1 -&gt; 0 transition yields 1 - Ease(p). Returning 1 - opacity makes the shown opacity
        /// equal RippleOpacityAt(p * 0.9s).
        /// </summary>
        public override double Ease(double progress)
            => 1 - RippleOpacityAt(progress * RippleSeconds);
    }

    private void OnClick(object? sender, RoutedEventArgs e)
    {
        PlayRipple();
        // Handlers receive this control as sender, not the inner button, and the ripple has
        // already started.
        Click?.Invoke(this, e);
    }

    // Setting the same opacity again doesn't retrigger the transition — drop
    // the Transitions collection, snap to full opacity, then reapply with opacity 0.
    private void PlayRipple()
    {
        // Dropping the transitions first makes the snap to 1 immediate. Without this, the jump
        // would animate, and a repeat click would not restart the ripple.
        RippleRing.Transitions = null;
        RippleRing.Opacity = 1;
        RippleRing.Transitions = _rippleTransitions;
        RippleRing.Opacity = 0;
    }
}
