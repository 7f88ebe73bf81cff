/*
 * Builds one plan card entirely in code, binding each visible value to the card's data item, such
 * as Name, PriceText, Features and CtaText. Values shared by the whole list are read through
 * PlanListBinding from the DataContext of the nearest ItemsControl above the card: the select
 * command, the Lifetime seats ratio and the seats-remaining text. Converters and brushes are
 * looked up by resource key from this view. A pointer release anywhere on the card goes to
 * OnCardClick. The seats bar is registered by name in a scope owned by the card, and its Loaded
 * event goes to OnSeatsBarLoaded.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Plan;

namespace Lanrera.Avalonia.Views.Plan;

public partial class PlanView : UserControl
{
    /// <summary>
    /// Each call returns a new control tree, so every card gets its own name scope, bindings and
    /// event handlers.
    /// </summary>
    private Control BuildPlanCard()
    {
        var card = new Border
        {
            Margin = new Thickness(8, 0, 8, 0),
            MinHeight = 460,
            CornerRadius = new CornerRadius(20)
        };
        card.Classes.Add("planCard");
        // Adds or removes the "selected" style class as the item's IsSelected value changes.
        card.BindClass("selected", new Binding("IsSelected"), null);
        BindResource(card, Border.BackgroundProperty, "LanreraCardBrush");
        card.PointerReleased += OnCardClick;

        // Each card needs its own scope because all of them register the same "SeatsBar" name, and
        // one shared scope would receive that name once per card.
        var nameScope = new NameScope();
        NameScope.SetNameScope(card, nameScope);

        // The header, divider and footer rows size to their content, and the features row takes
        // whatever height is left. Together with MinHeight, this pushes the footer to the bottom
        // of the card.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        card.Child = grid;

        // Header: icon, name, description, price and badges
        var header = new StackPanel { Margin = new Thickness(16, 24, 16, 0) };
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        var iconCircle = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        iconCircle.Bind(Border.BackgroundProperty, new Binding("AccentArgb") { Converter = FindConverter("ArgbGradientConv") });
        // The parameter string is passed unchanged to the shadow converter, and the shadow colour
        // comes from the item's IconShadowArgb.
        iconCircle.Bind(Border.BoxShadowProperty, new Binding("IconShadowArgb")
        {
            Converter = FindConverter("ArgbShadowConv"),
            ConverterParameter = "0 4 33 0"
        });
        header.Children.Add(iconCircle);

        var iconPanel = new Panel();
        iconCircle.Child = iconPanel;
        // All four icons share one Panel cell and are shown or hidden by their own flag. If more
        // than one flag is true, the icons draw on top of each other.
        iconPanel.Children.Add(CreatePlanIcon("PlanIcon.Leaf", "IsFree"));
        iconPanel.Children.Add(CreatePlanIcon("PlanIcon.Flame", "IsPro"));
        iconPanel.Children.Add(CreatePlanIcon("PlanIcon.Crown", "IsLifetime"));
        iconPanel.Children.Add(CreatePlanIcon("PlanIcon.People3", "IsTeam"));

        var nameText = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(nameText);

        // The fixed Height keeps every header the same height whatever the tagline's length, so a
        // longer tagline is clipped rather than growing the card.
        var descriptionText = new TextBlock
        {
            FontSize = 11,
            Height = 30,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Tagline"));
        BindResource(descriptionText, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
        header.Children.Add(descriptionText);

        var pricePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };
        header.Children.Add(pricePanel);

        var priceText = new TextBlock { FontWeight = FontWeight.Bold };
        priceText.Bind(TextBlock.TextProperty, new Binding("PriceText"));
        priceText.Bind(TextBlock.FontSizeProperty, new Binding("PriceFontSize"));
        pricePanel.Children.Add(priceText);

        var periodText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(3, 0, 0, 5)
        };
        periodText.Bind(TextBlock.TextProperty, new Binding("PriceUnit"));
        BindResource(periodText, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
        pricePanel.Children.Add(periodText);

        // The badge backgrounds are literal colours that stay the same in every theme. Only the
        // text brush follows a theme resource.
        header.Children.Add(CreateBadge("ShowPopularBadge", "PopularText", Color.Parse("#26FF9F0A"), "LanreraWarningBrush"));
        header.Children.Add(CreateBadge("IsLifetime", "LimitedText", Color.Parse("#26D9A61F"), "LanreraLifetimeAccentBrush"));

        // Divider
        var divider = new Border
        {
            Height = 1,
            Margin = new Thickness(16, 14, 16, 14)
        };
        Grid.SetRow(divider, 1);
        BindResource(divider, Border.BackgroundProperty, "LanreraBorderBrush");
        grid.Children.Add(divider);

        // Features
        var features = new ItemsControl
        {
            Margin = new Thickness(16, 0, 16, 0),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildFeatureItem())
        };
        Grid.SetRow(features, 2);
        // The template is typed for string, so Features is expected to hold strings, and
        // BuildFeatureItem runs once for each item.
        features.Bind(ItemsControl.ItemsSourceProperty, new Binding("Features"));
        grid.Children.Add(features);

        // Footer: select button and seats usage
        var footer = new StackPanel { Margin = new Thickness(16, 0, 16, 20) };
        Grid.SetRow(footer, 3);
        grid.Children.Add(footer);

        var selectButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(10),
            Height = 40
        };
        selectButton.Bind(InputElement.IsEnabledProperty, new Binding("CtaEnabled"));
        selectButton.Bind(Button.BackgroundProperty, new Binding("CtaBackgroundArgb") { Converter = FindConverter("ArgbBrushConv") });
        selectButton.Bind(Button.ForegroundProperty, new Binding("AccentArgb") { Converter = FindConverter("ArgbBrushConv") });
        // The command belongs to the list's view model rather than the plan item, so it is reached
        // through the ItemsControl's DataContext.
        selectButton.Bind(Button.CommandProperty, PlanListBinding("SelectTierCommand"));
        // An empty Binding passes the card's own DataContext, the plan item, as the command
        // parameter.
        selectButton.Bind(Button.CommandParameterProperty, new Binding());
        footer.Children.Add(selectButton);

        var buttonText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold
        };
        buttonText.Bind(TextBlock.TextProperty, new Binding("CtaText"));
        selectButton.Content = buttonText;

        var seatsPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Seat usage is shown only for the limited Lifetime plan.
        seatsPanel.Bind(Visual.IsVisibleProperty, new Binding("IsLifetime"));
        footer.Children.Add(seatsPanel);

        var seatsTrack = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = new ImmutableSolidColorBrush(Color.Parse("#33808080"))
        };
        seatsPanel.Children.Add(seatsTrack);

        var seatsBar = new Border
        {
            Name = "SeatsBar",
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(2),
            Width = 0
        };
        nameScope.Register("SeatsBar", seatsBar);
        seatsBar.Loaded += OnSeatsBarLoaded;
        seatsBar.Bind(Border.BackgroundProperty, new Binding("AccentArgb") { Converter = FindConverter("ArgbGradientConv") });
        // The converted seats ratio goes into Tag, not Width. Width starts at 0, and nothing here
        // copies Tag into it.
        var seatsRatioBinding = PlanListBinding("LifetimeSeatsRatio");
        seatsRatioBinding.Converter = FindConverter("RatioWidthConv");
        seatsRatioBinding.ConverterParameter = "200";
        seatsBar.Bind(Control.TagProperty, seatsRatioBinding);
        // Any later change to Width animates over one second, starting after a 300 ms delay, with
        // a cubic ease-out. A change from 0 therefore shows the bar growing.
        seatsBar.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Layoutable.WidthProperty,
                Duration = TimeSpan.FromSeconds(1),
                Delay = TimeSpan.FromMilliseconds(300),
                Easing = new CubicEaseOut()
            }
        };
        seatsTrack.Child = seatsBar;

        var seatsText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Medium,
            Margin = new Thickness(0, 4, 0, 0)
        };
        seatsText.Bind(TextBlock.TextProperty, PlanListBinding("SeatsRemainingText"));
        BindResource(seatsText, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
        seatsPanel.Children.Add(seatsText);

        return card;
    }

    /// <summary>
    /// The icon geometry is resolved once with FindResource and set with SetValue. Unlike
    /// BindResource, it does not follow later changes to that resource.
    /// </summary>
    private LanreraIcon CreatePlanIcon(string iconKey, string visibilityPath)
    {
        var icon = new LanreraIcon
        {
            Size = 20,
            Brush = Brushes.White
        };
        icon.SetValue(LanreraIcon.DataProperty, this.FindResource(iconKey));
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    /// <summary>
    /// Creates a pill-shaped label that is shown only while the boolean at visibilityPath is true.
    /// Its text comes from textPath and its text brush from the resource at foregroundKey.
    /// </summary>
    private Border CreateBadge(string visibilityPath, string textPath, Color background, string foregroundKey)
    {
        var badge = new Border
        {
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new ImmutableSolidColorBrush(background)
        };
        // The corner radius is read once when the badge is built and is not bound to the resource.
        badge.SetValue(Border.CornerRadiusProperty, this.FindResource("LanreraCornerRadius.Pill"));
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var badgeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding(textPath));
        BindResource(badgeText, TextBlock.ForegroundProperty, foregroundKey);
        badge.Child = badgeText;

        return badge;
    }

    /// <summary>
    /// FindAncestor climbs from the bound element to the nearest ItemsControl. For elements in the
    /// card's header and footer, that is the list hosting the cards, because the features
    /// ItemsControl is a sibling, not an ancestor. An element inside a feature item would find the
    /// features control instead.
    /// </summary>
    private static Binding PlanListBinding(string path)
    {
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    /// <summary>
    /// The as-cast yields null when the key is missing or the resource is not an IValueConverter. A
    /// binding with a null converter passes its source value through unconverted.
    /// </summary>
    private IValueConverter FindConverter(string key)
    {
        return this.FindResource(key) as IValueConverter;
    }

    /// <summary>
    /// Binding to the resource observable keeps the property in step with the resource, for example
    /// when the theme changes. FindResource, used elsewhere in this class, reads the value only
    /// once.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
