using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.Proposal;

/// <summary>
/// Static helpers never throw to the UI: contact lookups fall back to an empty list or null, and
/// send failures come back as a ShareOutcome with a localized message.
/// </summary>
public static class ShareComposer
{
    /// <summary>계정의 네트워크 연락처 — 주소마다 하나, 이름은 처음으로 비어 있지 않은 것. 실패하면 빈 목록.</summary>
    public static async Task<IReadOnlyList<ShareContact>> ContactsAsync(string account)
    {
        try
        {
            // Require throws when the store is not registered; the catch below turns that into an
            // empty list, just like a failed lookup.
            var contacts = await AppServices.Require<NetworkCanvasStore>().ListContactsAsync(account, default);
            return contacts
                .Where(c => !string.IsNullOrWhiteSpace(c.PrimaryEmail))
                .GroupBy(c => c.PrimaryEmail, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ShareContact(g.Key, g.Select(x => x.DisplayName).FirstOrDefault(n => !string.IsNullOrEmpty(n))))
                .ToList();
        }
        catch
        {
            return Array.Empty<ShareContact>();
        }
    }

    /// <summary>검색어 없이 주소록에서 추천하는 수신자.</summary>
    public static IReadOnlyList<ShareContact> Suggestions(int limit = 15) =>
        Directory(d => d.SearchContacts(string.Empty, limit));

    /// <summary>주소록에서 검색어로 찾은 수신자.</summary>
    public static IReadOnlyList<ShareContact> Search(string query, int limit = 6) =>
        Directory(d => d.SearchContacts(query, limit));

