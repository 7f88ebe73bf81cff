using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationSheets : UserControl
{
    public OrganizationSheets()
    {
        InitializeComponent();
    }
}
