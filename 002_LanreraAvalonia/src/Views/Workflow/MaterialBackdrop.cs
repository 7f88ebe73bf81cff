using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// The frosted backdrop under the editor's floating panels (palette, data-node button, zoom
/// controls, validation summary). A plain stand-in for a live blur of the canvas: it paints the
/// theme's material brush, and <see cref="Refresh"/> repaints it after the canvas has drawn a new
/// frame.
/// </summary>
public class MaterialBackdrop : Border
{
    /// <summary>Repaints the backdrop for the canvas frame drawn behind it.</summary>
    public void Refresh() => InvalidateVisual();
}