    /// <summary>주소록 서비스가 있고 연락처가 하나라도 있는지.</summary>
    public static bool HasDirectory
    {
        get
        {
            try
            {
                // Having no provider, no registered directory, or a throwing HasContacts all read
                // as "no directory". The UI never sees an exception here.
                return AppServices.Provider?.GetService<ContactDirectory>()?.HasContacts ?? false;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>주소록에 캐시된 표시 이름. 없거나 실패하면 null.</summary>
    public static string? DisplayName(string email)
    {
        try
        {
            return AppServices.Provider?.GetService<ContactDirectory>()?.CachedDisplayName(email);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shared path for Suggestions and Search. A missing service or a failing query gives an empty
    /// list, and blank display names become null.
    /// </summary>
    private static IReadOnlyList<ShareContact> Directory(Func<ContactDirectory, IReadOnlyList<ContactSuggestion>> query)
    {
        try
        {
            var directory = AppServices.Provider?.GetService<ContactDirectory>();
            if (directory is null)
                return Array.Empty<ShareContact>();
            return query(directory)
                .Select(c => new ShareContact(c.Email, string.IsNullOrWhiteSpace(c.DisplayName) ? null : c.DisplayName))
                .ToList();
        }
        catch
        {
            return Array.Empty<ShareContact>();
        }
    }

    /// <summary>한 계정의 메일 묶음을 보낸다 — 여러 계정 묶음 오버로드로 넘긴다.</summary>
    public static void TrackSend(IReadOnlyList<string> emailIds, string account, IReadOnlyList<ShareContact> recipients, string? note, Action<ShareOutcome> completion) =>
        TrackSend(new[] { new ShareGroup(account, emailIds) }, recipients, note, completion);

    /// <summary>메일 행을 계정별로 묶는다(처음 나온 순서 유지, 계정 비교는 대소문자 무시, 같은 계정 안의 중복 id 제거). 계정이 없으면 <paramref name="fallbackAccount"/>.</summary>
    public static IReadOnlyList<ShareGroup> GroupByAccount(IReadOnlyList<IMailRow> mails, string? fallbackAccount = null)
    {
        // The dictionary alone does not keep first-seen order, so this list records the order in
        // which accounts first appear.
        var order = new List<string>();
        var byAccount = new Dictionary<string, (string Account, List<string> Ids)>(StringComparer.OrdinalIgnoreCase);
        foreach (var mail in mails)
        {
            // Rows with no id cannot be forwarded, so they are skipped and never create an empty
            // group.
            if (mail is null || string.IsNullOrEmpty(mail.Id))
                continue;
            // Whitespace-only accounts count as missing. If the fallback is also null, the key is
            // the empty string, so such mails still form one group instead of being lost.
            var key = (string.IsNullOrWhiteSpace(mail.AccountEmail) ? fallbackAccount : mail.AccountEmail)?.Trim() ?? string.Empty;
            if (!byAccount.TryGetValue(key, out var group))
            {
                group = (key, new List<string>());
                byAccount[key] = group;
                order.Add(key);
            }
            // The linear Contains is per group. Duplicate ids within one account are sent once,
            // but the same id under two accounts stays in both groups.
            if (!group.Ids.Contains(mail.Id))
                group.Ids.Add(mail.Id);
        }
        // The returned account is the spelling from the first row of each group. Later rows that
        // differ only in case join that group.
        return order.Select(a => new ShareGroup(byAccount[a].Account, byAccount[a].Ids)).ToList();
    }

    /// <summary>
    /// 계정 묶음마다 차례로 보내고, 첫 실패(없으면 성공)를 UI 스레드에서 <paramref name="completion"/>으로 알린다.
    /// 보낼 편지함 관리자가 있으면 그 표시기에 첫 수신자 이름으로 걸어 두고, 없으면 표시기 없이 보낸다.
    /// </summary>
    public static void TrackSend(IReadOnlyList<ShareGroup> groups, IReadOnlyList<ShareContact> recipients, string? note, Action<ShareOutcome> completion)
    {
        // The indicator label prefers the first recipient's display name, then its address. With
        // no recipients it reads "share".
        var first = recipients.FirstOrDefault();
        var label = first is null ? "share" : string.IsNullOrWhiteSpace(first.DisplayName) ? first.Email : first.DisplayName;
        var addresses = recipients.Select(r => r.Email).ToList();
        OutboxManager? outbox = null;
        try
        {
            outbox = AppServices.Provider?.GetService<OutboxManager>();
        }
        catch (Exception ex)
        {
            // If resolving the manager fails, only the progress indicator is lost. The send still
            // runs below.
            Serilog.Log.Debug(ex, "[공유] OutboxManager 해석 실패 — 표시기 없이 보낸다");
        }
        if (outbox is not null)
        {
            // With a manager, it owns running SendAllAsync and tracking its bool result. The early
            // return keeps the send from starting twice.
            outbox.Track(label, SendAllAsync);
            return;
        }
        // Fire-and-forget: SendAsync catches its own exceptions, so this task is not expected to
        // fault unobserved.
        _ = SendAllAsync();

        async Task<bool> SendAllAsync()
        {
            ShareOutcome? failure = null;
            foreach (var group in groups)
            {
                // Groups are sent one after another, and a failure does not stop the remaining
                // groups. ConfigureAwait(false) means the code after this may run off the UI
                // thread.
                var outcome = await SendAsync(group.EmailIds, group.Account, addresses, note).ConfigureAwait(false);
                // Only the first failure is reported, so a later failure's message never replaces
                // an earlier one.
                if (!outcome.Ok && failure is null)
                    failure = outcome;
            }
            var total = failure ?? new ShareOutcome(true, null);
            // The completion callback may touch UI, so it is sent back to the UI thread.
            UiThread.RunOrPost(() => completion(total));
            return total.Ok;
        }
    }

    /// <summary>
    /// 앱 안에서 전달 — ShareManager.ShareDetailedAsync(mail_ids, account, to, note)로 메일을 보내고 결과를 사용자 문구가 담긴 <see cref="ShareOutcome"/>으로 돌려준다.
    /// </summary>
    /// <param name="emailIds">보낼 메일 id.</param>
    /// <param name="recipients">호출부가 닫는 집합 — 우리는 이 목록 밖의 수신자를 끼워 넣지 않는다</param>
    /// <param name="note">전달자의 말(선택).</param>
    public static async Task<ShareOutcome> SendAsync(IReadOnlyList<string> emailIds, string account, IReadOnlyList<string> recipients, string? note)
    {
        var t0 = Stopwatch.StartNew();
        try
        {
            var result = await AiProposal.Services.ShareManager.FromServices(AppServices.RequireProvider())
                .ShareDetailedAsync(emailIds, account, recipients, note);
            // Ok with fewer sent than total counts as partial. It is only logged as a warning; the
            // outcome is still Ok.
            if (result.Ok && result.Sent >= result.Total)
                Serilog.Log.Information("[공유] 전송 → ok sent={Sent}/{Total}통 mails={Mails} account={Account} to={To}명 note={Note} {Ms}ms",
                    result.Sent, result.Total, ActionLog.Mails(emailIds), ActionLog.Account(account), recipients.Count,
                    ActionLog.Text(note), t0.ElapsedMilliseconds);
            else if (result.Ok)
                // 여러 통 중 일부만 나감.
                Serilog.Log.Warning("[공유] 전송 → 일부 sent={Sent}/{Total}통 mails={Mails} account={Account} to={To}명 note={Note} {Ms}ms",
                    result.Sent, result.Total, ActionLog.Mails(emailIds), ActionLog.Account(account), recipients.Count,
                    ActionLog.Text(note), t0.ElapsedMilliseconds);
            else
                Serilog.Log.Warning("[공유] 전송 실패 code={Code} sent={Sent}/{Total}통 mails={Mails} account={Account} to={To}명 {Ms}ms",
                    result.Error?.Kind.ToString() ?? "unknown", result.Sent, result.Total, ActionLog.Mails(emailIds), ActionLog.Account(account),
                    recipients.Count, t0.ElapsedMilliseconds);
            // The error is mapped to localized text, so raw server or English error strings never
            // reach the screen.
            return new ShareOutcome(result.Ok, OutcomeMessage(result.Error, recipients));
        }
        catch (Exception ex)
        {
            // recipients is null-guarded here because this path also catches failures thrown
            // before recipients was used.
            Serilog.Log.Warning(ex, "[공유] 전송 실패 code={Code} mails={Mails} account={Account} to={To}명 {Ms}ms",
                ActionLog.Code(ex), ActionLog.Mails(emailIds), ActionLog.Account(account), recipients?.Count ?? 0, t0.ElapsedMilliseconds);
            // 이 경로는 예외를 던지지 않는다 — 화면에는 「잠시 후」 안내만 나간다.
            return new ShareOutcome(false, RetryLaterMessage());
        }
    }

    /// <summary>ShareManager의 ShareError → 사용자 문구. 에러 원문(영문 포함 가능)은 화면에 나가지 않는다.</summary>
    internal static string? OutcomeMessage(ShareManager.ShareError? error, IReadOnlyList<string>? recipients = null) => error is null ? null : error.Message switch
    {
        // 보낼 메일을 찾지 못했다.
        "mail not found" => InsightLocalizer.L("toast.unableLocateEmail"),
        // 보낸 것으로 기록하지 않았다 — 다시 누르지 말고 Sent 폴더를 먼저 확인하라는 안내(중복 전송 방지). 조용한 무표시를 막는다.
        "Could not confirm the forward was sent (no server reply after the message was transmitted). It may already have been delivered — do not retry; check the Sent folder first."
            => InsightLocalizer.L("mail.sendUnverified.checkSent"),
        // 원본 첨부를 가져오지 못해 아무것도 전달하지 않았다 — 조용한 빈 첨부 전달을 막는다.
        "Some attachments of the original email could not be retrieved, so nothing was forwarded. Try again in a moment."
            => InsightLocalizer.L("share.error.attachmentsUnavailable"),
        // 원본 첨부가 내려받아진 적이 없어 가져올 수 없다 — 재시도가 아니라 Outlook에서 사용자가 직접 전달해야 한다.
        "Some attachments of the original email were never downloaded and the app has no way to fetch them, so nothing was forwarded. Retrying will not help. Ask the user to forward the email themselves with its Forward button instead — the compose window flags the attachments it cannot include and lets the user send without them."
            => InsightLocalizer.L("share.error.attachmentsUnreachable"),
        // 덜 씻긴 은닉정보(placeholder) — 재시도가 아니라 Outlook에서 직접 전달해 창에서 다듬어야 한다.
        "Nothing was forwarded: the forwarded message still contains hidden-information markers such as \"(hidden information)\" or [PII_...] (personal data the AI could not restore) in its subject, AI summary, note or body. Retrying will not help. Ask the user to forward the email themselves with its Forward button and fix those parts in the compose window."
            => InsightLocalizer.L("share.error.hiddenInfoLeft"),
        // 수신자 주소 검증 실패 — 어느 주소인지 알면 그 주소를 짚는다.
        "At least one recipient address is not a valid email address, so nothing was forwarded. Fix the address and try again."
            => (recipients is not null && ShareManager.FirstInvalidRecipient(recipients) is { } bad
                ? InsightLocalizer.L("compose.invalidRecipient", new object[]{bad})
                : InsightLocalizer.L("compose.invalidEmail")),
        // 자격 증명 실패 → 재인증으로 안내. 그 외는 사유 없이 "잠시 후". 어떤 경우도 에러 원문은 화면에 보내지 않는다.
        _ => error.Kind == AiProposal.Services.ShareManager.ShareErrorKind.MissingToken
            ? InsightLocalizer.L("mail.sendFail.reasonReauth") : RetryLaterMessage(),
    };

    /// <summary>
    /// Generic fallback used both for thrown exceptions and for unmapped error kinds other than
    /// Auth.
    /// </summary>
    private static string RetryLaterMessage() =>
        InsightLocalizer.L("share.error.retryLater");
}
