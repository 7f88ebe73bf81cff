using Serilog;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 메일 알림의 뜻을 받아 받은편지함을 고르고 그 메일을 선택한다.
/// 메인 화면이 아직 준비되지 않았으면 뜻을 들고 있다가 <see cref="ConsumePendingAsync"/>에서 처리한다.
/// </summary>
internal sealed class MailNotificationRouter
{
    private readonly Func<bool> _enterMain;
    private readonly Func<string, Task<bool>> _isLinked;
    private readonly Action<string?> _selectInbox;
    private readonly Func<Task> _reload;
    private readonly Func<string, string, Task<EmailEntity?>> _find;
    private readonly Func<EmailEntity, Task> _select;

    /// <summary>
    /// 메인 준비 전에 받아 둔 뜻 — [<see cref="RouteAsync"/>] 참조.
    /// </summary>
    private (string MailId, string? Account)? _pending;

    /// <summary>들고 있는 뜻이 있는지.</summary>
    public bool HasPending => _pending is not null;

    public MailNotificationRouter(
        Func<bool> enterMain,
        Func<string, Task<bool>> isLinked,
        Action<string?> selectInbox,
        Func<Task> reload,
        Func<string, string, Task<EmailEntity?>> find,
        Func<EmailEntity, Task> select)
    {
        _enterMain = enterMain;
        _isLinked = isLinked;
        _selectInbox = selectInbox;
        _reload = reload;
        _find = find;
        _select = select;
    }

    /// <summary>
    /// 메일 알림의 뜻을 받는다. 메인에 들어갈 수 없으면 뜻을 들고 있다가 나중에 처리한다.
    /// </summary>
    public async Task RouteAsync(string mailId, string? account)
    {
        if (string.IsNullOrWhiteSpace(mailId))
        {
            Log.Information("[MailNotify] 건너뜀 reason=no_mail_id");
            return;
        }

        // When the main screen cannot be entered, the click is stored and no account check or
        // lookup runs until ConsumePendingAsync.
        if (!_enterMain())
        {
            _pending = (mailId, account);
            Log.Information("[MailNotify] 메인 준비 전 — 뜻을 들고 있는다 mail={Mail}",
                LogPrivacy.MailTag(mailId));
            return;
        }

        await ApplyAsync(mailId, account);
    }

    /// <summary>들고 있던 뜻(<see cref="RouteAsync"/>)이 있으면 한 번 처리한다.</summary>
    public async Task ConsumePendingAsync()
    {
        if (_pending is not { } pending) return;
        // The pending value is cleared before awaiting, so a second call during ApplyAsync does
        // nothing and the intent is applied at most once.
        _pending = null;
        await ApplyAsync(pending.MailId, pending.Account);
    }

    private async Task ApplyAsync(string mailId, string? account)
    {
        try
        {
            // 계정이 없거나 지금 연결된 계정이 아니면 열지 않는다.
            var linked = !string.IsNullOrWhiteSpace(account)
                         && await _isLinked(account!);
            if (!linked)
            {
                Log.Information(
                    "[MailNotify] 메일 열지 않음 — 지금 연결된 계정이 아니다 reason=not_linked mail={Mail}",
                    LogPrivacy.MailTag(mailId));
                return;
            }

            // 그 계정의 받은편지함으로 옮기고 다시 읽는다.
            _selectInbox(account);
            // The inbox switch and reload come before the lookup, so even a missing mail leaves
            // the user in that account's inbox.
            await _reload();

            // 메일이 이 기기에 없으면 받은편지함 전환까지만 한다.
            var mail = await _find(account!, mailId);
            if (mail is null)
            {
                Log.Information(
                    "[MailNotify] 메일이 이 기기에 없음 — 받은편지함 전환까지만 reason=mail_gone mail={Mail}",
                    LogPrivacy.MailTag(mailId));
                return;
            }

            await _select(mail);
            Log.Information("[MailNotify] 받은편지함 이동 + 메일 선택 mail={Mail}", LogPrivacy.MailTag(mailId));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type name is logged and the mail Id goes through MailTag, so the
            // log holds no message text or raw Id. Cancellation is left to propagate.
            Log.Warning(
                "[MailNotify] 메일로 가기 실패 reason={Code} mail={Mail}",
                ex.GetType().Name, LogPrivacy.MailTag(mailId));
        }
    }
}
