/*
 * Loads the inbound drilldown: per-account read-path rows first, then the cross tables. Each
 * account row from the inbound result is wrapped once, and that same instance goes into PerAccount
 * and also into the latency and pattern lists when it has that data. The cross tables begin with
 * an all-accounts group followed by one group per account. An exception from either service call
 * is logged and stops further filling, so the lists may be partly filled. IsLoading is cleared
 * afterwards in every case.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Insights;
using Lanrera.Windows.Views.Insights.Charts;

namespace Lanrera.Windows.ViewModels.Insights;

public partial class InboundDrilldownViewModel : ObservableObject
{
    private readonly InsightDrilldownService _service;
    private readonly IReadOnlyList<string> _accounts;
    private readonly InsightPeriod _period;

    [ObservableProperty] private bool _isLoading = true;

    /// <summary>
    /// The legend is built once, when the view model is created.
    /// </summary>
    public IReadOnlyList<LegendEntry> PathLegend { get; } = ReadPathRowVm.Legend();
    public ObservableCollection<ReadPathRowVm> PerAccount { get; } = new();
    public ObservableCollection<ReadPathRowVm> LatencyAccounts { get; } = new();
    public ObservableCollection<ReadPathRowVm> PatternAccounts { get; } = new();
    public ObservableCollection<CrossTableGroup> CrossTables { get; } = new();

    public string ReadPathTitle => InsightDrilldownViewModel.L("insight.drill.readPath");
    public string ReadLatencyLabel => InsightDrilldownViewModel.L("insight.card.avgDelay");
    public string ColDivisionLabel => InsightDrilldownViewModel.L("insight.table.division");
    public string ColReceivedLabel => InsightDrilldownViewModel.L("insight.table.inbox");
    public string ColReadLabel => InsightDrilldownViewModel.L("insight.table.readCount");
    public string ColReadRateLabel => InsightDrilldownViewModel.L("insight.table.readRate");
    public string ColSentLabel => InsightDrilldownViewModel.L("insight.table.outbox");
    public string ColTotalLabel => InsightDrilldownViewModel.L("insight.table.total");
    public string ColShareLabel => InsightDrilldownViewModel.L("insight.table.shareOfTotal");
    public string ReadRateTitle => InsightDrilldownViewModel.L("insight.cross.userReadRate");
    public string LatencyTitle => InsightDrilldownViewModel.L("insight.card.avgDelay");
    public string PatternTitle => InsightDrilldownViewModel.L("insight.drill.readTimePattern");

    public InboundDrilldownViewModel(InsightDrilldownService service, IReadOnlyList<string> accounts, InsightPeriod period)
    {
        _service = service;
        _accounts = accounts;
        _period = period;
    }

    public async Task LoadAsync()
    {
        try
        {
            var d = await _service.ComputeInboundAsync(_accounts, _period);
            // Each row gets its position in the service's order, starting at 0 for the first
            // account.
            int idx = 0;
            foreach (var row in d.PerAccount)
            {
                // One instance is shared by the lists it joins, not copied into each.
                var vm = new ReadPathRowVm(row, idx++);
                PerAccount.Add(vm);
                if (vm.HasLatency) LatencyAccounts.Add(vm);
                if (vm.HasPattern) PatternAccounts.Add(vm);
            }
            // This runs only after the inbound call has succeeded; if that call throws, no cross
            // tables are computed.
            var cross = await _service.ComputeCrossTableAsync(_accounts, _period);
            // The all-accounts group is added before any per-account group, so it always comes
            // first.
            CrossTables.Add(new CrossTableGroup(InsightDrilldownViewModel.L("insight.cross.allAccounts"), cross.All, isAllAccounts: true));
            foreach ((string account, CrossTableData data) in cross.PerAccount)
                CrossTables.Add(new CrossTableGroup(account, data));
        }
        catch (Exception ex)
        {
            InsightDrilldownViewModel.LoadFailedForLog("Inbound", ex, _accounts.Count);
        }
        // This sits outside the try, so it runs after both success and a logged failure.
        IsLoading = false;
    }
}
