using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// 교차표 축 — 어느 축을 행에 올릴지 고른다.
/// </summary>
public enum CrossAxis { ReadStatus, Category, SenderType, HourBlock, Weekday }

/// <summary>
/// 교차표 축 선택지 한 항목. 아이콘 키는 토글 버튼 안에 둔다.
/// </summary>
public partial class CrossAxisOption : ObservableObject {
    /// <summary>이 선택지가 나타내는 축.</summary>
    public CrossAxis Axis { get; }
    /// <summary>표시 이름.</summary>
    public string DisplayName { get; }
    /// <summary>토글 버튼 안 아이콘 키.</summary>
    public string IconKey { get; }

    /// <summary>표시 이름·아이콘 키를 지정해 만든다.</summary>
    /// <param name="axis">이 선택지가 나타내는 축.</param>
    /// <param name="name">표시 이름.</param>
    /// <param name="iconKey">토글 버튼 안 아이콘 키.</param>
    /// <param name="selected">초기 선택 여부.</param>
    public CrossAxisOption(CrossAxis axis, string name, string iconKey, bool selected) {
        Axis = axis;
        DisplayName = name;
        IconKey = iconKey;
        // Sets the backing field directly so building an option raises no change notice before any
        // view is bound to it.
        _isSelected = selected;
    }
    /// <summary>선택 여부 — 토글 버튼의 선택 테두리가 이를 따른다.</summary>
    [ObservableProperty] private bool _isSelected;
}

/// <summary>
/// 인사이트 교차표의 표 한 행. 메일 본문·이름·주소는 싣지 않고 건수와 비율만 담는다.
/// 행은 불변 값이다 — Rows가 통째로 바뀌므로 행 개별 변경 통지가 필요하지 않다.
/// </summary>
public sealed record CrossTableRow(string Label, int Inbox, int ReadCount, string ReadRate, int Outbox, int Total, string Share);

/// <summary>
/// 인사이트 뷰 중 교차표. 섹션 하나를 받아 표시한다.
/// </summary>
public sealed partial class InsightCrossTableViewModel : ObservableObject
{
    /// <summary>표 데이터를 꺼낼 섹션.</summary>
    private readonly InsightSection _section;
    /// <summary>뷰 제목 — 섹션 종류의 표시 이름, 없으면 섹션 유형 문자열.</summary>
    public string Title { get; }
    /// <summary>불러오는 중이 아니고 표시할 행이 없음 — 빈 표시.</summary>
    public bool IsEmpty => Rows.Count == 0 && !IsLoading;
    /// <summary>빈 상태 문구.</summary>
    public string EmptyLabel => InsightLocalizer.L("insight.cross.empty");

    /// <summary>교차표 축 선택지.</summary>
    public ObservableCollection<CrossAxisOption> Axes { get; } = new();
    /// <summary>축 선택 명령 — 토글 버튼의 Command가 바인딩으로 잡는다.</summary>
    public IRelayCommand<CrossAxisOption> SelectAxisCommand { get; }

    /// <summary>첫 열 머리글.</summary>
    public string ColAxisLabel => InsightLocalizer.L("insight.table.division");
    /// <summary>수신함 열 머리글.</summary>
    public string ColInboxLabel => InsightLocalizer.L("insight.table.inbox");
    /// <summary>읽음 열 머리글.</summary>
    public string ColReadLabel => InsightLocalizer.L("insight.table.readCount");
    /// <summary>읽음 비율 열 머리글.</summary>
    public string ColReadRateLabel => InsightLocalizer.L("insight.table.readRate");
    /// <summary>송신함 열 머리글.</summary>
    public string ColOutboxLabel => InsightLocalizer.L("insight.table.outbox");
    /// <summary>전체 열 머리글.</summary>
    public string ColTotalLabel => InsightLocalizer.L("insight.table.total");
    /// <summary>전체 대비 비중 열 머리글.</summary>
    public string ColShareLabel => InsightLocalizer.L("insight.table.shareOfTotal");

    /// <summary>불러오는 중 여부 — IsEmpty가 함께 바뀐다.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;

    /// <summary>IsEmpty가 참조하는 행 표시 목록 — 통째로 대입한다(행은 불변 값).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private IReadOnlyList<CrossTableRow> _rows = new List<CrossTableRow>();

