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
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        InviteEmailBox = nameScope != null ? nameScope.Find<TextBox>("InviteEmailBox") : null;
    }
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal global::Avalonia.Controls.TextBox InviteEmailBox;
}
