/*
 * Backs the full-page mail activity drilldown: the constructor stores the service, account list
 * and period and builds the activity legend, and LoadAsync then fetches one MailActivityResult and
 * copies it into bindable collections and expandable AI lists. All tables start empty and
 * IsLoading starts true, so the page shows a loading state until LoadAsync finishes, whether it
 * succeeds or fails. Several properties are computed from other state and do not raise change
 * events on their own, so LoadAsync raises them by hand once the data is in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Insights.Charts;
using static Lanrera.Windows.Views.Insights.InsightDrilldownViewModel;

namespace Lanrera.Windows.Views.Insights;

/// <summary>Full-page: mail activity statistics.</summary>
public partial class MailActivityDrilldownViewModel : ObservableObject
{
    private readonly InsightDrilldownService _service;
    private readonly IReadOnlyList<string> _accounts;
    private readonly InsightPeriod _period;

    /// <summary>
    /// Starts true so the page shows its loading state before LoadAsync runs; LoadAsync sets it
    /// false on both the failure and success paths.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;

    /// <summary>Per-account summary.</summary>
    public ObservableCollection<AccountActivityRow> AccountSummaries { get; } = [];
    /// <summary>By-inbox table (all accounts aggregated).</summary>
    public ObservableCollection<InboxTableRow> ByInbox { get; } = [];
    /// <summary>Time-block table (all accounts aggregated).</summary>
    public ObservableCollection<ActivityTableRow> ByHour { get; } = [];
    /// <summary>Weekday table (all accounts aggregated).</summary>
    public ObservableCollection<ActivityTableRow> ByWeekday { get; } = [];
    /// <summary>Per-account detail block: one heading per account + panels.</summary>
    public ObservableCollection<PerAccountTableGroup> PerAccount { get; } = [];

    /// <summary>Summary card visible only with 2+ accounts.</summary>
    public bool ShowAccountSummaries => AccountSummaries.Count > 1;
    /// <summary>By-inbox table empty state.</summary>
    public bool ByInboxEmpty => ByInbox.Count == 0;

    // ── AI suggestion follow-through ──
    public string AiSuggestedTitle => InsightLocalizer.L("insight.ai.suggestedNotDone");
    public string AiDoneTitle => InsightLocalizer.L("insight.ai.doneWithoutSuggestion");
    /// <summary>
    /// Before loading, AiSuggested is null, so the count text is built from 0 rather than failing.
    /// </summary>
    public string AiSuggestedCountText => InsightLocalizer.L("insight.unit.count", AiSuggested?.Total ?? 0);
    public string AiDoneCountText => InsightLocalizer.L("insight.unit.count", AiDone?.Total ?? 0);
    /// <summary>
    /// Also true before loading, because a null list counts as a total of 0.
    /// </summary>
    public bool AiSuggestedEmpty => (AiSuggested?.Total ?? 0) == 0;
    public bool AiDoneEmpty => (AiDone?.Total ?? 0) == 0;
    [ObservableProperty] private ExpandableList<AiItemRow>? _aiSuggested;
    [ObservableProperty] private ExpandableList<AiItemRow>? _aiDone;

    /// <summary>Legend colors.</summary>
    public IReadOnlyList<LegendEntry> ActivityLegend { get; }

    public string AccountTrendTitle => InsightLocalizer.L("insight.activity.accountTrend");
    public string ByInboxTitle => InsightLocalizer.L("insight.activity.byInbox");
    public string ByHourTitle => InsightLocalizer.L("insight.activity.byHour");
    public string ByWeekdayTitle => InsightLocalizer.L("insight.activity.byWeekday");
    public string NoDataLabel => InsightLocalizer.L("insight.table.noData");
    public string ColInboxLabel => InsightLocalizer.L("insight.activity.inbox");
    public string ColTimeSlotLabel => InsightLocalizer.L("insight.table.timeSlot");
    public string ColWeekdayLabel => InsightLocalizer.L("insight.axis.weekday");
    public string ColReceivedLabel => InsightLocalizer.L("insight.table.inbox");
    public string ColRepliedLabel => InsightLocalizer.L("insight.table.reply");
    public string ColReplyRateLabel => InsightLocalizer.L("insight.table.replyRate");
    public string ColSentLabel => InsightLocalizer.L("insight.table.outbox");
    public string ColResponseTimeLabel => InsightLocalizer.L("insight.table.responseTime");
    public string ColMyAccountLabel => InsightLocalizer.L("insight.ai.colAccount");
    public string ColCounterpartLabel => InsightLocalizer.L("insight.ai.colContact");
    public string ColMailSubjectLabel => InsightLocalizer.L("insight.ai.colSubject");
    public string ColSentTimeLabel => InsightLocalizer.L("insight.ai.colSentAt");
    public string ColKindLabel => InsightLocalizer.L("insight.ai.colKind");

    public MailActivityDrilldownViewModel(
        InsightDrilldownService service, IReadOnlyList<string> accounts, InsightPeriod period)
    {
        _service = service;
        _accounts = accounts;
        _period = period;

        // Each legend color comes from a Tok lookup given an Rgb value; the first three entries
        // are drawn at 0.6 opacity, while the self-sent gray is built at 0.1.
        var blue = Tok("LanreraNav.Network.Base", Rgb(0x2666D9));      // new mail — neutral
        var ok = Tok("LanreraSuccess", Rgb(0x33C759));                 // reply green
        var violet = Tok("LanreraNav.Agent.Base", Rgb(0xF28026));      // forward
        var gray = Alpha(Tok("LanreraSystemGrayBrush", Rgb(0x8E8E93)), 0.1); // self-sent
        ActivityLegend =
        [
            new(InsightLocalizer.L("insight.activity.newMail"), Alpha(blue, 0.6)),
            new(InsightLocalizer.L("insight.activity.reply"), Alpha(ok, 0.6)),
            new(InsightLocalizer.L("insight.activity.forward"), Alpha(violet, 0.6)),
            new(InsightLocalizer.L("insight.activity.selfSend"), gray)
        ];
    }

    public async Task LoadAsync()
    {
        // On failure the result is never assigned: the method logs the error with the account
        // count, clears IsLoading and returns, leaving every collection empty and the AI lists
        // null.
        MailActivityResult r;
        try
        {
            r = await _service.ComputeMailActivityAsync(_accounts, _period);
        }
        catch (Exception ex)
        {
            LoadFailedForLog("MailActivity", ex, _accounts.Count);
            IsLoading = false;
            return;
        }

        // Each row receives its index and a flag for the final row; with three summaries the
        // indices are 0, 1 and 2, and only index 2 gets true.
        for (var i = 0; i < r.AccountSummaries.Count; i++)
            AccountSummaries.Add(new AccountActivityRow(r.AccountSummaries[i], i, i == r.AccountSummaries.Count - 1));
        // ByInbox on the result is a single optional aggregate, so the table has at most one row
        // and ByInboxEmpty stays true when it is null.
        if (r.ByInbox is { } inbox) ByInbox.Add(new InboxTableRow(inbox));
        foreach (var h in r.ByHour) ByHour.Add(ActivityTableRow.Hour(h));
        foreach (var w in r.ByWeekday) ByWeekday.Add(ActivityTableRow.Weekday(w));
        // Each account group receives this view model, so group rows can bind to the shared column
        // labels.
        foreach (var a in r.PerAccount)
            PerAccount.Add(new PerAccountTableGroup(
                a.Email,
                a.ByInbox is { } ib ? [new InboxTableRow(ib)] : [],
                a.ByHour.Select(ActivityTableRow.Hour).ToList(),
                a.ByWeekday.Select(ActivityTableRow.Weekday).ToList(),
                this));
        // Both AI lists take the same arguments 5 and 10; the true or false flag marks whether a
        // row is a suggested-not-done item or a done-without-suggestion item.
        AiSuggested = new ExpandableList<AiItemRow>(r.SuggestedNotDone.Select(i => new AiItemRow(i, true)),
            5, 10);
        AiDone = new ExpandableList<AiItemRow>(r.DoneWithoutSuggestion.Select(i => new AiItemRow(i, false)),
            5, 10);
        // The generated AiSuggested and AiDone setters notify only those two properties, so the
        // count and empty texts that depend on them are raised here.
        OnPropertyChanged(nameof(AiSuggestedCountText));
        OnPropertyChanged(nameof(AiDoneCountText));
        OnPropertyChanged(nameof(AiSuggestedEmpty));
        OnPropertyChanged(nameof(AiDoneEmpty));
        // These two depend on collection counts, and adding items does not notify them, so they
        // must be raised after the collections are filled.
        OnPropertyChanged(nameof(ShowAccountSummaries));
        OnPropertyChanged(nameof(ByInboxEmpty));
        // Set last so the loading state clears only after every collection and property
        // notification is in place.
        IsLoading = false;
    }
}
