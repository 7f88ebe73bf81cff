/*
 * Builds the drilldown list's row visuals in code: a data template for summary items, a clickable
 * relationship row, and the title/subtitle stack both reuse. Text is bound by property name to the
 * row's data context, so row objects need Title, Subtitle and ValueText, plus Rank and RowKey for
 * relationship rows. Each row is a DockPanel whose last child, the title stack, fills the space
 * left by the docked parts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>
/// Content of the insight drilldown dialog — the list of drilldown rows.
/// </summary>
public partial class InsightDrilldownView : UserControl
{
	/// <summary>
	/// Both callback arguments are ignored, so every realized item gets a fresh summary row that
	/// binds against that item.
	/// </summary>
	private static readonly IDataTemplate SummaryRowTemplate =
		new FuncDataTemplate<SummaryRowVm>((_, _) => BuildSummaryRow());

	private static Button BuildRelationshipRow()
	{
		var row = new Button();
		row.Classes.Add("plainRow");
		// The row's data context is the item, so the command is taken from the data context of the
		// nearest enclosing ItemsControl, with the item's RowKey as its parameter.
		row.Bind(Button.CommandProperty, new Binding("DataContext.OpenRowCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
			{
				AncestorType = typeof(ItemsControl),
			},
		});
		row.Bind(Button.CommandParameterProperty, new Binding("RowKey"));

		var rank = new TextBlock
		{
			FontSize = 11,
			FontWeight = FontWeight.Bold,
			Width = 22,
			TextAlignment = TextAlignment.Right,
			Margin = new Thickness(0, 0, 6, 0),
		};
		DockPanel.SetDock(rank, Dock.Left);
		rank.Bind(TextBlock.TextProperty, new Binding("Rank"));
		BindForeground(rank, "LanreraSystemSecondaryLabelBrush");

		var value = new TextBlock
		{
			FontSize = 11,
			FontWeight = FontWeight.SemiBold,
			VerticalAlignment = VerticalAlignment.Center,
		};
		DockPanel.SetDock(value, Dock.Right);
		value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
		BindForeground(value, "LanreraSystemLabelBrush");

		var panel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
		panel.Children.Add(rank);
		panel.Children.Add(value);
		// Added last, so the DockPanel gives the title stack the width left between rank and
		// value, and ellipsis trimming applies within it.
		panel.Children.Add(BuildTitleStack());

		row.Content = panel;
		return row;
	}

	private static DockPanel BuildSummaryRow()
	{
		var value = new TextBlock
		{
			FontSize = 11,
			FontWeight = FontWeight.SemiBold,
			VerticalAlignment = VerticalAlignment.Center,
		};
		DockPanel.SetDock(value, Dock.Right);
		value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
		BindForeground(value, "LanreraSystemLabelBrush");

		var panel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
		// Same order as the relationship row: the docked value first, then the filling title
		// stack.
		panel.Children.Add(value);
		panel.Children.Add(BuildTitleStack());
		return panel;
	}

	private static StackPanel BuildTitleStack()
	{
		var title = new TextBlock
		{
			FontSize = 12,
			FontWeight = FontWeight.Medium,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		BindForeground(title, "LanreraSystemLabelBrush");

		var subtitle = new TextBlock
		{
			FontSize = 11,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
		BindForeground(subtitle, "LanreraSystemSecondaryLabelBrush");

		var stack = new StackPanel();
		stack.Children.Add(title);
		stack.Children.Add(subtitle);
		return stack;
	}
}