    /// <summary>섹션에서 제목을 잡고 축 선택지와 행을 만든다.</summary>
    /// <param name="section">표시할 섹션.</param>
    public InsightCrossTableViewModel(InsightSection section)
    {
        _section = section;
        // Falls back to the raw section type string when the type is not recognised or has no
        // display name.
        Title = section.TypeOrNull()?.DisplayName() ?? section.SectionType;
        SelectAxisCommand = new RelayCommand<CrossAxisOption>(SelectAxis);

        // 축 선택지 — 첫 항목(카테고리)이 초기 선택된 축이다.
        Axes.Add(new CrossAxisOption(CrossAxis.Category, InsightLocalizer.L("insight.axis.category"), "LanreraIcon.Tray", true));
        Axes.Add(new CrossAxisOption(CrossAxis.ReadStatus, InsightLocalizer.L("insight.axis.readStatus"), "LanreraIcon.EnvelopeOpen", false));
        Axes.Add(new CrossAxisOption(CrossAxis.SenderType, InsightLocalizer.L("insight.axis.senderType"), "LanreraIcon.PersonQuestionmark", false));
        Axes.Add(new CrossAxisOption(CrossAxis.HourBlock, InsightLocalizer.L("insight.axis.hourBlock"), "LanreraIcon.Clock", false));
        Axes.Add(new CrossAxisOption(CrossAxis.Weekday, InsightLocalizer.L("insight.axis.weekday"), "LanreraIcon.Calendar", false));
        // Rows are built once here; IsLoading is never set in this class, so IsEmpty depends only
        // on the row count unless a caller changes it.
        Rows = BuildRows();
    }

    /// <summary>고른 축만 선택 상태로 두고 행을 다시 만든다.</summary>
    private void SelectAxis(CrossAxisOption? opt)
    {
        // A null parameter, for example from a binding with no item, is logged and ignored so the
        // current selection and rows stay as they are.
        if (opt is null) { Log.Information("[인사이트/교차표] 축 선택 거절 reason=no_option section={Section}", ActionLog.Id(_section.SectionType)); return; }

        // Reference equality picks exactly one option; an option not in Axes leaves every toggle
        // cleared while rows are still rebuilt.
        foreach (CrossAxisOption c in Axes) c.IsSelected = (c == opt);
        // BuildRows does not read the selected axis, so every axis yields the same two rows; the
        // reassignment only raises change notices for Rows and IsEmpty.
        Rows = BuildRows();
        Log.Information("[인사이트/교차표] 축 선택 axis={Axis} rows={Rows} section={Section}", opt.Axis.ToString(), Rows.Count, ActionLog.Id(_section.SectionType));
    }

    /// <summary>시간 외 섹션 데이터로 전체 행과 시간 외 행을 만든다. 데이터가 없으면 빈 목록.</summary>
    private List<CrossTableRow> BuildRows()
    {
        var rows = new List<CrossTableRow>();
        // When the section holds no AfterHoursData the list stays empty, and IsEmpty turns true
        // once loading has finished.
        if (_section.GetData<AfterHoursData>() is { } d)
        {
            int total = d.Total;
            // Share divides by the overall total; with a zero total it shows "-" instead of
            // dividing by zero, so 12 after-hours out of 48 gives 25% to one decimal.
            string Share(int n) => total > 0 ? StringNormalizer.FormatPercentage((double)n / total, 1) : "-";
            // Both rows reuse the same in-app read count and read rate, so the overall row shows
            // the after-hours read figure too; a missing count shows as 0.
            int ib = d.AppReadAfterHours ?? 0;
            // A missing read ratio shows "-" rather than 0%, so no data stays distinct from
            // nothing read.
            string rr = d.AppReadRatio is { } v ? StringNormalizer.FormatPercentage(v, 1) : "-";
            rows.Add(new CrossTableRow(InsightLocalizer.L("insight.card.totalAll"), d.TotalReceived, ib, rr, d.TotalSent, d.Total, Share(d.Total)));
            rows.Add(new CrossTableRow(InsightLocalizer.L("insight.cross.afterHoursLabel"), d.CountReceived, ib, rr, d.CountSent, d.Count, Share(d.Count)));
        }
        return rows;
    }
}
