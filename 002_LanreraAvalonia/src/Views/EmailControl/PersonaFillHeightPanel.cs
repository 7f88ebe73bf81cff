using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// Measures children at their natural width and arranges each one over the full final rectangle,
/// so the panel fills whatever height its parent gives it.
/// </summary>
public sealed class PersonaFillHeightPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // When the height is unbounded, the panel's MinHeight is used as the starter height.
        var starterHeight = double.IsInfinity(availableSize.Height)
            ? MinHeight
            : availableSize.Height;

        // Children measure against the starter height, not infinity, so their wrapping matches one
        // fixed row height.
        var childAvailable = new Size(availableSize.Width, starterHeight);
        var maxW = 0.0;

        foreach (var child in Children)
        {
            child.Measure(childAvailable);
            maxW = Math.Max(maxW, child.DesiredSize.Width);
        }

        // Report width = natural chip-row width; height = 0 so the parent determines the panel's height.
        return new Size(maxW, 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
        {
            // Every child is stretched to the full final rectangle, whatever its measured height.
            child.Arrange(new Rect(finalSize));
        }

        return finalSize;
    }
}
