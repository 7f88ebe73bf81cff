/*
 * A view model for a dialog that emails an insight document as HTML, and a factory that builds it
 * with the linked email accounts. The constructor fills the sender list, selects the first sender
 * and seeds the subject from the document's title. SendAsync splits the recipients, renders the
 * document and puts the optional memo after the body tag. It then checks the request for invalid
 * recipients and hidden information, queues it on the outbox and invokes the dismiss callback.
 * Partial change hooks keep the send command's enabled state and the derived labels current, since
 * the computed properties raise no notifications of their own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.Insights;

public partial class InsightMailSendViewModel : ObservableObject
{
    /// <summary>
    /// Injected state, set once in the constructor; SendAsync reads the document, sections and
    /// outbox on every send.
    /// </summary>
    private readonly InsightDocument _document;
    private readonly IReadOnlyList<InsightSection> _sections;
    private readonly OutboxManager _outbox;
    private readonly IReadOnlyList<UserEntity> _accounts;
    private readonly Action _onDismiss;

    [ObservableProperty] private string _selectedAccount = string.Empty;
    [ObservableProperty] private string _toRecipients = string.Empty;
    [ObservableProperty] private string _subject = string.Empty;
    [ObservableProperty] private string _memo = string.Empty;
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private string? _resultMessage;

    /// <summary>연결된 이메일 계정 목록</summary>
    public ObservableCollection<string> AccountEmails { get; } = new();

    public IAsyncRelayCommand SendCommand { get; }
    public IRelayCommand DismissCommand { get; }

    public string TitleLabel => InsightLocalizer.L("insight.mail.title");
    public string SendLabel => IsSending
        ? InsightLocalizer.L("insight.mail.sending")
        : InsightLocalizer.L("insight.mail.send");
    /// <summary>
    /// Exposes the private CanSend for binding; the change hooks raise its notification by hand
    /// because a computed property raises none itself.
    /// </summary>
    public bool CanSendNow => CanSend;

    public string HtmlNoticeLabel => InsightLocalizer.L("insight.mail.htmlNotice",
        InsightPayloadBuilder.InsightDocumentMetaOf(_document).Title ?? string.Empty);

    /// <summary>
    /// Derived by comparing the current message with the localized success text, so a null message
    /// or any error text gives false.
    /// </summary>
    public bool ResultIsSuccess => ResultMessage == InsightLocalizer.L("insight.mail.sendSuccess");

    // 라벨 접근자
    public string FromAccountLabel => InsightLocalizer.L("insight.mail.fromAccount");
    public string ToLabel => InsightLocalizer.L("insight.mail.to");
    public string SubjectLabel => InsightLocalizer.L("insight.mail.subject");
    public string MemoLabel => InsightLocalizer.L("insight.mail.noteOptional");

    public InsightMailSendViewModel(
        InsightDocument document,
        IReadOnlyList<InsightSection> sections,
        OutboxManager outbox,
        IReadOnlyList<UserEntity> accounts,
        Action onDismiss)
    {
        _document = document;
        _sections = sections;
        _outbox = outbox;
        _accounts = accounts;
        _onDismiss = onDismiss;

        // The command is enabled only with a non-blank recipient field, a selected sender and no
        // send in progress.
        SendCommand = new AsyncRelayCommand(SendAsync, () => CanSend && !IsSending);
        DismissCommand = new RelayCommand(onDismiss);

        // Accounts with a null or empty email are skipped, so an account list without emails
        // leaves SelectedAccount empty and Send disabled.
        foreach (var a in accounts.Where(a => !string.IsNullOrEmpty(a.Email)))
            AccountEmails.Add(a.Email);

        SelectedAccount = AccountEmails.FirstOrDefault() ?? string.Empty;

        var meta = InsightPayloadBuilder.InsightDocumentMetaOf(document);
        Subject = InsightLocalizer.L("insight.mail.defaultSubject", meta.Title);
    }

    /// <summary>
    /// Checks only that the fields are present; a field such as " , " passes here but splits into
    /// zero recipients, which SendAsync rejects.
    /// </summary>
    private bool CanSend =>
        !string.IsNullOrWhiteSpace(ToRecipients) &&
        !string.IsNullOrEmpty(SelectedAccount);

    partial void OnSelectedAccountChanged(string value)
    {
        SendCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSendNow));
    }

    partial void OnToRecipientsChanged(string value)
    {
        SendCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSendNow));
    }

    /// <summary>
    /// Lets the button text switch between its sending and send labels.
    /// </summary>
    partial void OnIsSendingChanged(bool value)
    {
        OnPropertyChanged(nameof(SendLabel));
    }

    partial void OnResultMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(ResultIsSuccess));
    }

    private Task SendAsync()
    {
        var recipients = ToRecipients
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        // Rejected silently: no ResultMessage is set and IsSending stays false.
        if (recipients.Count == 0)
        {
            Serilog.Log.Information("[인사이트/메일] 전송 거절 reason=no_recipient doc={Doc}",
                ActionLog.Id(_document.Id));
            return Task.CompletedTask;
        }

        // Set before rendering so the command disables itself, and the old result is cleared so a
        // stale message is not left showing.
        IsSending = true;
        ResultMessage = null;
        SendCommand.NotifyCanExecuteChanged();

        try
        {
            // HTML 생성
            var html = InsightHtmlRenderer.Render(_document, _sections);

            // 메모가 있으면 본문 상단에 삽입
            if (!string.IsNullOrWhiteSpace(Memo))
            {
                // Line endings are normalized first so each break becomes exactly one <br>:
                // "a\r\nb" gives "a<br>b". Encoding comes before the replace so the inserted <br>
                // tags are not escaped.
                var memoText = Memo.Replace("\r\n", "\n").Replace("\r", "\n");
                var memoHtml = "<div style='background:#f0f7ff;border-radius:8px;padding:14px;margin-bottom:20px;font-size:13px;color:#333'>" +
                    System.Net.WebUtility.HtmlEncode(memoText).Replace("\n", "<br>") +
                    "</div>";
                // <body> 태그 바로 다음에 메모 삽입
                html = InjectAfterBodyTag(html, memoHtml);
            }

            var request = new MailSendRequest
            {
                From = SelectedAccount,
                To = recipients,
                Subject = Subject,
                HtmlBody = html
            };

            // Each validation failure resets IsSending and refreshes the command itself, because
            // it returns before the final refresh below.
            var invalidRecipient = request.FirstInvalidRecipient();
            if (invalidRecipient != null)
            {
                Serilog.Log.Information("[인사이트/메일] 전송 거절 reason=invalid_recipient doc={Doc} to={To}명",
                    ActionLog.Id(_document.Id), recipients.Count);
                IsSending = false;
                SendCommand.NotifyCanExecuteChanged();
                ResultMessage = InsightLocalizer.L("compose.invalidRecipient", invalidRecipient);
                return Task.CompletedTask;
            }

            var hiddenHit = request.FirstHiddenInfo();
            if (hiddenHit is { } hit)
            {
                Serilog.Log.Information(
                    "[인사이트/메일] 전송 거절 reason=hidden_info field={Field} kind={Kind} doc={Doc}",
                    hit.Field, hit.Kind, ActionLog.Id(_document.Id));
                IsSending = false;
                SendCommand.NotifyCanExecuteChanged();
                ResultMessage = InsightLocalizer.L("compose.hiddenInfoLeft");
                return Task.CompletedTask;
            }

            // Enqueue only queues the request, so the success message means the mail is queued,
            // not delivered.
            _outbox.Enqueue(request, Subject);

            Serilog.Log.Information(
                "[인사이트/메일] 전송 대기열 → queued doc={Doc} sections={Sections} account={Account} to={To}명 memo={Memo}",
                ActionLog.Id(_document.Id), _sections.Count,
                ActionLog.Account(SelectedAccount), recipients.Count,
                ActionLog.Text(Memo));

            IsSending = false;
            ResultMessage = InsightLocalizer.L("insight.mail.sendSuccess");
            // The success message is set before the dialog is dismissed.
            _onDismiss();
        }
        catch (Exception ex)
        {
            // Any failure from rendering, validation or enqueueing lands here, and the exception
            // text is shown to the user.
            Serilog.Log.Warning(ex,
                "[인사이트/메일] 전송 실패 code={Code} doc={Doc} to={To}명",
                ActionLog.Code(ex), ActionLog.Id(_document.Id),
                recipients.Count);
            IsSending = false;
            ResultMessage = InsightLocalizer.L("insight.mail.sendFailed", ex.Message);
        }

        // Re-enables the command after success or failure, now that IsSending is false.
        SendCommand.NotifyCanExecuteChanged();
        return Task.CompletedTask;
    }

    /// <summary>HTML &lt;body&gt; 태그 직후에 콘텐츠를 삽입한다.</summary>
    private static string InjectAfterBodyTag(string html, string memoHtml)
    {
        // Finds the opening tag case-insensitively. For "<html><BODY class='x'>hi", the memo goes
        // right after the '>' of BODY, giving "<html><BODY class='x'>MEMOhi".
        var bodyIdx = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        // With no body tag or an unterminated one, the memo is put at the very start of the HTML
        // instead.
        if (bodyIdx < 0) return memoHtml + html;

        var closeIdx = html.IndexOf('>', bodyIdx);
        if (closeIdx < 0) return memoHtml + html;

        return html[..(closeIdx + 1)] + memoHtml + html[(closeIdx + 1)..];
    }
}

/// <summary>
/// Builds mail dialogs that share one outbox, loading the linked accounts again each time Create is
/// called.
/// </summary>
public sealed class InsightMailSendViewModelFactory
{
    private readonly OutboxManager _outbox;
    private readonly LinkedEmailManager _linkedEmails;

    public InsightMailSendViewModelFactory(OutboxManager outbox, LinkedEmailManager linkedEmails)
    {
        _outbox = outbox;
        _linkedEmails = linkedEmails;
    }

    public InsightMailSendViewModel Create(
        InsightDocument document,
        IReadOnlyList<InsightSection> sections,
        Action onDismiss)
    {
        IReadOnlyList<UserEntity> accounts;
        try
        {
            // Blocks the calling thread until the account list is loaded, using the default
            // cancellation token.
            accounts = Core.AsyncBridge.RunSync(() => _linkedEmails.ListAsync(default));
        }
        catch
        {
            // Any load failure gives an empty list, so the dialog still opens but has no sender
            // and Send stays disabled.
            accounts = Array.Empty<UserEntity>();
        }

        return new InsightMailSendViewModel(document, sections, _outbox, accounts, onDismiss);
    }
}
