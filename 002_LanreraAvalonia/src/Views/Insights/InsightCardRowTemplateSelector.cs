/*
 * Picks one of three assignable Avalonia data templates for an insight card row according to its
 * kind, and lets Build hand the row to that template.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class AccountColorBreakdownView : global::Avalonia.Controls.UserControl
{
}

// Templates an InsightCardRow by Kind. Falls through to the
// single template when nothing matches.
public sealed class InsightCardRowTemplateSelector : IDataTemplate
{
    public IDataTemplate? Single { get; set; }
    public IDataTemplate? Pair { get; set; }
    public IDataTemplate? LeftRight { get; set; }

    public bool Match(object? data) => data is InsightCardRow;

    /// <summary>
    /// Returns null whenever the picked property is unset; a Pair row with Pair left null gets no
    /// control rather than the Single template.
    /// </summary>
    public Control? Build(object? param) => Pick(param)?.Build(param);

    private IDataTemplate? Pick(object? item)
    {
        if (item is InsightCardRow row)
        {
            return row.Kind switch
            {
                InsightCardRowKind.Pair      => Pair,
                InsightCardRowKind.LeftRight => LeftRight,
                _                            => Single
            };
        }

        // Only reachable through a direct Build call, since Match rejects non-row data.
        return Single;
    }
}
