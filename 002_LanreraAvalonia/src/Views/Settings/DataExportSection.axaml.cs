using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Settings;

/// <summary>
/// Markup only; all bindings resolve against the inherited DataContext.
/// </summary>
public class DataExportSection : UserControl
{
    public DataExportSection()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
