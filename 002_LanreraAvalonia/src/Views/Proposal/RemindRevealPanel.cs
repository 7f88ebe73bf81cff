using System;
using Avalonia;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Proposal;

/// <summary>
/// A group that opens and closes by height: it reports its content's height times
/// <see cref="Reveal"/> (0 = closed, 1 = open) and clips the rest, so animating Reveal slides it.
/// </summary>
public class RemindRevealPanel : Panel
{
    public static readonly StyledProperty<double> RevealProperty =
        AvaloniaProperty.Register<RemindRevealPanel, double>(nameof(Reveal));

    static RemindRevealPanel()
    {
        AffectsMeasure<RemindRevealPanel>(RevealProperty);
        ClipToBoundsProperty.OverrideDefaultValue<RemindRevealPanel>(true);
    }

    public double Reveal
    {
        get => GetValue(RevealProperty);
        set => SetValue(RevealProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var full = base.MeasureOverride(availableSize.WithHeight(double.PositiveInfinity));
        return new Size(full.Width, full.Height * Math.Clamp(Reveal, 0, 1));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Children keep their full height and are clipped by the panel's bounds.
        foreach (var child in Children)
            child.Arrange(new Rect(0, 0, finalSize.Width, child.DesiredSize.Height));
        return finalSize;
    }
}

/// <summary>The vertical stack holding the reveal groups; their spacing feeds the popover's height pins.</summary>
public class RemindRevealStack : StackPanel
{
}
