/*
 * Builds the template for a forward row as a vertical stack of three small text lines, each cut
 * off with an ellipsis: a name, a forward summary and a meta summary, all bound to a ForwardRowVm.
 * BuildForwardRowTemplate wraps BuildRowContent in a template, so each row that is shown gets its
 * own control tree, and its bindings resolve against the row object given as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    /// <summary>
    /// Each text line pairs its text binding with a Has* flag bound to IsVisible, so a row with no
    /// value for that line hides the line instead of showing an empty one.
    /// </summary>
    private static Control BuildRowContent()
    {
        return new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Vertical,
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    // Only the name line uses medium weight and the primary foreground. The two
                    // summary lines below share the secondary foreground.
                    [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding(nameof(ForwardRowVm.Name))
                    {
                        // OneTime reads the value once when the binding resolves, so later
                        // property-change notifications from the row are not picked up by this
                        // line.
                        Mode = global::Avalonia.Data.BindingMode.OneTime
                    },
                    [!IsVisibleProperty] = new global::Avalonia.Data.Binding(nameof(ForwardRowVm.HasName))
                    {
                        Mode = global::Avalonia.Data.BindingMode.OneTime
                    },
                    FontSize = 11,
                    FontWeight = global::Avalonia.Media.FontWeight.Medium,
                    [!TextBlock.ForegroundProperty] = new global::Avalonia.Data.Binding(nameof(ForwardRowVm.PrimaryForeground)) { Mode = global::Avalonia.Data.BindingMode.OneTime },
                    TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding(
                        nameof(ForwardRowVm.ForwardSummary))
                    {
                        Mode = global::Avalonia.Data.BindingMode.OneTime
                    },
                    [!IsVisibleProperty] = new global::Avalonia.Data.Binding(nameof(ForwardRowVm.HasForward))
                    {
                        Mode = global::Avalonia.Data.BindingMode.OneTime
                    },
                    FontSize = 11,
                    [!TextBlock.ForegroundProperty] = new global::Avalonia.Data.Binding(nameof(ForwardRowVm.SecondaryForeground)) { Mode = global::Avalonia.Data.BindingMode.OneTime },
                    TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding(
                        nameof(ForwardRowVm.MetaSummary))
                    {
                        Mode = global::Avalonia.Data.BindingMode.OneTime
                    },
                    [!IsVisibleProperty] = new global::Avalonia.Data.Binding(nameof(ForwardRowVm.HasMeta))
                    {
                        Mode = global::Avalonia.Data.BindingMode.OneTime
                    },
                    FontSize = 11,
                    [!TextBlock.ForegroundProperty] = new global::Avalonia.Data.Binding(nameof(ForwardRowVm.SecondaryForeground)) { Mode = global::Avalonia.Data.BindingMode.OneTime },
                    TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis
                }
            }
        };
    }

    private static IDataTemplate BuildForwardRowTemplate()
    {
        // The row argument is discarded, so the new controls get their values only from the data
        // context the host assigns, through the bindings above.
        return new FuncDataTemplate<ForwardRowVm>((row, _) => BuildRowContent());
    }
}
