using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Styling;

namespace Lanrera.Avalonia.Navigation;

public partial class MainSideRail
{
    /// <summary>Loads the rail and gives its three button kinds the templates built in code (NavButtonTemplate.Build and the two builders).</summary>
    public MainSideRail()
    {
        InitializeComponent();
        Styles.Add(TemplateStyle<RailNavButton>(scope => (Control)NavButtonTemplate.Build(new ScopeServices(scope))));
        Styles.Add(TemplateStyle<RailTintButton>(BuildTintButtonTemplate));
        Styles.Add(TemplateStyle<RailSettingsButton>(BuildSettingsButtonTemplate));
    }

    private static Style TemplateStyle<T>(Func<INameScope, Control> build) where T : Button
        => new(x => x.OfType<T>())
        {
            Setters = { new Setter(TemplateProperty, new FuncControlTemplate<T>((_, scope) => build(scope))) },
        };

    /// <summary>Hands the template's name scope to NavButtonTemplate.Build, which registers its parts there.</summary>
    private sealed class ScopeServices(INameScope scope) : IServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType == typeof(INameScope) ? scope : null;
    }
}
