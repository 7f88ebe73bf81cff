using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// Detail shows the full header fields; Compact shows a condensed form.
/// </summary>
public enum HeaderDetailsStyle
{
    Detail,

    Compact,
}
