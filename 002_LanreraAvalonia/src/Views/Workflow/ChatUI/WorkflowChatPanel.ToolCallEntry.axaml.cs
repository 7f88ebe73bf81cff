/*
 * Builds in code the visual tree for one tool-call entry in the workflow chat panel, with a
 * clickable header row and a details area beneath it, and returns the root StackPanel. Build_11
 * creates the tree, registers the toggle and title elements in a fresh name scope, and binds their
 * content to the entry's data context. CreateToolDetailSection builds each labelled, scrollable
 * text block in the details area. BindToolResource ties brushes and fonts to resource keys, so
 * those values follow any later change to the resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

public partial class WorkflowChatPanel : UserControl
{
    private partial class XamlClosure_89
    {
        public static object Build_11(IServiceProvider serviceProvider)
        {
            // The scope is attached to the root below, and its registered names can be found from
            // any element in this tree.
            var nameScope = new NameScope();
            // Resolved once from the service provider, then shared by the summary and both detail
            // sections rather than looked up again for each.
            var keepAll = (IValueConverter)new StaticResourceExtension("KeepAll").ProvideValue(serviceProvider);

            var root = new StackPanel();
            NameScope.SetNameScope(root, nameScope);

            // Header: toggle with chevron, tool icon, title and status badges
            var toolToggle = new ToggleButton { Name = "ToolToggle" };
            toolToggle.Classes.Add("chevron");
            nameScope.Register("ToolToggle", toolToggle);
            root.Children.Add(toolToggle);

            var header = new DockPanel();
            // A DockPanel fills its last child by default, so the title row gets whatever width is
            // left after the two docked icons.
            toolToggle.Content = header;

            var chevron = new SymbolIcon
            {
                PointSize = 9,
                FallbackSize = 11,
                Weight = SymbolWeight.Semibold,
                Width = 10,
                Opacity = 0.45,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            chevron.Classes.Add("chev");
            DockPanel.SetDock(chevron, Dock.Left);
            BindToolResource(chevron, SymbolIcon.BrushProperty, "LanreraSystemSecondaryLabelBrush");
            header.Children.Add(chevron);

            var toolIcon = new SymbolIcon
            {
                PointSize = 11,
                FallbackSize = 13,
                Width = 15,
                Opacity = 0.85,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            DockPanel.SetDock(toolIcon, Dock.Left);
            // Bindings without a Source resolve against the inherited DataContext, which is the
            // tool-call entry being shown.
            toolIcon.Bind(SymbolIcon.SymbolProperty, new Binding("ExpandIconSymbol"));
            BindToolResource(toolIcon, SymbolIcon.BrushProperty, "LanreraSystemSecondaryLabelBrush");
            header.Children.Add(toolIcon);

            // The star column lets the title shrink and trim with an ellipsis, while the Auto
            // column keeps the badges at full size just after the title.
            var toolNameRow = new Grid
            {
                Name = "ToolNameRow",
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            nameScope.Register("ToolNameRow", toolNameRow);
            header.Children.Add(toolNameRow);

            var toolNameText = new TextBlock
            {
                Name = "ToolNameText",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameScope.Register("ToolNameText", toolNameText);
            Grid.SetColumn(toolNameText, 0);
            toolNameText.Bind(TextBlock.TextProperty, new Binding("TitleText"));
            BindToolResource(toolNameText, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
            toolNameRow.Children.Add(toolNameText);

            var statusPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(statusPanel, 1);
            toolNameRow.Children.Add(statusPanel);

            var selfCorrectionIcon = new SymbolIcon
            {
                Symbol = "arrow.triangle.2.circlepath",
                PointSize = 10,
                FallbackSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Each badge is shown only while its boolean property is true. When both flags are
            // set, the two icons appear side by side.
            selfCorrectionIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSelfCorrection"));
            BindToolResource(selfCorrectionIcon, SymbolIcon.BrushProperty, "LanreraSystemOrangeBrush");
            statusPanel.Children.Add(selfCorrectionIcon);

            var failureIcon = new SymbolIcon
            {
                Symbol = "exclamationmark.circle.fill",
                PointSize = 10,
                FallbackSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            failureIcon.Bind(Visual.IsVisibleProperty, new Binding("IsFailure"));
            BindToolResource(failureIcon, SymbolIcon.BrushProperty, "LanreraDestructiveBrush");
            statusPanel.Children.Add(failureIcon);

            var durationText = new TextBlock
            {
                FontSize = 9.5,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.4
            };
            // For example, a DurationMs of 42 shows as "42ms".
            durationText.Bind(TextBlock.TextProperty, new Binding("DurationMs") { StringFormat = "{0}ms" });
            BindToolResource(durationText, TextBlock.FontFamilyProperty, "LanreraFontMonoFamily");
            // While DurationMs is null the text is hidden, so no bare "ms" label appears.
            durationText.Bind(Visual.IsVisibleProperty, new Binding("DurationMs") { Converter = ObjectConverters.IsNotNull });
            BindToolResource(durationText, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
            statusPanel.Children.Add(durationText);

            // Details revealed while the toggle is checked
            var details = new StackPanel { IsVisible = false };
            details.Bind(SpringReveal.IsOpenProperty, new Binding("IsChecked") { Source = toolToggle });
            root.Children.Add(details);

            var summary = new KoreanSelectableTextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(21, 2, 6, 4)
            };
            summary.Classes.Add("toolSummary");
            // These classes follow the same flags as the header badges, so styles can tint the
            // summary to match the entry's state.
            summary.BindClass("selfCorrection", new Binding("IsSelfCorrection"), null);
            summary.BindClass("failure", new Binding("IsFailure"), null);
            summary.Bind(TextBlock.TextProperty, new Binding("CompletedStatusText") { Converter = keepAll });
            BindToolResource(summary, SelectableTextBlock.SelectionBrushProperty, "LanreraSelectionBrush");
            details.Children.Add(summary);

            // Both sections bind to string paths and stay hidden while their text is null or
            // empty. The maximum heights of 240 and 160 decide where each one begins to scroll.
            details.Children.Add(CreateToolDetailSection(ChatCopy.ToolCallReturn, "ArgumentsText", 240, keepAll));
            details.Children.Add(CreateToolDetailSection(ChatCopy.ToolCallErrorDetail, "ErrorDetail", 160, keepAll));

            // Marks the scope complete, so no further names can be registered in it.
            nameScope.Complete();
            return root;
        }

        /// <summary>
        /// Builds a small title over a framed, scrollable text block. The same path drives both the
        /// section's visibility and its text, so a section with no text takes no space.
        /// </summary>
        private static StackPanel CreateToolDetailSection(string title, string path, double maxHeight, IValueConverter keepAll)
        {
            var section = new StackPanel
            {
                Margin = new Thickness(21, 0, 6, 4),
                Spacing = 3
            };
            section.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty });

            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                Opacity = 0.55
            };
            BindToolResource(titleText, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
            section.Children.Add(titleText);

            var frame = new Panel();
            section.Children.Add(frame);

            // The backdrop is a sibling of the scroll viewer inside the same Panel. Its very low
            // opacity gives a faint tint without fading the text drawn on top of it.
            var backdrop = new Border
            {
                CornerRadius = new CornerRadius(5),
                Opacity = 0.035
            };
            BindToolResource(backdrop, Border.BackgroundProperty, "LanreraSystemLabelBrush");
            frame.Children.Add(backdrop);

            // With horizontal scrolling disabled, the content is limited to the frame's width, so
            // wrapping takes effect. Vertical scrolling appears only when the text grows past
            // maxHeight.
            var scrollViewer = new ScrollViewer
            {
                MaxHeight = maxHeight,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            frame.Children.Add(scrollViewer);

            var content = new KoreanSelectableTextBlock
            {
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6)
            };
            content.Bind(TextBlock.TextProperty, new Binding(path) { Converter = keepAll });
            BindToolResource(content, TextBlock.FontFamilyProperty, "LanreraFontMonoUiFamily");
            BindToolResource(content, SelectableTextBlock.SelectionBrushProperty, "LanreraSelectionBrush");
            BindToolResource(content, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
            scrollViewer.Content = content;

            return section;
        }

        /// <summary>
        /// Binding to GetResourceObservable, instead of reading the resource once, lets the
        /// property update whenever the resource under this key changes or is found higher in the
        /// tree after the element is attached.
        /// </summary>
        private static void BindToolResource(StyledElement element, AvaloniaProperty property, string key)
        {
            element.Bind(property, element.GetResourceObservable(key));
        }
    }
}
