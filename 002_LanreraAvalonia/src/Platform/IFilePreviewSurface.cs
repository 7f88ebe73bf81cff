/*
 * Returns a preview control for a file path, or null when none is made.
 */
using Avalonia.Controls;

namespace Lanrera.Avalonia.Platform;

public interface IFilePreviewSurface
{
    Control? TryCreate(string path);
}
