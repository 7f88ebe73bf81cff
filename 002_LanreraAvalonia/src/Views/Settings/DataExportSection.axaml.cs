/*
 * Avalonia user control whose constructor just loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Settings;

public partial class DataExportSection : UserControl
{
    public DataExportSection()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
