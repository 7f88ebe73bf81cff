/*
 * Builds the drilldown view's visual pieces in code rather than markup: content presenters for
 * control templates, converter instances, and a data template for a row of link-style buttons. The
 * drilldown template produces a fresh horizontal panel each time it is applied. That panel and its
 * three buttons resolve every binding by property name against the current DataContext. The
 * context must therefore expose a ShowControls flag plus a command, a visibility flag and a label
 * text for each link.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lanrera.Avalonia.Converters;
using Lanrera.Avalonia.Views.Insights.Charts;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    private static Control CreateContentPresenter()
    {
        var presenter = new ContentPresenter();
        // A TemplateBinding only resolves inside a control template, where it mirrors the
        // templated control's Content.
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        return presenter;
    }

    private static Control CreatePaddedContentBorder()
    {
        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        // Template priority lets local values set on the border override this one-pixel vertical
        // padding.
        border.SetValue(Decorator.PaddingProperty, new Thickness(0, 1, 0, 1), BindingPriority.Template);

        var presenter = new ContentPresenter();
        border.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // Stretching lets the content fill the border's width instead of shrinking to its desired
        // size.
        presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        return border;
    }

    private static ArgbBrushConverter CreateArgbBrushConverter() => new ArgbBrushConverter();

    private static Charts.ArgbColorConverter CreateArgbColorConverter() => new Charts.ArgbColorConverter();

    private static IDataTemplate CreateDrilldownControlsTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateDrilldownControls());

    private static Control CreateDrilldownControls()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 4)
        };
        panel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowControls"));

        // The first link has no margin; the later links get a 12-pixel left gap.
        panel.Children.Add(CreateDrillLink("ShowAllCommand", "CanShowAll", "ShowAllText", null));
        panel.Children.Add(CreateDrillLink("ShowMoreCommand", "CanShowMore", "ShowMoreText", new Thickness(12, 0, 0, 0)));
        panel.Children.Add(CreateDrillLink("CollapseCommand", "CanCollapse", "CollapseText", new Thickness(12, 0, 0, 0)));
        return panel;
    }

    private static Button CreateDrillLink(string commandPath, string visibilityPath, string textPath, Thickness? margin)
    {
        var button = new Button();
        button.Classes.Add("drillLink");
        button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
        if (margin is { } value)
        {
            button.Margin = value;
        }
        button.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));

        var text = new TextBlock();
        button.Content = text;
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
        text.FontSize = 11;
        text.FontWeight = FontWeight.Medium;
        // A resource observable keeps the foreground updated if the brush resource is replaced
        // later.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("LanreraLinkBlueBrush"));
        return button;
    }
}
