/*
 * Builds the text shown on one contact's detail page. The constructor fills the fixed header
 * straight from the navigation args: the name, the email, the total and the in/out counts.
 * LoadAsync then awaits the service's per-contact statistics and writes them into the observable
 * fields and the TopThreads list. IsLoading starts true and is cleared whether the load succeeds
 * or throws. On failure every metric keeps its "-" placeholder or stays null.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Windows.ViewModels.Insights;

public sealed class ContactThreadRowVm
{
    public string Subject { get; }
    public string CountText { get; }

    public ContactThreadRowVm(ContactThreadSummary summary)
    {
        Subject = summary.Subject;
        // The localized count text takes the thread's message count as its format argument.
        CountText = InsightDrilldownViewModel.L("insight.unit.count", summary.Count);
    }
}

public partial class ContactDetailDrilldownViewModel : ObservableObject
{
    private readonly InsightDrilldownService _service;
    private readonly IReadOnlyList<string> _accounts;
    private readonly InsightPeriod _period;
    private readonly ContactDetailNavArgs _args;

    /// <summary>
    /// Starts true so the page shows its loading state from construction until LoadAsync returns by
    /// either path.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private string _autoMailValue = "-";
    [ObservableProperty] private bool _showAutoBadge;
    [ObservableProperty] private string _readRateValue = "-";
    [ObservableProperty] private string _bidirectionalValue = "-";
    [ObservableProperty] private bool _hasTopThreads;
    [ObservableProperty] private string? _firstContactText;
    [ObservableProperty] private string? _lastContactText;

    public IRelayCommand BackCommand { get; }

    public string Name { get; }
    public string Email { get; }
    public string TotalText { get; }
    public string InOutText { get; }

    public ObservableCollection<ContactThreadRowVm> TopThreads { get; } = new();

    public string BackLabel => InsightDrilldownViewModel.L("common.back");
    public string AutoMailLabel => InsightDrilldownViewModel.L("insight.contact.autoMail");
    public string ReadRateLabel => InsightDrilldownViewModel.L("insight.contact.readRate");
    public string BidirectionalLabel => InsightDrilldownViewModel.L("insight.contact.bidirectionalRatio");
    public string TopThreadsLabel => InsightDrilldownViewModel.L("insight.contact.topThreads");
    public string AutoBadgeLabel => InsightDrilldownViewModel.L("insight.contact.auto");

    public ContactDetailDrilldownViewModel(
        InsightDrilldownService service,
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        ContactDetailNavArgs args,
        Action onBack)
    {
        _service = service;
        _accounts = accounts;
        _period = period;
        _args = args;
        BackCommand = new RelayCommand(onBack);

        // A null or empty name falls back to a localized placeholder, so the header never shows a
        // blank name.
        Name = string.IsNullOrEmpty(args.Name)
            ? InsightDrilldownViewModel.L("insight.contact.noName")
            : args.Name;
        Email = args.Email;

        // The header total comes from the navigation args, not from the loaded result, so it is
        // known before LoadAsync runs.
        int total = args.Inbound + args.Outbound;
        TotalText = InsightDrilldownViewModel.L("insight.contact.totalItems", total);
        InOutText = InsightDrilldownViewModel.L("insight.contact.inOutCount", args.Inbound, args.Outbound);
    }

    public async Task LoadAsync()
    {
        ContactDetailItem result;
        try
        {
            result = await _service.ComputeContactDetailAsync(
                _accounts, _period, _args.Email, _args.Name, _args.Inbound, _args.Outbound);
        }
        catch (Exception ex)
        {
            // The failure is logged with the account count, and loading is cleared so the page
            // leaves its loading state showing the placeholders.
            InsightDrilldownViewModel.LoadFailedForLog("ContactDetail", ex, _accounts.Count);
            IsLoading = false;
            return;
        }

        AutoMailValue = FormatPercent(result.AutoMailRatio);
        // The threshold is strict, so a ratio of exactly 0.8 shows no badge.
        ShowAutoBadge = result.AutoMailRatio > 0.8;
        ReadRateValue = FormatPercent(result.ReadRate);

        if (result.TotalCount > 0)
        {
            // The ratio is the smaller direction over the larger, for example inbound 30 and
            // outbound 10 give 10 / 30, shown as "33%". Taking the max with 1 keeps the divisor
            // non-zero even if both counts are 0.
            int minCount = Math.Min(result.Inbound, result.Outbound);
            int maxCount = Math.Max(Math.Max(result.Inbound, result.Outbound), 1);
            double bidRatio = (double)minCount / maxCount;
            BidirectionalValue = FormatPercent(bidRatio);
        }
        else
        {
            // With no messages the ratio has no meaning, so the placeholder is kept.
            BidirectionalValue = "-";
        }

        // Clearing first means a repeat load replaces the rows instead of appending to them.
        TopThreads.Clear();
        foreach (var thread in result.TopThreads)
            TopThreads.Add(new ContactThreadRowVm(thread));
        HasTopThreads = TopThreads.Count > 0;

        // The contact texts are set only when the result carries a date; otherwise they stay null.
        if (result.FirstSeenAt is { } first)
            FirstContactText = InsightDrilldownViewModel.L("insight.contact.firstContact", FormatDate(first));
        if (result.LastSeenAt is { } last)
            LastContactText = InsightDrilldownViewModel.L("insight.contact.lastContact", FormatDate(last));

        IsLoading = false;
    }

    /// <summary>
    /// The ratio is scaled to a percent and rounded with Math.Round's default to-even rule, so
    /// 0.456 gives "46%" and 0.125 gives 12.5, which becomes "12%". The invariant culture keeps the
    /// digits independent of the user's locale.
    /// </summary>
    private static string FormatPercent(double ratio)
        => Math.Round(ratio * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Dates use a fixed year-month-day form in the invariant culture, whatever the user's locale.
    /// </summary>
    private static string FormatDate(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
