/*
 * Builds the plan page in code instead of loaded markup. Converters and icon geometries go into
 * Resources first, because the helpers and the styles read them back. Then the class styles, a
 * sidebar (plan, usage meters, billing switch) and a scrolling main area (tier cards, comparison
 * table) are added, all bound to view-model paths. Colours that follow the theme come through
 * dynamic resource bindings. The two usage bars are registered in a name scope, which is attached
 * and completed last.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Plan;

namespace Lanrera.Avalonia.Views.Plan
{
    public partial class PlanView : UserControl
    {
        /// <summary>
        /// Set during InitializeComponent and also registered by name, so they can be reached
        /// directly or through the name scope.
        /// </summary>
        private Border WorkflowBar = null!;
        private Border AgentChatBar = null!;

        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            BindResource(this, BackgroundProperty, "LanreraBackgroundBrush");

            Resources["ArgbBrushConv"] = CreateArgbBrushConverter();
            Resources["ArgbGradientConv"] = CreateArgbGradientConverter();
            Resources["RatioWidthConv"] = CreateRatioWidthConverter();
            Resources["ArgbShadowConv"] = CreateArgbShadowConverter();
            Resources["PlanIcon.Leaf"] = CreateLeafIcon();
            Resources["PlanIcon.Flame"] = CreateFlameIcon();
            Resources["PlanIcon.Crown"] = CreateCrownIcon();
            Resources["PlanIcon.People3"] = CreatePeopleIcon();
            Resources["PlanIcon.Check"] = CreateCheckIcon();

            var argbBrushConv = (IValueConverter)Resources["ArgbBrushConv"]!;
            var argbGradientConv = (IValueConverter)Resources["ArgbGradientConv"]!;
            var ratioWidthConv = (IValueConverter)Resources["RatioWidthConv"]!;
            var argbShadowConv = (IValueConverter)Resources["ArgbShadowConv"]!;

            var discountStyle = new Style(x => x.OfType<TextBlock>().Class("planDiscount"));
            discountStyle.Setters.Add(new Setter(OpacityProperty, 0d));
            discountStyle.Setters.Add(new Setter(RenderTransformProperty, TransformOperations.Parse("scale(0.9)")));
            discountStyle.Setters.Add(new Setter(TransitionsProperty, new Transitions
            {
                new DoubleTransition
                {
                    Property = OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(200),
                    Easing = new SineEaseInOut()
                },
                new TransformOperationsTransition
                {
                    Property = RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(200),
                    Easing = new SineEaseInOut()
                }
            }));
            Styles.Add(discountStyle);

            var discountOnStyle = new Style(x => x.OfType<TextBlock>().Class("planDiscount").Class("on"));
            discountOnStyle.Setters.Add(new Setter(OpacityProperty, 1d));
            discountOnStyle.Setters.Add(new Setter(RenderTransformProperty, TransformOperations.Parse("scale(1)")));
            Styles.Add(discountOnStyle);

            var selectedCardStyle = new Style(x => x.OfType<Border>().Class("planCard").Class("selected"));
            selectedCardStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1.5)));
            selectedCardStyle.Setters.Add(new Setter(Border.BorderBrushProperty,
                new Binding("AccentArgb") { Converter = argbBrushConv }));
            selectedCardStyle.Setters.Add(new Setter(Border.BoxShadowProperty,
                new Binding("SelectedShadowArgb") { Converter = argbShadowConv, ConverterParameter = "0 8 68 0" }));
            Styles.Add(selectedCardStyle);

            var root = new Grid { ColumnDefinitions = new ColumnDefinitions("260,1,*") };
            Content = root;

            // Sidebar: header, current plan, usage and billing period.
            var sidebar = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto") };
            Grid.SetColumn(sidebar, 0);
            BindResource(sidebar, Panel.BackgroundProperty, "LanreraSurfaceBrush");
            root.Children.Add(sidebar);

            var header = new StackPanel { Margin = new Thickness(20, 24, 20, 20) };
            Grid.SetRow(header, 0);
            sidebar.Children.Add(header);

            var title = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold };
            title.Bind(TextBlock.TextProperty, new Binding("TitleText"));
            header.Children.Add(title);

            var subtitle = new TextBlock
            {
                Margin = new Thickness(0, 6, 0, 0),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("SubtitleText"));
            BindResource(subtitle, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
            header.Children.Add(subtitle);

            var currentPlanCard = new Border
            {
                Margin = new Thickness(16, 0, 16, 16),
                Padding = new Thickness(12),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                BoxShadow = BoxShadows.Parse("0 3 25 0 #0D000000")
            };
            Grid.SetRow(currentPlanCard, 1);
            BindResource(currentPlanCard, Border.BackgroundProperty, "LanreraCardBrush");
            BindResource(currentPlanCard, Border.BorderBrushProperty, "LanreraBorderBrush");
            sidebar.Children.Add(currentPlanCard);

            var currentPlanDock = new DockPanel();
            currentPlanCard.Child = currentPlanDock;

            var iconBox = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(10)
            };
            DockPanel.SetDock(iconBox, Dock.Left);
            iconBox.Bind(Border.BackgroundProperty,
                new Binding("CurrentTierVm.GradientArgb") { Converter = argbGradientConv });
            currentPlanDock.Children.Add(iconBox);

            var iconPanel = new Panel();
            iconBox.Child = iconPanel;
            iconPanel.Children.Add(CreateTierIcon("PlanIcon.Leaf", "CurrentTierVm.IsFree"));
            iconPanel.Children.Add(CreateTierIcon("PlanIcon.Flame", "CurrentTierVm.IsPro"));
            iconPanel.Children.Add(CreateTierIcon("PlanIcon.Crown", "CurrentTierVm.IsLifetime"));
            iconPanel.Children.Add(CreateTierIcon("PlanIcon.People3", "CurrentTierVm.IsTeam"));

            var badge = new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new ImmutableSolidColorBrush(Color.Parse("#264CCC8C"))
            };
            DockPanel.SetDock(badge, Dock.Right);
            if (this.TryFindResource("LanreraCornerRadius.Pill", out var pill) && pill is CornerRadius pillRadius)
            {
                badge.CornerRadius = pillRadius;
            }
            currentPlanDock.Children.Add(badge);

            var badgeText = new TextBlock { FontSize = 9, FontWeight = FontWeight.Bold };
            badgeText.Bind(TextBlock.TextProperty, new Binding("ActiveText"));
            BindResource(badgeText, TextBlock.ForegroundProperty, "LanreraSuccessBrush");
            badge.Child = badgeText;

            var currentPlanInfo = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            currentPlanDock.Children.Add(currentPlanInfo);

            var currentPlanLabel = new TextBlock { FontSize = 10 };
            currentPlanLabel.Bind(TextBlock.TextProperty, new Binding("CurrentPlanText"));
            BindResource(currentPlanLabel, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
            currentPlanInfo.Children.Add(currentPlanLabel);

            var currentPlanName = new TextBlock { FontSize = 15, FontWeight = FontWeight.Bold };
            currentPlanName.Bind(TextBlock.TextProperty, new Binding("CurrentTierName"));
            currentPlanInfo.Children.Add(currentPlanName);

            var sidebarSeparator = new Border
            {
                Height = 1,
                Margin = new Thickness(16, 0, 16, 0)
            };
            Grid.SetRow(sidebarSeparator, 2);
            BindResource(sidebarSeparator, Border.BackgroundProperty, "LanreraBorderBrush");
            sidebar.Children.Add(sidebarSeparator);

            var usage = new StackPanel { Margin = new Thickness(16, 16, 16, 0) };
            Grid.SetRow(usage, 3);
            sidebar.Children.Add(usage);

            var usageTitle = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 0, 0, 12)
            };
            usageTitle.Bind(TextBlock.TextProperty, new Binding("UsageText"));
            BindResource(usageTitle, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
            usage.Children.Add(usageTitle);

            WorkflowBar = AddUsageMeter(usage, "WorkflowUsageText", "WorkflowNearLimitForeground", "WorkflowsLabel",
                "WorkflowUsageRatio", "WorkflowUsageBarGradient", new Thickness(0, 0, 0, 12),
                argbBrushConv, ratioWidthConv, argbGradientConv);
            WorkflowBar.Name = "WorkflowBar";
            nameScope.Register("WorkflowBar", WorkflowBar);

            AgentChatBar = AddUsageMeter(usage, "AgentChatUsageText", "AgentChatNearLimitForeground", "AgentChatLabel",
                "AgentChatUsageRatio", "AgentChatUsageBarGradient", new Thickness(0),
                argbBrushConv, ratioWidthConv, argbGradientConv);
            AgentChatBar.Name = "AgentChatBar";
            nameScope.Register("AgentChatBar", AgentChatBar);

            var billingCard = new Border
            {
                Margin = new Thickness(16, 0, 16, 20),
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(12)
            };
            Grid.SetRow(billingCard, 4);
            BindResource(billingCard, Border.BackgroundProperty, "LanreraCardBrush");
            sidebar.Children.Add(billingCard);

            var billingPanel = new StackPanel();
            billingCard.Child = billingPanel;

            var billingSwitch = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 8
            };
            billingPanel.Children.Add(billingSwitch);

            var monthlyText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            monthlyText.Bind(TextBlock.TextProperty, new Binding("MonthlyText"));
            monthlyText.Classes.Add("billing");
            monthlyText.BindClass("on", new Binding("!IsAnnual"), null);
            billingSwitch.Children.Add(monthlyText);

            var yearlyToggle = new ToggleButton
            {
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = TransformOperations.Parse("scale(0.7)")
            };
            yearlyToggle.Classes.Add("macSwitch");
            yearlyToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsAnnual") { Mode = BindingMode.TwoWay });
            billingSwitch.Children.Add(yearlyToggle);

            var yearlyText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            yearlyText.Bind(TextBlock.TextProperty, new Binding("AnnualText"));
            yearlyText.Classes.Add("billing");
            yearlyText.BindClass("on", new Binding("IsAnnual"), null);
            billingSwitch.Children.Add(yearlyText);

            var discountText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0)
            };
            discountText.Bind(TextBlock.TextProperty, new Binding("AnnualDiscountText"));
            discountText.Classes.Add("planDiscount");
            discountText.BindClass("on", new Binding("IsAnnual"), null);
            discountText.Bind(IsVisibleProperty, new Binding("IsAnnual"));
            BindResource(discountText, TextBlock.ForegroundProperty, "LanreraSuccessBrush");
            billingPanel.Children.Add(discountText);

            var billingNote = new TextBlock
            {
                FontSize = 9,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            billingNote.Bind(TextBlock.TextProperty, new Binding("BillingNoteText"));
            BindResource(billingNote, TextBlock.ForegroundProperty, "LanreraTextTertiaryBrush");
            billingPanel.Children.Add(billingNote);

            var columnSeparator = new Border { Width = 1 };
            Grid.SetColumn(columnSeparator, 1);
            BindResource(columnSeparator, Border.BackgroundProperty, "LanreraBorderBrush");
            root.Children.Add(columnSeparator);

            // Main area: tier cards and the comparison table.
            var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetColumn(scroller, 2);
            root.Children.Add(scroller);

            var mainPanel = new StackPanel { Margin = new Thickness(32, 40, 32, 40) };
            scroller.Content = mainPanel;

            var tiers = new ItemsControl
            {
                ClipToBounds = false,
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildTierCardsPanel()),
                ItemTemplate = new FuncDataTemplate<PlanTierVm>((_, _) => BuildPlanCard())
            };
            tiers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tiers"));
            mainPanel.Children.Add(tiers);

            var comparisonTitle = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 32, 0, 16)
            };
            comparisonTitle.Bind(TextBlock.TextProperty, new Binding("CompareTitleText"));
            mainPanel.Children.Add(comparisonTitle);

            var comparisonTable = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };
            BindResource(comparisonTable, Border.BorderBrushProperty, "LanreraBorderBrush");
            mainPanel.Children.Add(comparisonTable);

            var comparisonPanel = new StackPanel();
            comparisonTable.Child = comparisonPanel;

            var comparisonHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,100,100,100,100") };
            BindResource(comparisonHeader, Panel.BackgroundProperty, "LanreraSurfaceBrush");
            comparisonPanel.Children.Add(comparisonHeader);

            var featureHeader = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(16, 10, 16, 10)
            };
            Grid.SetColumn(featureHeader, 0);
            featureHeader.Bind(TextBlock.TextProperty, new Binding("FeatureLabel"));
            BindResource(featureHeader, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
            comparisonHeader.Children.Add(featureHeader);

            comparisonHeader.Children.Add(CreateTierHeader(1, "FreeLabel", "FreeAccentArgb", argbBrushConv));
            comparisonHeader.Children.Add(CreateTierHeader(2, "ProLabel", "ProAccentArgb", argbBrushConv));
            comparisonHeader.Children.Add(CreateTierHeader(3, "LifetimeLabel", "LifetimeAccentArgb", argbBrushConv));
            comparisonHeader.Children.Add(CreateTierHeader(4, "TeamLabel", "TeamAccentArgb", argbBrushConv));

            var comparisonRows = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<PlanComparisonRow>((_, _) => BuildComparisonRow())
            };
            comparisonRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("ComparisonRows"));
            comparisonPanel.Children.Add(comparisonRows);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// A dynamic resource binding looks the key up again when the resource changes, so a theme
        /// switch recolours the target without rebuilding it.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, new DynamicResourceExtension(key));
        }

        /// <summary>
        /// Reads the icon data from Resources, so it must run after InitializeComponent has stored
        /// the PlanIcon entries. Visibility follows a per-tier boolean path such as
        /// CurrentTierVm.IsPro.
        /// </summary>
        private LanreraIcon CreateTierIcon(string iconKey, string visibilityPath)
        {
            var icon = new LanreraIcon
            {
                Size = 16,
                Brush = new ImmutableSolidColorBrush(Colors.White)
            };
            icon.SetValue(LanreraIcon.DataProperty, Resources[iconKey]);
            icon.Bind(IsVisibleProperty, new Binding(visibilityPath));
            return icon;
        }

        /// <summary>
        /// Adds a label line and a 6-pixel track to host and returns the inner bar. The bar starts
        /// at Width 0 with an 800 ms width transition after a 200 ms delay.
        /// </summary>
        private static Border AddUsageMeter(StackPanel host, string usagePath, string argbPath, string labelPath,
            string ratioPath, string gradientPath, Thickness trackMargin,
            IValueConverter argbBrushConv, IValueConverter ratioWidthConv, IValueConverter argbGradientConv)
        {
            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            host.Children.Add(line);

            var usageText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold };
            DockPanel.SetDock(usageText, Dock.Right);
            usageText.Bind(TextBlock.TextProperty, new Binding(usagePath));
            usageText.Bind(TextBlock.ForegroundProperty, new Binding(argbPath) { Converter = argbBrushConv });
            line.Children.Add(usageText);

            var label = new TextBlock { FontSize = 11 };
            label.Bind(TextBlock.TextProperty, new Binding(labelPath));
            line.Children.Add(label);

            var track = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = new ImmutableSolidColorBrush(Color.Parse("#33808080")),
                Margin = trackMargin
            };
            host.Children.Add(track);

            var bar = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(3),
                Width = 0,
                Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = WidthProperty,
                        Duration = TimeSpan.FromMilliseconds(800),
                        Delay = TimeSpan.FromMilliseconds(200),
                        Easing = new CubicEaseOut()
                    }
                }
            };
            // The converted ratio goes to Tag, not Width. 228 is the 260-pixel sidebar column less
            // the usage panel's 16-pixel left and right margins.
            bar.Bind(TagProperty, new Binding(ratioPath) { Converter = ratioWidthConv, ConverterParameter = "228" });
            bar.Bind(Border.BackgroundProperty,
                new Binding(gradientPath) { Converter = argbGradientConv, ConverterParameter = "horizontal" });
            track.Child = bar;

            return bar;
        }

        /// <summary>
        /// column is 1 to 4, the fixed 100-pixel columns after the star-sized feature column of the
        /// "*,100,100,100,100" header grid.
        /// </summary>
        private static TextBlock CreateTierHeader(int column, string namePath, string argbPath, IValueConverter argbBrushConv)
        {
            var header = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 10)
            };
            Grid.SetColumn(header, column);
            header.Bind(TextBlock.TextProperty, new Binding(namePath));
            header.Bind(TextBlock.ForegroundProperty, new Binding(argbPath) { Converter = argbBrushConv });
            return header;
        }
    }
}
