/*
 * Fills a top-level window's surface with a single color.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Lanrera.Avalonia.Platform;

public interface IWindowSurfaceFill
{
    void Apply(TopLevel window, Color color);
}
