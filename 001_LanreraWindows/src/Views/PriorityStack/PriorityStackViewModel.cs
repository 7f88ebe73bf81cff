using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Lanrera.Windows.Views.PriorityStack;

/// <summary>긴급스택창 바인딩 행 — 메일의 표시용 투영.</summary>
public sealed record PriorityStackRow(
    string Id, string Sender, string Subject, string Summary, string TimeAgo, string Initial, uint AvatarArgb);

/// <summary>
/// 「긴급스택창」 — 수신함에서 급한 순으로 뽑아낸 이메일 스택. × = 치워 둠(창에서만 — 저장하지 않음).
/// </summary>
public class PriorityStackViewModel : ObservableObject
{
    /// <summary>
    /// Rows are read only from the inbox of one mailbox: the session account when it is a linked
    /// mailbox, otherwise the primary linked one (see InboxAccountAsync).
    /// </summary>
    private readonly IEmailRepository _emails;
    private readonly SessionManager _session;
    private readonly LinkedEmailManager? _linkedEmails;

    // 바인딩 면 — 멤버는 인터페이스로 받지 말고 구체 행 타입(면을 넓히지 않음)
    public ObservableCollection<PriorityStackRow> Stack { get; } = [];

    /// <summary>창 제목 옆 개수 칩(Stack에서 파생).</summary>
    public string CountSuffixText => InsightLocalizer.L("priorityStack.countSuffix", Stack.Count);

    // ── 커맨드 ──
    /// <summary>새로고침 커맨드.</summary>
    public IAsyncRelayCommand RefreshCommand { get; }

    /// <summary>스택에서 치우기 버튼용 커맨드 — 활성 행에서 제거(수신함에는 손대지 않음).</summary>
    public IRelayCommand<PriorityStackRow?> DismissCommand { get; }

    public PriorityStackViewModel(IEmailRepository emails, SessionManager session, LinkedEmailManager? linkedEmails = null)
    {
        _emails = emails;
        _session = session;
        _linkedEmails = linkedEmails;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Dismiss only changes the in-memory collection. The next refresh reloads everything, so
        // dismissed rows come back.
        DismissCommand = new RelayCommand<PriorityStackRow?>(r =>
        {
            if (r is not null) Stack.Remove(r); // 창에서만 — 저장하지 않는다
        });
        // CountSuffixText is derived, so any add, remove or clear must raise its change
        // notification, including each Add during refresh.
        Stack.CollectionChanged += (_, __) => OnPropertyChanged(nameof(CountSuffixText));

        // Fire-and-forget from the constructor: the view model shows an empty stack until the
        // first load finishes, and an exception from that load is not observed here.
        RefreshAsync();
    }

    /// <summary>수신함에서 다시 뽑아 맨 위가 가장 급한 순으로 싣는다.</summary>
    public async Task RefreshAsync()
    {
        var account = await InboxAccountAsync();
        if (string.IsNullOrEmpty(account))
        {
            Serilog.Log.Information("[긴급스택] 새로고침 건너뜀 reason=no_account");
            return;
        }
        // Only the first 200 inbox mails are ranked. Older mail beyond that page never appears.
        var items = await _emails.GetEmailsAsync(account, "inbox", 0, 200);
        // Clearing after the await keeps the old rows visible while the fetch runs.
        Stack.Clear();
        var flagged = 0; var unread = 0;
        foreach (var e in Sort(items))
        {
            if (e.IsFlagged) flagged++;
            if (!e.IsRead) unread++;
            Stack.Add(ToRow(e));
        }
        Serilog.Log.Information("[긴급스택] 새로고침 account={Account} → {N}통 flagged={Flagged} unread={Unread}",
            ActionLog.Account(account), Stack.Count, flagged, unread);
    }

    /// <summary>
    /// The sign-in identity need not be a mailbox (a Google sign-in that links a custom IMAP
    /// account): then the primary linked mailbox is ranked, as the mail sidebar picks it.
    /// </summary>
    private async Task<string?> InboxAccountAsync()
    {
        var account = _session.CurrentUserEmail;
        if (_linkedEmails is null) return account;
        var linked = await _linkedEmails.ListAsync();
        if (linked.Any(u => string.Equals(u.Email, account, System.StringComparison.OrdinalIgnoreCase))) return account;
        return (linked.FirstOrDefault(u => u.IsPrimary) ?? linked.FirstOrDefault())?.Email ?? account;
    }

    // 점수 내림차순 — 플래그 +100, 안 읽음 +30, 하루 지날 때마다 −1. 스택 맨 위가 가장 급하다.
    private static IEnumerable<EmailEntity> Sort(IEnumerable<EmailEntity> items)
    {
        var sorted = new List<EmailEntity>(items);
        // Descending comparison. List.Sort is unstable, so mails with equal scores have no
        // guaranteed order.
        sorted.Sort((a, b) => Score(b).CompareTo(Score(a)));
        return sorted;
    }

    /// <summary>
    /// Future timestamps clamp to 0 days, and a missing timestamp also counts as 0, so neither one
    /// raises the score.
    /// </summary>
    private static int AgeDays(EmailEntity e) =>
        e.Timestamp is { } ts ? System.Math.Max(0, (int)(System.DateTime.UtcNow - ts.ToUniversalTime()).TotalDays) : 0;

    private static PriorityStackRow ToRow(EmailEntity e)
    {
        // The avatar colour is keyed by the address when present, otherwise by the sender text.
        var (sender, email) = (e.Sender ?? string.Empty, string.IsNullOrEmpty(e.Email) ? (e.Sender ?? string.Empty) : e.Email);
        return new(e.Id, sender, e.Subject ?? string.Empty, e.AiSummary ?? string.Empty,
            e.Timestamp is { } ts ? RowFormat.TimeAgo(ts) : string.Empty, RowFormat.Initial(sender), RowFormat.AvatarArgb(email));
    }

    /// <summary>
    /// Example: a flagged, unread mail 5 days old scores 100+30−5=125. An unflagged, unread mail 0
    /// days old scores 30. After 100 days a flagged mail ties with a fresh unflagged one (0 vs 0
    /// when both are read).
    /// </summary>
    internal static int Score(EmailEntity x) =>
        (x.IsFlagged ? 100 : 0) + (!x.IsRead ? 30 : 0) - AgeDays(x);
}
