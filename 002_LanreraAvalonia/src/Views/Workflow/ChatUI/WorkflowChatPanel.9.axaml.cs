/*
 * Builds a collapsible reference card: a toggle-button header shows the bound Title and Date, and
 * checking the toggle opens a separator and a list of ChatSnippetRow items taken from Snippets.
 * The Panel root holds the card and a thin accent outline drawn over it. Colors are bound to theme
 * resources through resource observables, so they follow changes to those resources. The only
 * open/closed state is the toggle's IsChecked, which both reveal panels bind to directly.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI
{
    public partial class WorkflowChatPanel : UserControl
    {
        private partial class XamlClosure_89
        {
            public static object Build_24(IServiceProvider serviceProvider)
            {
                var root = new Panel();
                // Giving the root its own name scope means "RefToggle" resolves within this built
                // tree, so each built card keeps its own registration.
                var nameScope = new NameScope();
                NameScope.SetNameScope(root, nameScope);

                var card = new Border { CornerRadius = new CornerRadius(10) };
                root.Children.Add(card);
                // The color comes from the accent resource while the 0.03 opacity stays fixed, so
                // the tint keeps the same faint strength when the resource changes.
                var cardBackground = new SolidColorBrush { Opacity = 0.03 };
                cardBackground.Bind(SolidColorBrush.ColorProperty, card.GetResourceObservable("LanreraSemanticAccent"));
                card.Background = cardBackground;

                var cardContent = new StackPanel();
                card.Child = cardContent;

                var refToggle = new ToggleButton
                {
                    Name = "RefToggle",
                    Padding = new Thickness(10, 8, 10, 8),
                };
                nameScope.Register("RefToggle", refToggle);
                refToggle.Classes.Add("plainToggle");
                cardContent.Children.Add(refToggle);

                var header = new DockPanel();
                refToggle.Content = header;

                var chevron = new SymbolIcon
                {
                    PointSize = 9,
                    FallbackSize = 11,
                    Weight = SymbolWeight.Semibold,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The chevron is docked right and the badge left, and the labels panel is added
                // last with no dock. DockPanel's last child fills the remaining space by default,
                // so the labels take the middle width.
                DockPanel.SetDock(chevron, Dock.Right);
                chevron.Classes.Add("chevUD");
                chevron.Bind(SymbolIcon.BrushProperty, chevron.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
                header.Children.Add(chevron);

                var badge = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                DockPanel.SetDock(badge, Dock.Left);
                badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("LanreraSemanticAccentTint10Brush"));
                header.Children.Add(badge);

                var badgeIcon = new SymbolIcon
                {
                    Symbol = "text.bubble.fill",
                    PointSize = 10,
                    FallbackSize = 12,
                    Weight = SymbolWeight.Semibold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                badgeIcon.Bind(SymbolIcon.BrushProperty, badgeIcon.GetResourceObservable("LanreraSemanticAccentBrush"));
                badge.Child = badgeIcon;

                var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                header.Children.Add(labels);

                // CharacterEllipsis only has an effect because the labels panel is limited to the
                // width left between the badge and the chevron.
                var titleText = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("LanreraSystemLabelBrush"));
                labels.Children.Add(titleText);

                var dateText = new TextBlock
                {
                    FontSize = 9.5,
                    Margin = new Thickness(0, 1, 0, 0),
                };
                dateText.Bind(TextBlock.ForegroundProperty, dateText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
                // In the custom format "M'/'d", month and day have no leading zeros and the quoted
                // slash stays literal instead of becoming the culture's date separator. For
                // example, March 7 shows as "3/7".
                dateText.Bind(TextBlock.TextProperty, new Binding("Date") { StringFormat = "{0:M'/'d}" });
                labels.Children.Add(dateText);

                var details = new StackPanel();
                cardContent.Children.Add(details);

                // The panel starts hidden. Its opening is driven through the attached IsOpen
                // property with spring response 0.25 and damping 0.825. The snippets panel uses
                // the same values and additionally sets MoveFromTop.
                var separatorReveal = new Panel { IsVisible = false };
                SpringReveal.SetResponse(separatorReveal, 0.25);
                SpringReveal.SetDampingFraction(separatorReveal, 0.825);
                // Setting Source to refToggle makes this binding read the toggle itself rather
                // than the DataContext, so opening needs no view-model property.
                separatorReveal.Bind(SpringReveal.IsOpenProperty, new Binding("IsChecked") { Source = refToggle });
                details.Children.Add(separatorReveal);

                var separator = new Border
                {
                    Height = 1,
                    Margin = new Thickness(10, 0, 10, 0),
                };
                separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("LanreraWorkspaceSeparatorBrush"));
                separatorReveal.Children.Add(separator);

                var snippetsReveal = new Panel { IsVisible = false };
                SpringReveal.SetResponse(snippetsReveal, 0.25);
                SpringReveal.SetDampingFraction(snippetsReveal, 0.825);
                SpringReveal.SetMoveFromTop(snippetsReveal, true);
                snippetsReveal.Bind(SpringReveal.IsOpenProperty, new Binding("IsChecked") { Source = refToggle });
                details.Children.Add(snippetsReveal);

                // The items panel and the control for each ChatSnippetRow come from Build_25 and
                // Build_26. These are called whenever a template is applied, with the same service
                // provider this method received.
                var snippetList = new ItemsControl
                {
                    Margin = new Thickness(12, 8, 12, 8),
                    ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_25(serviceProvider)),
                    ItemTemplate = new FuncDataTemplate<ChatSnippetRow>((_, _) => (Control)Build_26(serviceProvider)),
                };
                snippetList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Snippets"));
                snippetsReveal.Children.Add(snippetList);

                // The outline is added to root after the card, so it draws on top.
                // IsHitTestVisible is false so clicks still reach the toggle. A margin of -0.5
                // widens it by half a pixel on each side, and 10.5 is the card's 10 radius plus
                // that 0.5, which keeps the corners concentric.
                var outline = new Border
                {
                    CornerRadius = new CornerRadius(10.5),
                    Margin = new Thickness(-0.5),
                    BorderThickness = new Thickness(1),
                    IsHitTestVisible = false,
                    UseLayoutRounding = false,
                };
                root.Children.Add(outline);
                var outlineBrush = new SolidColorBrush { Opacity = 0.12 };
                outlineBrush.Bind(SolidColorBrush.ColorProperty, outline.GetResourceObservable("LanreraSemanticAccent"));
                outline.BorderBrush = outlineBrush;

                // The root is returned as object, so callers must cast it to a control type.
                return root;
            }
        }
    }
}
