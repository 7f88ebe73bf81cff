/*
 * Builds the state for the relationship drilldown view in two phases. The constructor turns
 * sections of an already-computed InsightDocument into ExpandableList row collections right away.
 * LoadAsync then asks InsightDrilldownService for contact communication rates and multi-recipient
 * mail, and raises change notifications for the properties derived from them. Show* flags hide a
 * block whose lists are empty. Opening a contact detail creates a child view model that shares the
 * same service, accounts and period, and its close callback clears SelectedContactDetail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.ViewModels.Insights;

namespace Lanrera.Windows.Views.Insights;

/// <summary>关系与协作深度视图的 ViewModel。</summary>
public partial class RelationshipDrilldownViewModel : ObservableObject
{
    /// <summary>
    /// Kept after construction so that LoadAsync and each contact detail window query the same
    /// accounts and period.
    /// </summary>
    private readonly InsightDrilldownService _service;
    private readonly IReadOnlyList<string> _accounts;
    private readonly InsightPeriod _period;
    /// <summary>
    /// Starts true, so ShowOutbound and ShowInbound report true before any data exists and their
    /// blocks are visible during loading.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;
    /// <summary>
    /// Stays null until LoadAsync succeeds; the derived properties read a null list as a total of
    /// zero.
    /// </summary>
    [ObservableProperty] private ExpandableList<ContactCommRow>? _contactComm;
    [ObservableProperty] private ExpandableList<MultiRecipientMailRow>? _outbound;
    [ObservableProperty] private ExpandableList<MultiRecipientMailRow>? _inbound;

    /// <summary>
    /// Each title is looked up through L on every read and raises no change notification, so a
    /// binding sees the text current when it first reads it.
    /// </summary>
    public string CollaboratorsTitle => InsightDrilldownViewModel.L("insight.rel.topCollaborators");
    public string ContactCommTitle => InsightDrilldownViewModel.L("insight.activity.contactCommRate");
    public string HumanOnlyLabel => InsightDrilldownViewModel.L("insight.activity.humanOnly");
    public string ColContactLabel => InsightDrilldownViewModel.L("insight.table.contact");
    public string ColReceivedLabel => InsightDrilldownViewModel.L("insight.table.inbox");
    public string ColSentLabel => InsightDrilldownViewModel.L("insight.table.outbox");
    public string ColCommRateLabel => InsightDrilldownViewModel.L("insight.table.commRate");
    public string TopSendersTitle => InsightDrilldownViewModel.L("insight.rel.topSenders");
    public string TopRecipientsTitle => InsightDrilldownViewModel.L("insight.rel.topRecipients");
    public string OneWayTitle => InsightDrilldownViewModel.L("insight.rel.oneWay");
    public string NewContactsTitle => InsightDrilldownViewModel.L("insight.rel.newContacts");
    public string TrendTitle => InsightDrilldownViewModel.L("insight.rel.trendTitle");
    public string OrgExchangeTitle => InsightDrilldownViewModel.L("insight.rel.orgExchange");
    public string ColSenderLabel => InsightDrilldownViewModel.L("insight.table.sender");
    public string ColForwardTargetLabel => InsightDrilldownViewModel.L("insight.rel.forwardTarget");
    public string ColOriginalSenderLabel => InsightDrilldownViewModel.L("insight.rel.originalSender");
    public string ColSubjectLabel => InsightDrilldownViewModel.L("insight.table.subject");
    public string ColMyAccountLabel => InsightDrilldownViewModel.L("insight.table.myAccount");

    /// <summary>
    /// These lists are set only in the constructor, so the Show* and title properties built on them
    /// never need change notifications.
    /// </summary>
    public ExpandableList<CollaboratorRowVm> Collaborators { get; }
    public ExpandableList<ContactRankRowVm> TopSenders { get; }
    public ExpandableList<ContactRankRowVm> TopRecipients { get; }
    /// <summary>
    /// The block shows when at least one of the two lists has items, so an empty senders list alone
    /// does not hide recipients.
    /// </summary>
    public bool ShowSenderRecipient => TopSenders.HasAny || TopRecipients.HasAny;
    public ExpandableList<SummaryRowVm> OneWayReceive { get; }
    public ExpandableList<SummaryRowVm> OneWaySend { get; }
    public bool ShowOneWay => OneWayReceive.HasAny || OneWaySend.HasAny;
    /// <summary>
    /// The list's Total is passed as a format argument, so the heading carries the count, for
    /// example 12 receive-only contacts.
    /// </summary>
    public string OneWayReceiveTitle => InsightDrilldownViewModel.L("insight.rel.receiveOnly", OneWayReceive.Total);
    public string OneWaySendTitle => InsightDrilldownViewModel.L("insight.rel.sendOnly", OneWaySend.Total);
    public ExpandableList<NewContactRowVm> NewReceived { get; }
    public ExpandableList<NewContactRowVm> NewSent { get; }
    public bool ShowNewContacts => NewReceived.HasAny || NewSent.HasAny;
    public string NewReceivedTitle => InsightDrilldownViewModel.L("insight.rel.firstReceived", NewReceived.Total);
    public string NewSentTitle => InsightDrilldownViewModel.L("insight.rel.firstSent", NewSent.Total);
    public ExpandableList<TrendRowVm> TrendRows { get; }
    public ExpandableList<DomainRowVm> DomainRows { get; }
    public ExpandableList<ForwardRowVm> ForwardReceived { get; }
    public ExpandableList<ForwardRowVm> ForwardSent { get; }
    public bool ShowForwardShare => ForwardReceived.HasAny || ForwardSent.HasAny;
    public string ForwardReceivedTitle => InsightDrilldownViewModel.L("insight.rel.forwardReceived", ForwardReceived.Total);
    public string ForwardSentTitle => InsightDrilldownViewModel.L("insight.rel.forwardSent", ForwardSent.Total);
    /// <summary>
    /// Unlike ShowOutbound, this ignores IsLoading, so the communication-rate block stays hidden
    /// until loaded rows exist.
    /// </summary>
    public bool ShowContactComm => (ContactComm?.Total ?? 0) > 0;
    /// <summary>
    /// While loading this is true whatever the data; afterwards it needs a non-null list with Total
    /// above zero.
    /// </summary>
    public bool ShowOutbound => IsLoading || (Outbound?.Total ?? 0) > 0;
    public bool ShowInbound => IsLoading || (Inbound?.Total ?? 0) > 0;
    public string OutboundTitle => InsightDrilldownViewModel.L("insight.rel.multiRecipient", Outbound?.Total ?? 0);
    public string InboundTitle => InsightDrilldownViewModel.L("insight.rel.coReceived", Inbound?.Total ?? 0);

    public RelationshipDrilldownViewModel(InsightDrilldownService service, InsightDocument document,
        IReadOnlyList<string> accounts, InsightPeriod period)
    {
        _service = service;
        _accounts = accounts;
        _period = period;
        // The command wraps OpenContactDetail, which rejects null arguments and blank emails
        // itself.
        OpenContactDetailCommand = new RelayCommand<ContactDetailNavArgs>(OpenContactDetail);

        // Each section is the first one of its type; a missing section or missing data falls back
        // to an empty list through the ?? new() defaults.
        var collab = document.Sections.FirstOrDefault(s => s.TypeOrNull() == InsightSectionType.TopCollaborators);
        var collabData = collab?.GetData<CollaboratorData>();
        // Ranks are 1-based from list order: the third contact gets rank 3.
        Collaborators = new ExpandableList<CollaboratorRowVm>((collabData?.Contacts ?? new()).Select((c, i) => new CollaboratorRowVm(i + 1, c)));
        var senders = document.Sections.FirstOrDefault(s => s.TypeOrNull() == InsightSectionType.TopSenders);
        var sendersData = senders?.GetData<ContactListData>();
        TopSenders = new ExpandableList<ContactRankRowVm>((sendersData?.Contacts ?? new()).Select((c, i) => new ContactRankRowVm(i + 1, c)));
        var recipients = document.Sections.FirstOrDefault(s => s.TypeOrNull() == InsightSectionType.TopRecipients);
        var recipientsData = recipients?.GetData<ContactListData>();
        // Uses the same row type as TopSenders, and senderRole false marks these rows as
        // recipients.
        TopRecipients = new ExpandableList<ContactRankRowVm>((recipientsData?.Contacts ?? new()).Select((c, i) => new ContactRankRowVm(i + 1, c, senderRole: false)));
        var oneWay = document.Sections.FirstOrDefault(s => s.TypeOrNull() == InsightSectionType.OneWayRelationship);
        var oneWayData = oneWay?.GetData<OneWayRelationshipData>();
        OneWayReceive = new ExpandableList<SummaryRowVm>((oneWayData?.ReceiveOnly ?? new()).Select(c => new SummaryRowVm(c.Name, c.Email, c.Count)));
        OneWaySend = new ExpandableList<SummaryRowVm>((oneWayData?.SendOnly ?? new()).Select(c => new SummaryRowVm(c.Name, c.Email, c.Count)));
        var newContacts = document.Sections.FirstOrDefault(s => s.TypeOrNull() == InsightSectionType.NewContacts);
        var newData = newContacts?.GetData<NewContactsData>();
        // Only received first contacts get showSubject true; sent ones are built without the
        // subject.
        NewReceived = new ExpandableList<NewContactRowVm>((newData?.Received ?? new()).Select(c => new NewContactRowVm(c, showSubject: true)));
        NewSent = new ExpandableList<NewContactRowVm>((newData?.Sent ?? new()).Select(c => new NewContactRowVm(c, showSubject: false)));
        var trend = document.Sections.FirstOrDefault(s => s.TypeOrNull() == InsightSectionType.RelationshipTrend);
        var trendData = trend?.GetData<RelationshipTrendData>();
        TrendRows = new ExpandableList<TrendRowVm>((trendData?.Contacts ?? new()).Select(c => new TrendRowVm(c)));
        var domain = document.Sections.FirstOrDefault(s => s.TypeOrNull() == InsightSectionType.DomainAnalysis);
        var domainData = domain?.GetData<DomainAnalysisData>();
        DomainRows = new ExpandableList<DomainRowVm>((domainData?.Domains ?? new()).Select(d => new DomainRowVm(d)));
        var forward = document.Sections.FirstOrDefault(s => s.TypeOrNull() == InsightSectionType.RecipientGroupShared);
        var forwardData = forward?.GetData<RecipientGroupSharedData>();
        // Both forward lists are filled only when the two totals add up to more than zero. With
        // totals of 0 and 0 they stay empty even if the item lists hold entries.
        var hasForward = forwardData is not null && forwardData.TotalForwardedSent + forwardData.TotalForwardedReceived > 0;
        ForwardReceived = new ExpandableList<ForwardRowVm>((hasForward ? forwardData!.ReceivedItems : new()).Select(i => new ForwardRowVm(i, sent: false)));
        ForwardSent = new ExpandableList<ForwardRowVm>((hasForward ? forwardData!.SentItems : new()).Select(i => new ForwardRowVm(i, sent: true)));
    }

    /// <summary>
    /// Fills the lists that need a live query. On an exception it logs, clears IsLoading and
    /// returns, leaving ContactComm, Outbound and Inbound null.
    /// </summary>
    public async Task LoadAsync()
    {
        RelationshipResult r;
        try
        {
            r = await _service.ComputeRelationshipAsync(_accounts, _period);
        }
        catch (Exception ex)
        {
            // Logs the section name, the exception and the number of accounts queried.
            InsightDrilldownViewModel.LoadFailedForLog("Relationship", ex, _accounts.Count);
            IsLoading = false;
            return;
        }
        ContactComm = new ExpandableList<ContactCommRow>(r.ContactComm.Select(c => new ContactCommRow(c)));
        // The boolean marks direction, false for outbound and true for inbound, and i passes each
        // mail's position in the result.
        Outbound = new ExpandableList<MultiRecipientMailRow>(r.Outbound.Select((m, i) => new MultiRecipientMailRow(m, false, i)));
        Inbound = new ExpandableList<MultiRecipientMailRow>(r.Inbound.Select((m, i) => new MultiRecipientMailRow(m, true, i)));

        // Notify the properties computed from ContactComm / Outbound / Inbound.
        // 通知从 ContactComm/Outbound/Inbound 计算的属性重新求值。
        OnPropertyChanged(nameof(ShowContactComm));
        // The titles embed Total, which changed when the lists were replaced, so they are re-read
        // here.
        OnPropertyChanged(nameof(OutboundTitle));
        OnPropertyChanged(nameof(InboundTitle));

        // Outbound and Inbound are already set at this point, so clearing IsLoading makes the Show
        // flags fall through to the data check.
        IsLoading = false;
        // Now that IsLoading=false, ShowOutbound/ShowInbound resolve to actual data condition
        // 现在 IsLoading=false,ShowOutbound/ShowInbound 解析为真实数据条件
        OnPropertyChanged(nameof(ShowOutbound));
        OnPropertyChanged(nameof(ShowInbound));
    }

    // ---- 下钻详情窗(P1.2 Sub 3.1)---- Drill-down detail window
    public IRelayCommand<ContactDetailNavArgs> OpenContactDetailCommand { get; }
    /// <summary>
    /// Non-null means a detail window is open; the generated property drives IsContactDetailOpen.
    /// </summary>
    [ObservableProperty] private ContactDetailDrilldownViewModel? _selectedContactDetail;
    public bool IsContactDetailOpen => SelectedContactDetail is not null;

    /// <summary>
    /// IsContactDetailOpen is computed, so this generated hook raises its change whenever the
    /// selection changes, including when the close callback sets it to null.
    /// </summary>
    partial void OnSelectedContactDetailChanged(ContactDetailDrilldownViewModel? value)
        => OnPropertyChanged(nameof(IsContactDetailOpen));

    private void OpenContactDetail(ContactDetailNavArgs? args)
    {
        // A missing argument or a blank email opens nothing and keeps any current selection.
        if (args is null || string.IsNullOrWhiteSpace(args.Email)) return;
        var vm = new ContactDetailDrilldownViewModel(_service, _accounts, _period, args,
            () => SelectedContactDetail = null);
        SelectedContactDetail = vm;
        // The view model is selected before its load starts, so the window is shown first and
        // fills in as data arrives.
        vm.LoadAsync();
    }

}
