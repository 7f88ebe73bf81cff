using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Serilog;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

// Listens to the EmailSenderViewModel directly instead of owning a command bar.
public sealed class AgentComposeReviewViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// ASCII record separator, chosen so that fields such as file names and ids cannot collide with
    /// the delimiter in the carried-attachment key.
    /// </summary>
    private const string TokenSep = "\u001E";

    private readonly McpAgentScreenState _state;
    private McpAgentComposeDraft? _seeded;
    private int _consumedSendToken;
    private bool _attached;
    private bool _closing;
    private bool _agentSendInFlight;
    private bool _closeAfterAgentSend;
    private bool _ready;

    public event PropertyChangedEventHandler? PropertyChanged;

    public EmailSenderViewModel Sender { get; }

    public string TitleText => WorkflowLocalizer.L("wf.agentScreen.compose.title");

    public string CloseHelpText => _state.CloseHelpText;

    public bool IsReady => _ready;

    public static string NotReadyText => WorkflowLocalizer.L("wf.agentScreen.notReady");

    internal Task? LastSendTask { get; private set; }

    // Returns null where no EmailSenderViewModel can be obtained.
    public static AgentComposeReviewViewModel? Create(McpAgentScreenState state)
    {
        var sender = AppServices.Get<EmailSenderViewModel>();
        if (sender is null)
        {
            Log.Warning("[에이전트작성] 작성 VM 을 얻지 못함 — 준비 안 됨 화면(정본 agentScreenNotReady) reason=no_services");
            return null;
        }
        return new AgentComposeReviewViewModel(state, sender);
    }

    // Serializes queued seeds so none interleaves with a send. TriggerSendAsync awaits this task
    // before it reads the live state.
    private Task _seedTask = Task.CompletedTask;

    public AgentComposeReviewViewModel(McpAgentScreenState state, EmailSenderViewModel sender)
    {
        _state = state;
        Sender = sender;
        // A trigger request that was already armed is consumed by the draft this view is about to
        // render, so only a token that arrives afterwards may be flushed.
        _consumedSendToken = state.ComposeSendRequestToken;
        // Readiness is taken once here without raising PropertyChanged; RefreshReady raises it
        // only on a later change.
        _ready = state.PendingComposeDraft is not null;
        sender.EnterPreviewHtmlMode();
    }

    // Subscriptions are guarded by `_attached`; the draft pull and token flush below are not, so a
    // re-Attach re-seeds a changed pending draft and dispatches a pending token.
    public void Attach()
    {
        // A re-attach (navigating back to a still-pending draft) reopens the screen.
        _closing = false;
        // Double Loaded must not subscribe twice, and Detach must unsubscribe exactly once.
        if (!_attached)
        {
            _attached = true;
            _state.PropertyChanged += OnStateChanged;
            Sender.PropertyChanged += OnSenderPropertyChanged;
            Sender.Recipients.CollectionChanged += OnRecipientsChanged;
            Sender.CcRecipients.CollectionChanged += OnRecipientsChanged;
            Sender.BccRecipients.CollectionChanged += OnRecipientsChanged;
            Sender.Attachments.CollectionChanged += OnAttachmentsChanged;
            Sender.CarriedAttachments.CollectionChanged += OnAttachmentsChanged;
        }

        RefreshReady();

        // Re-arrival with the same draft must not rebuild.
        var draft = _state.PendingComposeDraft;
        // Equals on the draft decides whether a draft is new; a draft equal to the last seeded one
        // is skipped.
        if (draft is not null && !Equals(draft, _seeded))
        {
            StartSeed(draft);
        }

        // Runs on every Attach, so a send requested while detached is dispatched on return.
        FlushPendingSendToken();
    }

    public void Detach()
    {
        if (!_attached)
        {
            return;
        }
        _attached = false;
        _state.PropertyChanged -= OnStateChanged;
        Sender.PropertyChanged -= OnSenderPropertyChanged;
        Sender.Recipients.CollectionChanged -= OnRecipientsChanged;
        Sender.CcRecipients.CollectionChanged -= OnRecipientsChanged;
        Sender.BccRecipients.CollectionChanged -= OnRecipientsChanged;
        Sender.Attachments.CollectionChanged -= OnAttachmentsChanged;
        Sender.CarriedAttachments.CollectionChanged -= OnAttachmentsChanged;
    }

    private void RefreshReady()
    {
        var ready = _state.PendingComposeDraft is not null;
        // No-op on an unchanged value, so IsReady is raised only on a real change.
        if (ready == _ready)
        {
            return;
        }
        _ready = ready;
        // 닫는 중이 아닌데 초안이 사라진 경우만 기록한다.
        if (!ready && !_closing)
        {
            Serilog.Log.Information("[에이전트작성] 준비 안 됨 화면 — 초안 없음 reason=no_draft screen={Screen}", _state.Screen?.ToString() ?? "none");
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsReady)));
    }

    // Chains seeds strictly in order; the chained task is kept in _seedTask.
    private void StartSeed(McpAgentComposeDraft draft)
    {
        var initial = _seeded is null;
        _seeded = draft;
        // Each seed awaits the previous one, so two drafts arriving together apply in arrival
        // order even though reply lookup is asynchronous.
        _seedTask = SeedAsync(_seedTask, draft, initial);
    }

    // Only the first draft of a screen switches to reply or compose mode. A later draft only
    // rewrites recipients, subject and body.
    private async Task SeedAsync(Task prior, McpAgentComposeDraft draft, bool initial)
    {
        // A faulted prior seed already caught its own exception, so awaiting it here does not
        // throw.
        await prior;
        try
        {
            bool bodyDelivered;
            if (initial)
            {
                Sender.UpdateAccountEmail(draft.AccountEmail ?? string.Empty);
                // A whitespace-only id must not downgrade a reply to compose.
                var wantsReply = !string.IsNullOrWhiteSpace(draft.ReplyToEmailId);
                // If the reply lookup fails, the draft falls back to a new message filled from its
                // own To/Cc/Bcc and subject.
                var replyEntered = wantsReply && await Sender.TryEnterReplyModeAsync(draft.AccountEmail, draft.ReplyToEmailId);
                if (!replyEntered)
                {
                    Sender.EnterCompose(null);
                    SetAddresses(Sender.Recipients, draft.To);
                    SetAddresses(Sender.CcRecipients, draft.Cc);
                    SetAddresses(Sender.BccRecipients, draft.Bcc);
                    Sender.Subject = draft.Subject ?? string.Empty;
                }
                // 응답한 id 로 요약에 분기가 남도록 폴백은 경고로 기록한다.
                if (wantsReply && !replyEntered)
                {
                    Log.Warning("[에이전트작성] 답장 원본을 찾지 못함 — 새 메일로 시드 reply={Mail}", LogPrivacy.MailTag(draft.ReplyToEmailId));
                }
            }
            else
            {
                // An empty To keeps the recipients already on screen.
                if (draft.To.Count > 0)
                {
                    SetAddresses(Sender.Recipients, draft.To);
                }
                SetAddresses(Sender.CcRecipients, draft.Cc);
                SetAddresses(Sender.BccRecipients, draft.Bcc);
                Sender.Subject = draft.Subject ?? string.Empty;
            }
            // The body is applied on every seed; ApplyPreviewHtml returns false when the body was
            // already the same, which logs as "same".
            bodyDelivered = Sender.ApplyPreviewHtml(draft.HtmlBody);
            ReportRecipientCount();
            Serilog.Log.Information("[에이전트작성] 초안 시드 initial={Initial} mode={Mode} to={To} cc={Cc} bcc={Bcc} body={Body}",
                initial, Sender.Mode.ToString(), Sender.Recipients.Count, Sender.CcRecipients.Count, Sender.BccRecipients.Count,
                bodyDelivered ? $"{draft.HtmlBody.Length}자" : "same");
        }
        catch (Exception ex)
        {
            // A failure leaves _seeded set to this draft, so the same draft is not retried until a
            // different one arrives.
            Serilog.Log.Warning("[에이전트작성] 초안 시드 실패 — 화면은 직전 상태 유지 initial={Initial} code={Code}", initial, ex.GetType().Name);
        }
    }

    // Normalization (trim/empty/dedup) happens HERE, once. An unchanged list is left untouched.
    private static void SetAddresses(ObservableCollection<string> target, IReadOnlyList<string>? addresses)
    {
        // Dedup is case-insensitive and keeps the first spelling, e.g. [" A@x ", "a@x", ""]
        // becomes ["A@x"].
        var normalized = (addresses ?? Array.Empty<string>())
            .Select(static a => (a ?? string.Empty).Trim())
            .Where(static a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The comparison is case-sensitive, so a change in case alone does rebuild the list.
        if (target.SequenceEqual(normalized, StringComparer.Ordinal))
        {
            return;
        }
        target.Clear();
        foreach (var address in normalized)
        {
            target.Add(address);
        }
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the pending draft and the send request token matter here.
        if (e.PropertyName is not (nameof(McpAgentScreenState.PendingComposeDraft)
            or nameof(McpAgentScreenState.ComposeSendRequestToken)))
        {
            return;
        }
        var propertyName = e.PropertyName;
        // The state may change off the UI thread; the handler is marshalled so collections are
        // touched only on the UI thread.
        UiThread.RunOrPost(() => HandleStateChange(propertyName));
    }

    private void HandleStateChange(string? propertyName)
    {
        // Rechecked on the UI thread because a Detach may have run between the post and this call.
        if (!_attached)
        {
            return;
        }
        if (propertyName == nameof(McpAgentScreenState.PendingComposeDraft))
        {
            RefreshReady();
            var draft = _state.PendingComposeDraft;
            // Mid-edit set_composed_email refresh lands here; the agent's fresh text replaces the UI
            // state through the ordered reseed.
            if (draft is not null && !Equals(draft, _seeded))
            {
                StartSeed(draft);
            }
            return;
        }
        FlushPendingSendToken();
    }

    private void OnSenderPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(EmailSenderViewModel.RecipientText):
            case nameof(EmailSenderViewModel.CcText):
            case nameof(EmailSenderViewModel.BccText):
                ReportRecipientCount();
                break;
            case nameof(EmailSenderViewModel.Subject):
            case nameof(EmailSenderViewModel.PreviewHtml):
                ReportScreen();
                break;
            case nameof(EmailSenderViewModel.ShouldDismissAfterSend):
                if (!Sender.ShouldDismissAfterSend)
                {
                    break;
                }
                // Closing here while an agent send is awaited would close the screen before the
                // result is reported back.
                if (_agentSendInFlight)
                {
                    // The awaited agent send closes right after it reports success.
                    _closeAfterAgentSend = true;
                }
                else
                {
                    // Deferred so a click-initiated close does not tear the panel down while
                    // its own command is still executing.
                    UiThread.RunOrPost(() => CloseScreen("sent"));
                }
                break;
        }
    }

    private void OnRecipientsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => ReportRecipientCount();

    private void OnAttachmentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => ReportScreen();

    // File, carried and inline attachments currently held by the compose screen.
    private IReadOnlyList<MailAttachmentRef> ScreenAttachmentRefs()
    {
        var refs = new List<MailAttachmentRef>();
        foreach (var file in Sender.Attachments)
        {
            refs.Add(new MailAttachmentRef(file, null, null));
        }
        foreach (var carried in Sender.CarriedAttachments)
        {
            // Carried attachments carry a composite key of their source fields joined by TokenSep,
            // e.g. sourceId, filename, size, part id, account and uid.
            refs.Add(new MailAttachmentRef(carried.LocalPath, carried.Data, string.Join(TokenSep, carried.SourceId, carried.Filename, carried.Size, carried.PartID, carried.AccountEmail, carried.Uid)));
        }
        foreach (var inline in Sender.InlineAttachments)
        {
            refs.Add(new MailAttachmentRef(null, inline.Data, inline.ContentID));
        }
        return refs;
    }

    // Sends once for each send request token newer than the last one consumed.
    private void FlushPendingSendToken()
    {
        if (_state.ComposeSendRequestToken <= _consumedSendToken)
        {
            return;
        }
        // Only the latest token is recorded, so several requests that arrive before a flush cause
        // a single send.
        _consumedSendToken = _state.ComposeSendRequestToken;
        LastSendTask = TriggerSendAsync();
    }

    private async Task TriggerSendAsync()
    {
        string? failure = null;
        // Bracket the whole send flow so a dismiss raised by this send is handled after the result is reported.
        _agentSendInFlight = true;
        try
        {
            // Seeds must land before the send reads the live state.
            await _seedTask;
            var to = _state.ComposeSendTo;
            if (to is { Count: > 0 })
            {
                SetAddresses(Sender.Recipients, to);
            }
            var cc = _state.ComposeSendCc;
            if (cc is { Count: > 0 })
            {
                SetAddresses(Sender.CcRecipients, cc);
            }
            var bcc = _state.ComposeSendBcc;
            if (bcc is { Count: > 0 })
            {
                SetAddresses(Sender.BccRecipients, bcc);
            }
            // Overrides are cleared whether or not they were used, so a later send request does
            // not reuse them.
            _state.ComposeSendTo = null;
            _state.ComposeSendCc = null;
            _state.ComposeSendBcc = null;
            ReportRecipientCount();
            // Counts uncommitted text too, so a typed but uncommitted address is enough to pass
            // this check.
            if (RecipientCount() == 0)
            {
                failure = "The draft on screen has no recipient. Call send_composed_email again with 'to' set to a valid email address.";
                return;
            }
            if (Sender.JustSent)
            {
                failure = "This draft was already sent. Open a new compose screen before sending again.";
                return;
            }
            if (Sender.IsSending)
            {
                failure = "A send is already in progress for this draft. Wait for it to finish instead of sending again.";
                return;
            }
            // Cc/Bcc chips alone pass the total count above, so a missing To is checked
            // separately.
            if (Sender.Recipients.Count == 0 && !Sender.HasPendingRecipient)
            {
                // A lone Cc/Bcc chip cannot be sent.
                failure = "The draft on screen has no valid 'To' recipient (Cc or Bcc alone cannot be sent). Call send_composed_email again with 'to' set to a valid email address.";
                return;
            }

            var command = Sender.SendCommand;
            if (!command.CanExecute(null))
            {
                failure = "The compose screen refused the send in its pre-flight checks. The draft is still on screen.";
                return;
            }

            await command.ExecuteAsync(null);
            // JustSent is the only success signal; the command can finish without throwing when it
            // refuses the send.
            if (!Sender.JustSent)
            {
                failure = "The compose screen did not send the draft and showed the user why (for example: offline, missing mail permission, a missing attachment file, an invalid recipient address, or hidden information left in the mail). The draft is still on screen.";
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[에이전트작성] 발송 처리 예외 — 실패로 되보고 code={Code}", ex.GetType().Name);
            failure = "The compose screen hit an unexpected error while sending. The draft is still on screen.";
        }
        finally
        {
            // Cleared before the result is reported, so a dismiss raised after this point closes
            // directly.
            _agentSendInFlight = false;
            // Always reports exactly once per triggered send, including early returns and exceptions.
            _state.ReportComposeSendResult(failure is null, failure);
        }

        if (_closeAfterAgentSend)
        {
            _closeAfterAgentSend = false;
            CloseScreen("sent");
        }
    }

    internal int RecipientCount()
    {
        // Chips plus one for each non-empty uncommitted text field.
        var count = Sender.Recipients.Count + Sender.CcRecipients.Count + Sender.BccRecipients.Count;
        // Each non-blank text field counts as one recipient even if it holds several addresses.
        if (!string.IsNullOrWhiteSpace(Sender.RecipientText)) count++;
        if (!string.IsNullOrWhiteSpace(Sender.CcText)) count++;
        if (!string.IsNullOrWhiteSpace(Sender.BccText)) count++;
        return count;
    }

    private void ReportRecipientCount()
    {
        _state.ComposeRecipientCount = RecipientCount();
        ReportScreen();
    }

    // Recipients = committed chips followed by the uncommitted text. Mirrors ReportRecipientCount's
    // includes-uncommitted-text rule.
    private void ReportScreen()
    {
        _state.ReportComposeScreen(new McpComposeScreenSnapshot(
            MergePending(Sender.Recipients, Sender.RecipientText),
            MergePending(Sender.CcRecipients, Sender.CcText),
            MergePending(Sender.BccRecipients, Sender.BccText),
            Sender.Subject ?? string.Empty,
            Sender.PreviewHtml ?? string.Empty,
            Sender.TotalAttachmentCount,
            _seeded?.ReplyToEmailId,
            Sender.AccountEmail,
            ScreenAttachmentRefs()));
    }

    public void Close() => CloseScreen("user");

    private void CloseScreen(string reason)
    {
        // Guards against both the deferred close and the post-send close running for the same
        // send.
        if (_closing)
        {
            return;
        }
        _closing = true;
        Serilog.Log.Information("[에이전트작성] 화면 닫기 reason={Reason} sending={Sending}", reason, Sender.IsSending);
        _state.Close();
    }

    // Pure merge of committed chips with the trimmed uncommitted text, used by ReportScreen.
    internal static IReadOnlyList<string> MergePending(ObservableCollection<string> chips, string? pending)
    {
        var all = chips.ToList();
        if (!string.IsNullOrWhiteSpace(pending))
        {
            // The pending text is appended as one entry even if it holds several addresses,
            // matching RecipientCount's one-per-field rule.
            all.Add(pending.Trim());
        }
        return all;
    }
}
