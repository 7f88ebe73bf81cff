/*
 * Builds the section title card in code: a DockPanel holding an optional ellipse dot on the left
 * and a badge border that wraps the title text. Every visual property is bound by name to the
 * inherited DataContext, so the view holds no state of its own. Colours, spacing and font weight
 * go through converters looked up from resources by key. All layout values share one converter,
 * which is told by its parameter which part to produce.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights
{
    /// <summary>
    /// Insights 의 「섹션 제목 카드」 — 핀 도트 + 제목 배지.
    /// <para>
    /// 색·간격·모서리는 공용 변환기(OptArgb/CardLayout/CardWeight)로 그린다.
    /// </para>
    /// </summary>
    public partial class InsightSectionCardView : UserControl
    {
        private Control BuildSectionTitle()
        {
            var panel = new DockPanel();
            panel.Bind(Layoutable.MarginProperty, LayoutBinding("gap"));

            var dot = new Ellipse();
            panel.Children.Add(dot);
            // The dot is docked left so that the badge, added last, takes the remaining width as
            // the DockPanel's last child.
            DockPanel.SetDock(dot, Dock.Left);
            dot.Bind(Visual.IsVisibleProperty, new Binding("ShowDot"));
            dot.Bind(Layoutable.WidthProperty, new Binding("DotSize"));
            dot.Bind(Layoutable.HeightProperty, new Binding("DotSize"));
            dot.VerticalAlignment = VerticalAlignment.Center;
            dot.Bind(Shape.FillProperty, new Binding("DotColor") { Converter = FindConverter("OptArgb") });
            dot.Bind(Layoutable.MarginProperty, LayoutBinding("dotgap"));

            var badge = new Border();
            panel.Children.Add(badge);
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.Bind(Border.BackgroundProperty, new Binding("BadgeColor") { Converter = FindConverter("OptArgb") });
            badge.Bind(Decorator.PaddingProperty, LayoutBinding("badgepad"));
            badge.Bind(Border.CornerRadiusProperty, LayoutBinding("badgeradius"));

            var title = new KoreanTextBlock();
            badge.Child = title;
            title.Classes.Add("ct");
            // Each class switches on or off with its boolean, and several can be active at once,
            // so styles keyed on these classes decide alignment, trimming and wrapping.
            title.BindClass("sec", new Binding("IsSection"), null);
            title.BindClass("right", new Binding("IsRight"), null);
            title.BindClass("center", new Binding("IsCenter"), null);
            title.BindClass("trim", new Binding("IsTrim"), null);
            title.BindClass("wrap", new Binding("IsWrap"), null);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            title.Bind(TextBlock.LineHeightProperty, new Binding("LineHeight"));
            title.Bind(TextBlock.MaxLinesProperty, new Binding("MaxLines"));
            title.Bind(TextBlock.FontWeightProperty, new Binding("FontWeight") { Converter = FindConverter("CardWeight") });
            title.Bind(Layoutable.WidthProperty, new Binding("TitleWidth"));
            title.BindClass("custom", new Binding("IsCustom"), null);

            return panel;
        }

        /// <summary>
        /// With no Path, the binding passes the whole DataContext to the converter, along with the
        /// part name such as gap or badgepad.
        /// </summary>
        private Binding LayoutBinding(string part) =>
            new Binding { Converter = FindConverter("CardLayout"), ConverterParameter = part };

        /// <summary>
        /// The `as` cast yields null when the key is missing or is not a converter, and a binding
        /// with a null converter passes its value through unchanged.
        /// </summary>
        private IValueConverter FindConverter(string key) => this.FindResource(key) as IValueConverter;
    }
}
