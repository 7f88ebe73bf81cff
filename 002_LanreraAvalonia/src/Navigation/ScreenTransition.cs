using Avalonia.Animation;
using Avalonia.Animation.Easings;

namespace Lanrera.Avalonia.Navigation;

/// <summary>Page transition of the root screens: a short cross-fade between the old and the new screen.</summary>
public sealed class ScreenTransition : IPageTransition
{
    private readonly CrossFade _fade = new(TimeSpan.FromMilliseconds(200))
    {
        FadeInEasing = new CubicEaseOut(),
        FadeOutEasing = new CubicEaseIn(),
    };

    public Task Start(global::Avalonia.Visual? from, global::Avalonia.Visual? to, bool forward, CancellationToken cancellationToken)
        => ((IPageTransition)_fade).Start(from, to, forward, cancellationToken);
}
