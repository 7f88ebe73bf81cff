using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Lanrera.Avalonia.Views.Tour;

/// <summary>
/// A borderless, transparent window owned by the host window that draws the tour's dimming (the
/// full area less the highlighted cutout) above the host and below the card popup.
/// </summary>
public sealed class TourDimWindow : Window
{
    private readonly Window _owner;
    private readonly Path _path = new() { IsHitTestVisible = false };

    public TourDimWindow(Window owner)
    {
        _owner = owner;
        WindowDecorations = WindowDecorations.None;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        CanResize = false;
        IsHitTestVisible = false;
        Content = _path;
    }

    /// <summary>The visual whose opacity follows the overlay's.</summary>
    public Visual DimVisual => _path;

    public IBrush? DimFill
    {
        get => _path.Fill;
        set => _path.Fill = value;
    }

    public Geometry? DimGeometry
    {
        get => _path.Data;
        set => _path.Data = value;
    }

    public void ShowDim() => Show(_owner);

    /// <summary>Places the window over the overlay control's area on screen.</summary>
    public void SyncBounds(Control overlay)
    {
        if (TopLevel.GetTopLevel(overlay) is null) return;
        Position = overlay.PointToScreen(new Point(0, 0));
        Width = overlay.Bounds.Width;
        Height = overlay.Bounds.Height;
    }

    /// <summary>Keeps the window under the card's popup window: the card's host is activated above it.</summary>
    public void PlaceBelow(TopLevel? cardHost)
    {
        if (cardHost is Window card) card.Activate();
    }

    public void Destroy() => Close();
}
