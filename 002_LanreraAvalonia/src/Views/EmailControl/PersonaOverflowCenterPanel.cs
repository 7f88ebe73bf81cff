using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// Measures children with unconstrained height (so chips can wrap beyond the starter height), reports width
/// up to available width, and vertically centers each child so extra chip rows grow evenly above and below
/// the starter single row instead of hanging off the bottom.
/// </summary>
public sealed class PersonaOverflowCenterPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // Infinite height lets chips wrap to as many rows as they need.
        var childAvailable = new Size(availableSize.Width, double.PositiveInfinity);
        var maxW = 0.0;
        var maxH = 0.0;

        foreach (var child in Children)
        {
            child.Measure(childAvailable);
            maxW = Math.Max(maxW, child.DesiredSize.Width);
            maxH = Math.Max(maxH, child.DesiredSize.Height);
        }

        // Clamping the reported height to available keeps the parent sizing for the starter row
        // even when wrapped chips need more.
        return new Size(Math.Min(maxW, availableSize.Width), Math.Min(maxH, availableSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
        {
            // Each child gets at least the full final height; a taller child keeps its own height,
            // so the negative top offset splits the overflow evenly. Example: final 40, child 80
            // gives top -20.
            var h = Math.Max(child.DesiredSize.Height, finalSize.Height);
            child.Arrange(new Rect(0, (finalSize.Height - h) / 2, finalSize.Width, h));
        }

        return finalSize;
    }
}
