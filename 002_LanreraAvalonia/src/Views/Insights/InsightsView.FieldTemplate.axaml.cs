/*
 * Builds the parts of a field-style ContentControl in code: a rounded background border beneath
 * the templated content, a tightly spaced vertical items panel, and an upper-case converter. The
 * border's brush and shadow come from resource observables, so they follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Lanrera.Avalonia.Views.Insights.Charts;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightsView : UserControl
{
    private static ToUpperCaseConverter CreateUpperCaseConverter()
    {
        return new ToUpperCaseConverter();
    }

    private static IControlTemplate CreateFieldTemplate()
    {
        return new FuncControlTemplate<ContentControl>((_, scope) =>
        {
            var panel = new Panel();

            var background = new Border
            {
                Name = "insFieldBg"
            };
            // Registering the name in the template's name scope lets lookups by "insFieldBg" find
            // this border.
            scope.Register("insFieldBg", background);
            // Template priority lets local values and style triggers still override these
            // settings.
            background.SetValue(Border.CornerRadiusProperty, new CornerRadius(6), BindingPriority.Template);
            // The resource observable pushes a new value whenever the resource changes, so the
            // brush follows theme switches.
            background.Bind(Border.BackgroundProperty, background.GetResourceObservable("LanreraControlBackgroundBrush"), BindingPriority.Template);
            background.Bind(Border.BoxShadowProperty, background.GetResourceObservable("LanreraMacFieldRingShadow"), BindingPriority.Template);
            // Adding the border first draws it beneath the presenter.
            panel.Children.Add(background);

            var presenter = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty)
            };
            panel.Children.Add(presenter);

            return panel;
        });
    }

    private static ITemplate<Panel?> CreateItemsPanel()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var stackPanel = new StackPanel();
            // The literal is a double because SpacingProperty holds a double.
            stackPanel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            return stackPanel;
        });
    }
}
