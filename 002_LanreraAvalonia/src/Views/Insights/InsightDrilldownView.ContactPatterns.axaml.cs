/*
 * Builds in code the visual tree for one contact-patterns drilldown section: an accent dot with a
 * title, a stacked bar, a row of summary texts, a row of highlight texts, a list of pattern rows
 * and a closing divider. Text and visibility come from bindings by property path against the
 * inherited DataContext, and brushes come from resource observables that update when the resource
 * changes. BuildContactPatterns composes the tree and leans on CreateText and BindResource for
 * each styled text. The service provider passed in resolves the converter resource and is handed
 * on to the row builders.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanrera.Avalonia.Views.Insights.Charts;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    private partial class DrilldownTemplates
    {
        /// <summary>
        /// None of the bindings set a Source, so they all resolve against whatever DataContext the
        /// returned root receives. The provider must be able to resolve "ArgbBrushConv".
        /// </summary>
        public static object BuildContactPatterns(IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Spacing = 12 };

            var section = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 4) };
            root.Children.Add(section);

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            section.Children.Add(header);

            var dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
            header.Children.Add(dot);
            // The converter is resolved once and cast, so the cast throws if that resource is not
            // an IValueConverter.
            var argbBrushConverter = (IValueConverter)new StaticResourceExtension("ArgbBrushConv").ProvideValue(serviceProvider);
            // The dot's fill comes from converting the AccentArgb value into a brush.
            dot.Bind(Shape.FillProperty, new Binding("AccentArgb") { Converter = argbBrushConverter });

            var title = CreateText(header, "Title", 12, "LanreraSystemLabelBrush");
            title.FontWeight = FontWeight.SemiBold;
            title.VerticalAlignment = VerticalAlignment.Center;

            // The bar's segments come straight from the Segments property, so drawing them is left
            // to StackedBar.
            var bar = new StackedBar { Height = 10 };
            section.Children.Add(bar);
            bar.Bind(StackedBar.SegmentsProperty, new Binding("Segments"));

            var summary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            section.Children.Add(summary);

            var total = CreateText(summary, "TotalText", 11, "LanreraSystemLabelBrush");
            total.FontWeight = FontWeight.Bold;
            CreateText(summary, "PrimaryDetailText", 11, "LanreraSystemSecondaryLabelBrush");
            CreateText(summary, "SecondaryDetailText", 11, "LanreraSystemSecondaryLabelBrush");
            // When HasTertiaryDetail or HasQuaternaryDetail is false, that text is hidden and
            // takes no space in the horizontal panel.
            var tertiary = CreateText(summary, "TertiaryDetailText", 11, "LanreraSystemSecondaryLabelBrush");
            tertiary.Bind(Visual.IsVisibleProperty, new Binding("HasTertiaryDetail"));
            var quaternary = CreateText(summary, "QuaternaryDetailText", 11, "LanreraSystemSecondaryLabelBrush");
            quaternary.Bind(Visual.IsVisibleProperty, new Binding("HasQuaternaryDetail"));

            var highlights = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            section.Children.Add(highlights);

            var highlightLabel = CreateText(highlights, "HighlightLabel", 11, "LanreraSystemSecondaryLabelBrush");
            highlightLabel.FontWeight = FontWeight.SemiBold;
            CreateText(highlights, "HighlightValue", 11, "LanreraSystemLabelBrush");
            CreateText(highlights, "HighlightAccent", 11, "LanreraSemanticAccentBrush");

            // The panel template and the item template are separate factories. Each row control is
            // built by BuildPatternRow and takes its item as DataContext, so the template ignores
            // both lambda arguments.
            var rows = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildPatternRowsPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<ContactPatternRow>((_, _) => (Control)BuildPatternRow(serviceProvider)),
            };
            section.Children.Add(rows);
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // A false HasRows hides the whole list even if Rows is not empty.
            rows.Bind(Visual.IsVisibleProperty, new Binding("HasRows"));

            // The divider belongs to root rather than section, so it sits below the whole section
            // after root's 12-unit spacing.
            var divider = new Border { Height = 1 };
            root.Children.Add(divider);
            BindResource(divider, Border.BackgroundProperty, "LanreraDividerBrush");
            divider.Bind(Visual.IsVisibleProperty, new Binding("ShowDivider"));

            return root;
        }

        /// <summary>
        /// Each call appends to the end of parent, so call order sets the left-to-right order of
        /// the texts.
        /// </summary>
        private static TextBlock CreateText(Panel parent, string textPath, double fontSize, string brushKey)
        {
            var text = new TextBlock { FontSize = fontSize };
            parent.Children.Add(text);
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            BindResource(text, TextBlock.ForegroundProperty, brushKey);
            return text;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string resourceKey)
        {
            // A resource observable is bound here rather than a single lookup, so the brush
            // follows later changes to the resource, such as a theme switch.
            control.Bind(property, control.GetResourceObservable(resourceKey));
        }
    }
}
