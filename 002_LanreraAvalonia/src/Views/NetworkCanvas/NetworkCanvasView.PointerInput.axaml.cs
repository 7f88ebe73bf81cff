/*
 * Handles pointer input for the network canvas: a press whose source is the control itself or the
 * Border named InfiniteCanvas clears the workspace selection, and wheel scrolling steps the view
 * model's zoom.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkCanvasView : UserControl
{
    public NetworkCanvasView()
    {
        InitializeComponent();
        PointerPressed += OnPointerPressed;
        PointerWheelChanged += OnPointerWheelChanged;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Clicking on empty canvas deselects all
        if (e.Source == this || e.Source is Border { Name: "InfiniteCanvas" })
        {
            Vm?.Workspace.ClearSelection();
        }
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Zoom with scroll wheel
        if (e.Delta.Y == 0)
            return;
        // Only the sign of Delta.Y counts, so each wheel event moves zoom by 0.1; scrolling up
        // from 2.95 gives 3.05, which the clamp cuts to 3.0.
        var zoomDelta = e.Delta.Y > 0 ? 0.1 : -0.1;
        if (DataContext is Lanrera.Windows.Views.NetworkCanvas.NetworkCanvasViewModel vm)
        {
            vm.Zoom = Math.Clamp(vm.Zoom + zoomDelta, 0.2, 3.0);
        }
    }
}
