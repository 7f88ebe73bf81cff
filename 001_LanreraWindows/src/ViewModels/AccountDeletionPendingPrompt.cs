using System.Globalization;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.ViewModels;
/// <summary>
/// 삭제 유예 중 재로그인 대화상자 — 계정 복구 또는 로그아웃을 고르게 한다.
/// </summary>
public static class AccountDeletionPendingPrompt
{
    /// <summary>
    /// The restore choice must stay first to match RestoreIndex, which is also passed as the
    /// required default.
    /// </summary>
    internal static IReadOnlyList<PromptChoice> Choices(LocalizationManager? loc) => new[] { new PromptChoice(Text(loc, "account.restore"), PromptRole.Prominent), new PromptChoice(Text(loc, "account.signOut"), PromptRole.Normal) };

    internal const int RestoreIndex = 0;

    // 본문의 날짜를 설정 언어 관례의 월·일 서식으로 쓴다.
    public static string DateText(DateTimeOffset when, System.Globalization.CultureInfo culture) => when.ToLocalTime().ToString("M", culture);

    /// <summary>대화상자 본문 — 예정일이 있으면 날짜까지만 넣고, 없으면 날짜 없는 문구를 쓴다.</summary>
    internal static string BodyText(DateTimeOffset? purgeAfter, LocalizationManager? loc)
    {
        // Without a purge date the no-date text is used, so the body never shows an empty date.
        if (purgeAfter is not { } when) return Text(loc, "account.deletionPendingBodyNoDate");
        var date = DateText(when, LocalizationManager.CurrentCultureFor(loc));
        // Without a translator the bare key is returned and the date is dropped.
        return loc?.L("account.deletionPendingBody", date) ?? "account.deletionPendingBody";
    }

    /// <summary>
    /// 대화상자 루프 전체. 복구가 실패하면 안내 후 다시 묻고, 복구되었거나 로그아웃했으면 끝난다.
    /// </summary>
    /// <param name="purgeAfter">삭제 예정일 (null 이면 날짜 없이).</param>
    /// <param name="loc">문구 번역기 (null 이면 키를 그대로 쓴다).</param>
    /// <param name="restore">계정 복구 — 결과(<see cref="AccountRestoreOutcome"/>)를 돌려준다.</param>
    /// <param name="signOut">로그아웃.</param>
    public static async Task RunAsync(DateTimeOffset? purgeAfter, LocalizationManager? loc, Func<Task<AccountRestoreOutcome>> restore, Func<Task<bool>> signOut)
    {
        for (;;)
        {
            // The body is rebuilt each pass, so the text follows the current language.
            var pick = UserPrompt.AskRequired(Text(loc, "account.deletionPendingTitle"), BodyText(purgeAfter, loc), Choices(loc), RestoreIndex);
            // Anything other than restore, including -1 for a failed or unanswered prompt, ends in
            // sign-out so the session is never left open.
            if (pick != RestoreIndex)
            {
                if (pick == -1) Log.Warning("[삭제대기] 겹창 표시 실패 또는 답 없음 — 세션을 끝낸다");
                else Log.Information("[삭제대기] 로그아웃 선택 pick={Pick}", pick);
                await signOut();
                return;
            }
            var outcome = await restore();
            Log.Information("[삭제대기] 복구 선택 outcome={Outcome}", outcome);
            switch (outcome)
            {
                case AccountRestoreOutcome.Restored:
                    return;
                case AccountRestoreOutcome.Deleting:
                    // Deleting and SessionEnded cannot be retried, so the user is told why and
                    // signed out.
                    Inform(loc, "onboard.signInAccountDeleting");
                    await signOut();
                    return;
                case AccountRestoreOutcome.SessionEnded:
                    Inform(loc, "account.restoreSessionEnded");
                    await signOut();
                    return;
                default:
                    // Other outcomes inform and loop back to ask again; only restore success or
                    // sign-out leaves the loop.
                    Inform(loc, "account.restoreFailedMessage");
                    break;
            }
        }
    }

    /// <summary>
    /// Every notice reuses the restore-failed title, whatever the message.
    /// </summary>
    private static void Inform(LocalizationManager? loc, string messageKey) =>
        UserPrompt.Inform(Text(loc, "account.restoreFailedTitle"), Text(loc, messageKey), Text(loc, "common.ok"));

    /// <summary>
    /// With no translator, or when it returns null, the key itself is shown.
    /// </summary>
    private static string Text(LocalizationManager? loc, string key) => loc?.L(key) ?? key;
}
