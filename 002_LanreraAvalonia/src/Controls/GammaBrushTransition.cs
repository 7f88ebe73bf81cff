using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Lanrera.Avalonia.Controls;

/// <summary>
/// Transition for brush properties that blends two solid colours in linear light (gamma 2.2), so a fade
/// between light and dark colours does not dip through muddy mid-tones. Non-solid brushes switch at the end.
/// </summary>
public sealed class GammaBrushTransition : InterpolatingTransitionBase<IBrush?>
{
    private const double Gamma = 2.2;

    protected override IBrush? Interpolate(double progress, IBrush? from, IBrush? to)
    {
        if (from is not ISolidColorBrush a || to is not ISolidColorBrush b)
            return progress >= 1 ? to : from;

        static double Lin(byte c) => Math.Pow(c / 255.0, Gamma);
        static byte Enc(double l) => (byte)Math.Round(Math.Pow(Math.Clamp(l, 0, 1), 1 / Gamma) * 255);
        byte Mix(byte x, byte y) => Enc(Lin(x) + (Lin(y) - Lin(x)) * progress);

        var ca = a.Color; var cb = b.Color;
        var alpha = (byte)Math.Round(ca.A + (cb.A - ca.A) * progress);
        double opacity = a.Opacity + (b.Opacity - a.Opacity) * progress;
        return new ImmutableSolidColorBrush(Color.FromArgb(alpha, Mix(ca.R, cb.R), Mix(ca.G, cb.G), Mix(ca.B, cb.B)), opacity);
    }
}
