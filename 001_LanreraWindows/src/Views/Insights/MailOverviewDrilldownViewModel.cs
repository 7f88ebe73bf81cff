/*
 * Loads one mail-overview result per account and turns it into bindable chart data and tables for
 * the drilldown view. LoadAsync calls the service once, gives each account a palette color by its
 * index, and then appends rows to the collections: a category share row, weekday and hour bar
 * groups, weekday-by-time cross tables, automated-mail ratio tables and work versus after-hours
 * tables. When there is more than one account, an all-accounts table comes before the per-account
 * tables. Collections are never cleared, so a second LoadAsync call appends a second set of rows.
 * The sealed classes below are immutable rows that carry preformatted text and ARGB colors.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Insights.Charts;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// 邮件概览钻取主视图模型：类目占比、时间分布（星期/小时）、星期×时段交叉表、自动化邮件占比与非工作时间分析。
/// 数据经 <b>InsightDrilldownService</b> 按账户计算，图表与表格皆由各账户结果直出（多账户时另加合计表）。
/// </summary>
public partial class MailOverviewDrilldownViewModel : ObservableObject
{
	/// <summary>
	/// Set by the constructor and read only by the service call in LoadAsync.
	/// </summary>
	private readonly InsightDrilldownService _service;
	private readonly IReadOnlyList<string> _accounts;
	private readonly InsightPeriod _period;

	/// <summary>卡片标题的可绑定文案（走 <see cref="InsightLocalizer"/>）。</summary>
	public string CategoryShareTitle => L("insight.cross.categoryShare");
	public string TimePatternTitle => L("insight.cross.timePattern");
	public string WeekdayReceivedTitle => L("insight.cross.inboxByWeekday");
	public string HourReceivedTitle => L("insight.cross.inboxByTime");
	public string AutoByInboxTitle => L("insight.card.autoByInbox");
	public string AfterHoursTitle => L("insight.cross.afterHours");
	/// <summary>共享表列标题（"自动化邮件"/"合计"/"占比"/"收件箱类目"/"工作时段"/"非工作时段"/"非工作时段占比"）。</summary>
	public string ColAutoMailLabel => L("insight.card.autoMail");
	public string ColTotalLabel => L("insight.table.total");
	public string ColRatioLabel => L("insight.card.autoMailRatio");
	public string ColInboxCategoryLabel => L("insight.axis.category");
	public string ColWorkHoursLabel => L("insight.card.workHours");
	public string ColAfterHoursLabel => L("insight.card.afterHoursLabel");
	public string ColAfterHoursRatioLabel => L("insight.cross.afterHoursRatio");

	/// <summary>
	/// Starts true so the view can show a loading state before LoadAsync finishes. Both the failure
	/// path and the success path set it to false.
	/// </summary>
	[ObservableProperty]
	private bool _isLoading = true;

	public ObservableCollection<LegendEntry> Legend { get; } = new();
	public ObservableCollection<CategoryShareRowVm> CategoryRows { get; } = new();
	public ObservableCollection<CrossGridVm> WeekdayHourTables { get; } = new();
	public ObservableCollection<AutoMailAccountVm> AutoTables { get; } = new();
	public ObservableCollection<AfterHoursTableVm> AfterHoursTables { get; } = new();

	[ObservableProperty]
	private IReadOnlyList<BarGroup>? _weekdayGroups;

	[ObservableProperty]
	private IReadOnlyList<BarGroup>? _hourGroups;

	[ObservableProperty]
	private IReadOnlyList<uint>? _seriesColors;

	public MailOverviewDrilldownViewModel(InsightDrilldownService service,
		IReadOnlyList<string> accounts, InsightPeriod period)
	{
		_service = service;
		_accounts = accounts;
		_period = period;
	}

	private static string L(string key, params object[] args) => InsightLocalizer.L(key, args);

	/// <summary>
	/// Indexed by weekday number, with 0 for Sunday through 6 for Saturday. The same index selects
	/// from WeekdayDistribution, AutoByWeekday and the rows of WeekdayHourGrid.
	/// </summary>
	private static readonly string[] WeekdayKeys =
	    {
		    "insight.weekday.sun", "insight.weekday.mon", "insight.weekday.tue", "insight.weekday.wed",
		    "insight.weekday.thu", "insight.weekday.fri", "insight.weekday.sat",
	    };

	/// <summary>图表上的星期顺序：周一（1）→ 周五（5）→ 周六（6）→ 周日（0）。</summary>
	private static readonly int[] WeekdayOrder = { 1, 2, 3, 4, 5, 6, 0 };

	public async Task LoadAsync()
	{
		MailOverviewResult result;
		try
		{
			result = await _service.ComputeMailOverviewAsync(_accounts, _period);
		}
		catch (Exception ex)
		{
			// On failure the error is logged and every collection stays empty. IsLoading is still
			// cleared so the view does not wait forever.
			InsightDrilldownViewModel.LoadFailedForLog("MailOverview", ex, _accounts.Count);
			IsLoading = false;
			return;
		}

		// 多账户配色：按序循环取色板
		var palette = InsightDrilldownViewModel.AcctPalette();
		// Account i gets palette[i % Count]; with a three-color palette, five accounts get colors
		// 0,1,2,0,1. The legend, bar series and table dots all use colors[i], so an account keeps
		// one color throughout.
		var colors = result.PerAccount.Select((a, i) => palette[i % palette.Count]).ToList();
		var data = result.PerAccount;
		SeriesColors = colors;
		for (var i = 0; i < data.Count; i++)
		        Legend.Add(new LegendEntry(data[i].Email, colors[i]));

		// 类目占比（单行"未分类"，各账户色 @70%）
		int grandTotal = data.Sum(a => a.CategoryTotal);
		// With a grand total of zero, no category row is added. Otherwise there is a single
		// uncategorized row fixed at 100%, and its segments are sized by each account's
		// CategoryTotal at 70% alpha.
		if (grandTotal > 0)
		{
			var segs = data.Select((a, i) =>
				new ChartSegment(a.CategoryTotal, InsightDrilldownViewModel.Alpha(colors[i], 0.7))).ToList();
			CategoryRows.Add(new CategoryShareRowVm(
				L("insight.mcp.uncategorized"),
				L("insight.unit.count", grandTotal), "100%", segs));
		}

		// 邮件时间分布（星期/小时）：每组一值一账户
		WeekdayGroups = WeekdayOrder.Select(d => new BarGroup(L(WeekdayKeys[d]),
			data.Select(a => (double)a.WeekdayDistribution[d]).ToList())).ToList();
		// The weekday groups above follow WeekdayOrder, so Monday comes first. There are 24 hour
		// groups, but only every third hour (0, 3, … 21) gets a label. Each group holds one value
		// per account in data order, which matches SeriesColors.
		HourGroups = Enumerable.Range(0, 24).Select(h => new BarGroup(
			h % 3 == 0 ? h.ToString(CultureInfo.InvariantCulture) : string.Empty,
			data.Select(a => (double)a.HourDistribution[h]).ToList())).ToList();

		// The combined grid adds up all accounts cell by cell over 7 weekdays by 8 three-hour
		// buckets. It expects every account's grid to be at least that size.
		if (data.Count > 1)
		{
			// 跨账户总计仅在多账户时显示
			var wh = new int[7][];
			for (var d = 0; d < 7; d++)
			{
				wh[d] = new int[8];
				foreach (var a in data)
					for (var c = 0; c < 8; c++)
						wh[d][c] += a.WeekdayHourGrid[d][c];
			}
			WeekdayHourTables.Add(BuildCrossGrid(L("insight.cross.allAccounts"), wh, null));
		}
		// Per-account cross tables follow the combined one and carry the account color. The
		// combined table's dot is null.
		for (var i = 0; i < data.Count; i++)
		{
			WeekdayHourTables.Add(BuildCrossGrid(data[i].Email, data[i].WeekdayHourGrid, colors[i]));
		}

		// The automated-mail tables have no combined version, only one per account.
		for (var i = 0; i < data.Count; i++)
		{
			AutoTables.Add(BuildAutoTable(data[i], colors[i]));
		}

		// The combined after-hours table sums work-hours and after-hours counts over all accounts
		// before the ratio is computed.
		if (data.Count > 1)
		{
			AfterHoursTables.Add(BuildAfterHoursTable(L("insight.cross.allAccounts"),
				data.Sum(a => a.WorkHoursCount), data.Sum(a => a.AfterHoursCount), null));
		}
		for (var i = 0; i < data.Count; i++)
		{
			AfterHoursTables.Add(BuildAfterHoursTable(data[i].Email,
				data[i].WorkHoursCount, data[i].AfterHoursCount, colors[i]));
		}

		IsLoading = false;
	}

	/// <summary>
	/// The headers are the eight buckets "0-2" … "21-23" plus a total column, nine in all. maxVal
	/// starts at 1, so an all-zero grid still divides safely.
	/// </summary>
	private static CrossGridVm BuildCrossGrid(string title, int[][] grid, uint? dot)
	{
		var headers = Enumerable.Range(0, 8).Select(b => $"{b * 3}-{b * 3 + 2}").ToList();
		headers.Add(L("insight.table.total"));
		int maxVal = 1;
		for (var d = 0; d < 7; d++)
			for (var c = 0; c < 8; c++) maxVal = Math.Max(maxVal, grid[d][c]);
		var critical = InsightDrilldownViewModel.Tok("LanreraCritical", InsightDrilldownViewModel.Rgb(0xff3b30));
		var warning = InsightDrilldownViewModel.Tok("LanreraWarning", InsightDrilldownViewModel.Rgb(0xff9500));
		var primary = InsightDrilldownViewModel.Tok("LanreraTextPrimary", InsightDrilldownViewModel.Rgb(0x1d1d1f));
		var secondary = InsightDrilldownViewModel.Tok("LanreraTextSecondary", InsightDrilldownViewModel.Rgb(0x8e8e93));
		// Picks a cell color from its share of the grid maximum. With maxVal 10, a cell of 8 is
		// critical, 5 is warning, 4 is primary and 0 is secondary.
		uint heat(int v)
		{
			if (v <= 0) return secondary;
			double p = (double)v / maxVal;
			if (p >= 0.8) return critical;
			if (p >= 0.5) return warning;
			return primary;
		}

		var rows = new List<CrossGridRowVm>();
		foreach (var d in WeekdayOrder)
	{
		var cells = new List<GridCellVm>();
		int rowSum = 0;
		for (var c = 0; c < 8; c++)
		{
			int v = grid[d][c];
			rowSum += v;
			// A cell is bold only when it equals the grid maximum and is positive, so ties for the
			// peak are all bold.
			cells.Add(new GridCellVm(v.ToString(CultureInfo.InvariantCulture), heat(v), v == maxVal && v > 0));
		}
			// The row total cell is always bold and never heat-colored.
			cells.Add(new GridCellVm(rowSum.ToString(CultureInfo.InvariantCulture), primary, true));
			rows.Add(new CrossGridRowVm(L(WeekdayKeys[d]), cells));
		}
		// The footer sums each bucket down all seven weekdays. The bottom-right cell adds those
		// sums, so it equals the sum of the row totals.
		var footer = new List<GridCellVm>();
		int grand = 0;
		for (var c = 0; c < 8; c++)
		{
			int s = WeekdayOrder.Sum(d => grid[d][c]);
			grand += s;
			footer.Add(new GridCellVm(s.ToString(CultureInfo.InvariantCulture), primary, true));
		}
		footer.Add(new GridCellVm(grand.ToString(CultureInfo.InvariantCulture), primary, true));
		var grid7 = new CrossGridRowVm(L("insight.table.total"), footer);
		return new CrossGridVm(title, dot, L("insight.cross.weekdayHourDesc"), headers, rows, grid7);
	}

	private static AutoMailAccountVm BuildAutoTable(OverviewAccount a, uint color)
	{
		// The header ratio compares AutoTotal with Received and falls back to 0 when nothing was
		// received; 30 of 100 shows as "… 30%".
		double headerPct = a.Received > 0 ? (double)a.AutoTotal / a.Received : 0;

		// inbox-category auto ratio rows（uncategorized）
		var inboxRows = new List<AutoRatioRowVm>
		{
			Row(L("insight.mcp.uncategorized"), a.AutoTotal, a.CategoryTotal),
		};
		// 自动化邮件根据收件时间的比例（星期）
		var weekday = WeekdayOrder.Select(d => Row(
			L(WeekdayKeys[d]), a.AutoByWeekday[d], a.WeekdayDistribution[d])).ToList();
		// 自动化邮件根据收件时间的比例（小时，3 小时块）
		var hour = new List<AutoRatioRowVm>();
		// Hour rows merge three hourly counts into one block total. For b=2 this is hours 6, 7 and
		// 8, labeled "6-8", and it is compared against AutoByHourBlock[2].
		for (var b = 0; b < 8; b++)
		{
			int total = 0;
			for (var h = b * 3; h < b * 3 + 3; h++) total += a.HourDistribution[h];
			hour.Add(Row($"{b * 3}-{b * 3 + 2}", a.AutoByHourBlock[b], total));
		}

		return new AutoMailAccountVm(a.Email, color,
			$"{L("insight.card.autoMailRatio")} {headerPct * 100:0}%",
			inboxRows, weekday, hour);
	}

	/// <summary>
	/// The ratio is auto/total and becomes 0 when total is 0. The "0" format rounds, so 1 of 3
	/// shows "33%". Highlighting needs a ratio strictly above 0.5, so exactly 50% stays in the
	/// primary color.
	/// </summary>
	internal static AutoRatioRowVm Row(string label, int auto, int total)
	{
		double pct = total > 0 ? (double)auto / total : 0;
		// 占比超过 50% 用强调色，否则用主文字色
		var brush = pct > 0.5
			? InsightDrilldownViewModel.Tok("LanreraNav.Agent.Base", InsightDrilldownViewModel.Rgb(0xf28026))
			: InsightDrilldownViewModel.Tok("LanreraTextPrimary", InsightDrilldownViewModel.Rgb(0x1d1d1f));
		return new AutoRatioRowVm(label,
			auto.ToString(CultureInfo.InvariantCulture),
			total.ToString(CultureInfo.InvariantCulture),
			$"{pct * 100:0}%", brush);
	}

	/// <summary>非工作时间分析的一张表（全账户或单账户）。</summary>
	private static AfterHoursTableVm BuildAfterHoursTable(string title, int work, int after, uint? dot)
	{
		var warning = InsightDrilldownViewModel.Tok("LanreraWarning", InsightDrilldownViewModel.Rgb(0xff9500));
		var primary = InsightDrilldownViewModel.Tok("LanreraTextPrimary", InsightDrilldownViewModel.Rgb(0x1d1d1f));
		// This local Row hides the static Row. It captures work and after, so the uncategorized
		// row and the bold total row show the same numbers. The ratio is after/(work+after): 70
		// work and 30 after gives 30%, which stays primary, while 31 after of 101 gives warning.
		AfterHoursRowVm Row(string label, bool bold)
		{
		int total = work + after;
		double pct = total > 0 ? (double)after / total : 0;
		return new AfterHoursRowVm(label,
			work.ToString(CultureInfo.InvariantCulture), after.ToString(CultureInfo.InvariantCulture),
			total.ToString(CultureInfo.InvariantCulture), $"{pct * 100:0}%",
			pct > 0.3 ? warning : primary, bold);
	}
		var rows = new List<AfterHoursRowVm>
		{
			Row(L("insight.mcp.uncategorized"), false),
		};
		return new AfterHoursTableVm(title, dot, rows, Row(L("insight.table.total"), true));
	}
}

/// <summary>
/// One horizontal share row: a label, a preformatted count, a percent text and the colored segments
/// of its stacked bar.
/// </summary>
public sealed class CategoryShareRowVm
{
	public string Label { get; }
	public string CountText { get; }
	public string PercentText { get; }
	public IReadOnlyList<ChartSegment> Segments { get; }

	public CategoryShareRowVm(string label, string countText, string percentText,
		IReadOnlyList<ChartSegment> segments)
	{
		Label = label;
		CountText = countText;
		PercentText = percentText;
		Segments = segments;
	}
}

/// <summary>
/// One table cell with display text, an ARGB color and a bold flag.
/// </summary>
public sealed class GridCellVm
{
	public string Text { get; }
	public uint Brush { get; }
	public bool Bold { get; }

	public GridCellVm(string text, uint brush, bool bold)
	{
		Text = text;
		Brush = brush;
		Bold = bold;
	}
}

public sealed class CrossGridRowVm
{
	public string Label { get; }
	public IReadOnlyList<GridCellVm> Cells { get; }

	public CrossGridRowVm(string label, IReadOnlyList<GridCellVm> cells)
	{
		Label = label;
		Cells = cells;
	}
}

/// <summary>
/// One weekday-by-time table. Its Rows follow WeekdayOrder and each has nine cells, matching
/// HeaderCells.
/// </summary>
public sealed class CrossGridVm
{
	public string Title { get; }
	/// <summary>
	/// Null for the all-accounts table, which has no single account color.
	/// </summary>
	public uint? DotArgb { get; }
	public string Description { get; }
	/// <summary>表头单元 9 个：`0-2..21-23` + 合计。</summary>
	public IReadOnlyList<string> HeaderCells { get; }
	public IReadOnlyList<CrossGridRowVm> Rows { get; }
	/// <summary>底部合计行（含右下角总合计）。</summary>
	public CrossGridRowVm Footer { get; }

	public CrossGridVm(string title, uint? dot, string description,
		IReadOnlyList<string> headerCells, IReadOnlyList<CrossGridRowVm> rows,
		CrossGridRowVm footer)
	{
		Title = title;
		DotArgb = dot;
		Description = description;
		HeaderCells = headerCells;
		Rows = rows;
		Footer = footer;
	}
}

/// <summary>
/// One ratio row for the automated-mail tables. Its texts are preformatted and RatioArgb marks
/// ratios above half.
/// </summary>
public sealed class AutoRatioRowVm
{
	public string Label { get; }
	public string AutoText { get; }
	public string TotalText { get; }
	public string RatioText { get; }
	public uint RatioArgb { get; }

	public AutoRatioRowVm(string label, string autoText, string totalText,
		string ratioText, uint ratioBrush)
	{
		Label = label;
		AutoText = autoText;
		TotalText = totalText;
		RatioText = ratioText;
		RatioArgb = ratioBrush;
	}
}

public sealed class AutoMailAccountVm
{
	public string Email { get; }
	public uint DotArgb { get; }
	/// <summary>表头占比文案，如 <c>自动化邮件占比 30%</c>。</summary>
	public string HeaderRatioText { get; }
	/// <summary>按收件类目的行（首列：类目名）。</summary>
	public IReadOnlyList<AutoRatioRowVm> InboxRows { get; }
	/// <summary>按星期的行（首列：星期名）。</summary>
	public IReadOnlyList<AutoRatioRowVm> WeekdayRows { get; }
	/// <summary>按时段的行（首列：`0-2..21-23` 3 小时块），8 行。</summary>
	public IReadOnlyList<AutoRatioRowVm> HourRows { get; }

	/// <summary>
	/// These labels are resolved on every get, so bindings inside each account's table can reach
	/// them from this object.
	/// </summary>
	public string ColAutoMailLabel => L("insight.card.autoMail");
	public string ColTotalLabel => L("insight.table.total");
	public string ColRatioLabel => L("insight.card.autoMailRatio");
	public string WeekdayReceivedLabel => L("insight.cross.inboxByWeekday");
	public string HourReceivedLabel => L("insight.cross.inboxByTime");
	private static string L(string key, params object[] args) => InsightLocalizer.L(key, args);

	public AutoMailAccountVm(string email, uint dot, string headerRatioText,
		IReadOnlyList<AutoRatioRowVm> inboxRows, IReadOnlyList<AutoRatioRowVm> weekdayRows,
		IReadOnlyList<AutoRatioRowVm> hourRows)
	{
		Email = email;
		DotArgb = dot;
		HeaderRatioText = headerRatioText;
		InboxRows = inboxRows;
		WeekdayRows = weekdayRows;
		HourRows = hourRows;
	}
}

/// <summary>
/// One row of the after-hours table. Bold is set only for its total row.
/// </summary>
public sealed class AfterHoursRowVm
{
	public string Label { get; }
	public string WorkText { get; }
	public string AfterText { get; }
	public string TotalText { get; }
	public string RatioText { get; }
	public uint RatioArgb { get; }
	public bool Bold { get; }

	public AfterHoursRowVm(string label, string workText, string afterText, string totalText,
		string ratioText, uint ratioBrush, bool bold)
	{
		Label = label;
		WorkText = workText;
		AfterText = afterText;
		TotalText = totalText;
		RatioText = ratioText;
		RatioArgb = ratioBrush;
		Bold = bold;
	}
}
