/*
 * Builds this card's whole visual tree in code instead of XAML, registers its styles and resources
 * first, and then binds every part to data-context properties such as Title, Blocks and AiComment.
 * BuildLayout does the building, and it relies on AddCardStyles and CreateCardResources having
 * filled Styles and Resources before any child exists. Theme-dependent colours, shadows and icons
 * go through BindResource, so they follow resource changes rather than being read once. Each item
 * in Blocks is turned into a view by the data template that matches its runtime type.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Insights.Charts;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>Карточка блока инсайтов: заголовок, рендер блоков.</summary>
public partial class InsightSectionCardView : UserControl
{
    /// <summary>
    /// Must run once, before the control is shown. It replaces Content, Styles, Resources and the
    /// name scope, so a second call would stack duplicate styles onto the control.
    /// </summary>
    private void BuildLayout()
    {
        var nameScope = new NameScope();

        // Switched off so the card shadow and the hairline, which extends 0.25 outside the card,
        // are not cut off at the control's edge.
        ClipToBounds = false;
        AddCardStyles();
        Resources = CreateCardResources();

        // A Panel draws its children in order, so the hairline added at the end is painted on top
        // of the card and shares its bounds.
        var root = new Panel();
        Content = root;

        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20),
        };
        BindResource(card, Border.BackgroundProperty, "LanreraControlBackgroundBrush");
        BindResource(card, Border.BoxShadowProperty, "LanreraInsightCardShadow");
        root.Children.Add(card);

        var body = new StackPanel();
        card.Child = body;

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            LineHeight = 19,
        };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
        BindResource(title, TextBlock.ForegroundProperty, "LanreraSystemLabelBrush");
        // The card's own details button ("details N") opens its section's drilldown; only a card that has one shows it.
        var header = new DockPanel();
        // DrilldownCommand supplies the command, but visibility is keyed on OnDrilldown being
        // non-null. The button is docked right and added before the title, so the title, as the
        // last DockPanel child, fills whatever width remains.
        var drilldown = new Button { VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(drilldown, Dock.Right);
        drilldown.Bind(ContentControl.ContentProperty, new ReflectionBinding("DrilldownLabel"));
        drilldown.Bind(Button.CommandProperty, new ReflectionBinding("DrilldownCommand"));
        drilldown.Bind(Visual.IsVisibleProperty, new ReflectionBinding("OnDrilldown") { Converter = ObjectConverters.IsNotNull });
        header.Children.Add(drilldown);
        header.Children.Add(title);
        body.Children.Add(header);

        var accentLine = new Border
        {
            Height = 2,
            Margin = new Thickness(0, 6, 0, 12),
        };
        BindResource(accentLine, Border.BackgroundProperty, "InsAccentGradientBrush");
        body.Children.Add(accentLine);

        // Clipping is off here too, so block views that draw past the list's bounds stay visible.
        var blocks = new ItemsControl
        {
            ClipToBounds = false,
        };
        blocks.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Blocks"));
        // The ItemsControl uses the first template whose type matches an item, subclasses
        // included. If any block type here derives from another, the base type must stay listed
        // after it, or the subtype never gets its own view.
        blocks.DataTemplates.Add(new FuncDataTemplate<RowBlock>((_, _) => BuildRowBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<LinesBlock>((_, _) => BuildLinesBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<TableBlock>((_, _) => BuildTableBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<StackBarBlock>((_, _) => BuildStackBarBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<DividerBlock>((_, _) => BuildDividerRow()));
        blocks.DataTemplates.Add(new FuncDataTemplate<SpacerBlock>((_, _) => BuildSpacerRow()));
        blocks.DataTemplates.Add(new FuncDataTemplate<ColumnsBlock>((_, _) => BuildColumnsRow()));
        blocks.DataTemplates.Add(new FuncDataTemplate<CellsBlock>((_, _) => BuildSectionCard()));
        blocks.DataTemplates.Add(new FuncDataTemplate<PersonRowBlock>((_, _) => BuildPersonRowBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<TintedBlock>((_, _) => BuildColumnsCard()));
        // InlineBarBlock and BarBlock deliberately share one row view.
        blocks.DataTemplates.Add(new FuncDataTemplate<InlineBarBlock>((_, _) => BuildBarRow()));
        blocks.DataTemplates.Add(new FuncDataTemplate<BarBlock>((_, _) => BuildBarRow()));
        blocks.DataTemplates.Add(new FuncDataTemplate<VBarsBlock>((_, _) => BuildVBarsBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<GridTableBlock>((_, _) => BuildGridTableBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<ToolListBlock>((_, _) => BuildToolListBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<PillBlock>((_, _) => BuildPillBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<DonutBlock>((_, _) => BuildDonutBlockView()));
        blocks.DataTemplates.Add(new FuncDataTemplate<HeadlineBlock>((_, _) => BuildHeadlineBlockView()));
        body.Children.Add(blocks);

        var aiPanel = new Border
        {
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        // The whole comment panel collapses when AiComment is null or empty, so its header never
        // shows on its own.
        aiPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("AiComment")
        {
            Converter = StringConverters.IsNotNullOrEmpty,
        });

        // Background and border use separate brush instances because each brush carries a single
        // Opacity. Both take their colour from the same resource, at 4% and 15% opacity.
        var aiBackground = new SolidColorBrush { Opacity = 0.04 };
        BindResource(aiBackground, SolidColorBrush.ColorProperty, "LanreraSemanticAccent");
        aiPanel.Background = aiBackground;

        var aiBorderBrush = new SolidColorBrush { Opacity = 0.15 };
        BindResource(aiBorderBrush, SolidColorBrush.ColorProperty, "LanreraSemanticAccent");
        aiPanel.BorderBrush = aiBorderBrush;
        body.Children.Add(aiPanel);

        var aiBody = new StackPanel();
        aiPanel.Child = aiBody;

        var aiHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
        };
        aiBody.Children.Add(aiHeader);

        var aiIcon = new LanreraIcon
        {
            Size = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(aiIcon, LanreraIcon.DataProperty, "LanreraIcon.Sparkles");
        BindResource(aiIcon, LanreraIcon.BrushProperty, "LanreraSemanticAccentBrush");
        aiHeader.Children.Add(aiIcon);

        var aiTitle = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        aiTitle.Bind(TextBlock.TextProperty, new ReflectionBinding("AiCommentTitle"));
        BindResource(aiTitle, TextBlock.ForegroundProperty, "LanreraSemanticAccentBrush");
        aiHeader.Children.Add(aiTitle);

        // This host is left empty here and registered under its name, so it can be looked up
        // through this control's name scope and given content later.
        var aiCommentHost = new ContentControl
        {
            Name = "AiCommentHost",
            Focusable = false,
        };
        nameScope.Register("AiCommentHost", aiCommentHost);
        aiBody.Children.Add(aiCommentHost);

        // A 0.5 stroke drawn inside a box grown by 0.25 on every side runs from 0.25 outside to
        // 0.25 inside the card's edge, which centres it on that edge. Layout rounding is off so
        // these fractional values are not snapped to whole pixels.
        var hairline = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(0.5),
            Margin = new Thickness(-0.25),
            UseLayoutRounding = false,
            IsHitTestVisible = false,
        };
        BindResource(hairline, Border.BorderBrushProperty, "LanreraWorkspaceSeparatorBrush");
        root.Children.Add(hairline);

        // The scope is attached and completed only after every name is registered. Once Complete
        // has run, registering further names fails.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Styles that share a property are applied in list order, so each combined-class style (for
    /// example ct plus sec) is added after the base ct style it overrides. Moving a base style
    /// below its variants would let it win again.
    /// </summary>
    private void AddCardStyles()
    {
        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("ct"),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("LanreraSystemLabelBrush")),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("ct").Class("sec"),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("LanreraSystemSecondaryLabelBrush"))));

        // Text with the custom class takes its foreground from the Argb property of its own data
        // context, through OptionalArgbBrushConverter, rather than from a theme resource.
        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("ct").Class("custom"),
            new Setter(TextBlock.ForegroundProperty, new ReflectionBinding("Argb")
            {
                Converter = OptionalArgbBrushConverter.Instance,
            })));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("ct").Class("right"),
            new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right)));

        Styles.Add(CreateStyle(x => x.OfType<ContentControl>().Class("pcol"),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        Styles.Add(CreateStyle(x => x.OfType<ContentControl>().Class("pcol").Class("top"),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("ct").Class("center"),
            new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("ct").Class("trim"),
            new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("ct").Class("wrap"),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("stripe"),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InsSecondary03Brush"))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("gridHead"),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InsSecondary06Brush"))));

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("macPlain"),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));
    }

    /// <summary>
    /// The shared insight dictionary is merged in first. Each AddDeferred factory runs only when
    /// its key is first looked up, so unused converters and templates are never built.
    /// </summary>
    private ResourceDictionary CreateCardResources()
    {
        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add(CreateSharedInsightResources());
        resources.AddDeferred("ArgbBrushConv", _ => CreateArgbBrushConverter());
        resources.AddDeferred("ArgbColorConv", _ => CreateArgbColorConverter());
        resources.AddDeferred("OptArgb", _ => CreateOptionalArgbConverter());
        resources.AddDeferred("CardLayout", _ => CreateCardLayoutConverter());
        resources.AddDeferred("CardWeight", _ => CreateCardWeightConverter());
        resources.AddDeferred("CardTextTemplate", _ => CreateCardTextTemplate());
        resources.AddDeferred("CardLineTemplate", _ => CreateCardLineTemplate());
        resources.AddDeferred("CardColumnTemplate", _ => CreateCardColumnTemplate());
        resources.AddDeferred("GridRowTemplate", _ => CreateGridRowTemplate());
        return resources;
    }

    /// <summary>
    /// Setters are added in the order given, which is also how they are applied.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
        {
            style.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// GetResourceObservable gives the current value for the key and pushes a new value whenever
    /// the resource changes, for example on a theme switch. A key that cannot be found yields no
    /// value, so the target keeps its default until the key appears.
    /// </summary>
    private void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, this.GetResourceObservable(key));
    }
}
