/*
 * Holds the compose state of the email sender view model and the entry points that put it into
 * each sender mode: new compose, reply, reply-all, sender, forward and reopened draft. The
 * constructor builds the commands and hooks collection and property changes, so recipient chips,
 * send availability, account display properties and attachment counts follow every edit. Each mode
 * entry sets Mode, clears the previous context through ResetForNewContext or StartNewCompose,
 * fills recipients and subject from the source mail, empties or fills the editor, and then seeds
 * the baseline fingerprint. HasSeededOnceThisSession is shared by StartNewCompose and
 * EnterDraftModeAsync, so a repeated entry does not overwrite content that is already loaded.
 * Forward mode looks up a copy of the source mail in the per-account store so that it can carry
 * the original attachments.
 */
namespace Lanrera.Windows.Views.EmailControl;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Lanrera.Windows.AppCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.Models;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.Repositories;

public partial class EmailSenderViewModel : ObservableObject
{
    /// <summary>
    /// StartNewCompose replaces this only when resetEditor is true; the reply, reply-all, sender
    /// and forward entries pass false, so they keep the current ID.
    /// </summary>
    [ObservableProperty]
    private Guid _composeID = Guid.NewGuid();

    [ObservableProperty]
    private string _subject = string.Empty;

    /// <summary>
    /// Every body change also raises RenderedHtmlPreview, so the preview follows the editor
    /// content.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RenderedHtmlPreview))]
    private string _body = string.Empty;

    [ObservableProperty]
    private string _replyToEmail = string.Empty;

    /// <summary>
    /// Text still being typed, separate from the committed Recipients list; each change raises
    /// HasPendingRecipient and re-checks SendCommand in the constructor's PropertyChanged handler.
    /// </summary>
    [ObservableProperty]
    private string _recipientText = string.Empty;

    [ObservableProperty]
    private string _ccText = string.Empty;

    [ObservableProperty]
    private string _bccText = string.Empty;

    [ObservableProperty]
    private string _emailWarningText = string.Empty;

    /// <summary>
    /// Changes here re-check SendCommand and rebuild the chips; CC and BCC changes only rebuild the
    /// chips.
    /// </summary>
    public ObservableCollection<string> Recipients { get; } = [];

    /// <summary>CC 수신처.</summary>
    public ObservableCollection<string> CcRecipients { get; } = [];

    /// <summary>BCC 수신처.</summary>
    public ObservableCollection<string> BccRecipients { get; } = [];

    /// <summary>
    /// 「받는 사람 · 참조 · 숨은 참조」 각 칸의 칩 컬렉션 — 수신처 목록이 바뀔 때마다 다시 만든다.
    /// </summary>
    public ObservableCollection<RecipientChip> ToChips { get; } = [];
    public ObservableCollection<RecipientChip> CcChips { get; } = [];
    public ObservableCollection<RecipientChip> BccChips { get; } = [];

    /// <summary>
    /// 칩 이메일 → 표시 이름 매핑.
    /// </summary>
    private readonly Dictionary<string, string> _recipientDisplayNames = new(StringComparer.Ordinal);

    /// <summary>
    /// Every change raises the attachment count notifications and runs SyncAttachmentSnapshots,
    /// which keeps the snapshot task cache in step with this list.
    /// </summary>
    public ObservableCollection<string> Attachments { get; } = [];

    /// <summary>원본 메일에서 이어 싣는 첨부.</summary>
    public ObservableCollection<CarriedAttachment> CarriedAttachments { get; } = [];

    /// <summary>
    /// 인라인 이미지.
    /// </summary>
    public List<InlineAttachment> InlineAttachments { get; } = [];
    /// <summary>
    /// Keyed by content ID and compared without case; it is cleared together with InlineAttachments
    /// in StartNewCompose.
    /// </summary>
    private readonly Dictionary<string, string> _inlineFallbackByCID = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>첨부 스냅샷 읽기 태스크 캐시(경로→읽기).</summary>
    private readonly Dictionary<string, Task<string?>> _attachmentSnapshots = new(StringComparer.Ordinal);

    /// <summary>
    /// Each change raises HasSuggestions.
    /// </summary>
    public ObservableCollection<RecipientSuggestion> Suggestions { get; } = [];

    private readonly HashSet<object> _keptInServerDraft = [];

    [ObservableProperty]
    private string _resultMessage = string.Empty;

    [ObservableProperty]
    private string _attachmentWarning = string.Empty;

    /// <summary>
    /// 초안 서버 저장 가능 여부 — 기본값은 네트워크 동작 게이트의 조용한 판정.
    /// </summary>
    internal Func<bool> DraftServerReachable { get; set; } = () => ActionGate.CanPerformSilently(NetworkAction.SendEmail, "sender.draft_save");

    /// <summary>
    /// Each change raises CanGenerateAIDraft, so the AI draft input can enable or disable itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGenerateAIDraft))]
    private string _aiDraftPromptText = string.Empty;

    /// <summary>
    /// UpdateAccountEmail stores this value trimmed and lowercased, and reply-all compares
    /// lowercased addresses against it to drop the user's own address.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountDisplayName))]
    [NotifyPropertyChangedFor(nameof(HasMultipleAccounts))]
    [NotifyPropertyChangedFor(nameof(AccountPrimaryLine))]
    [NotifyPropertyChangedFor(nameof(HasAccountDisplayName))]
    private string _accountEmail = string.Empty;

    /// <summary>
    /// Raises the same four derived properties that an AccountEmail change raises, because those
    /// values also depend on how many accounts are listed.
    /// </summary>
    public ObservableCollection<WorkspaceAccount> Accounts { get; } = [];

    private int _highlightIndex = -1;

    /// <summary>
    /// Starts as AttachmentGate.Default and is passed to ValidateMetadata when forward attachments
    /// are loaded.
    /// </summary>
    private AttachmentGate _gate = AttachmentGate.Default;

    /// <summary>
    /// Only the outbox, drafts, users and emails dependencies are required; the others may be null,
    /// and LoadAttachmentBearingOriginal returns null when no persistence controller is given.
    /// </summary>
    public EmailSenderViewModel(
        OutboxManager outbox,
        DraftComposer drafts,
        IUserRepository users,
        IEmailRepository emails,
        IWorkflowAiClient? ai = null,
        ContactDirectory? contactDirectory = null,
        IOriginalEmailResolver? originalResolver = null,
        PersistenceController? persistence = null,
        AttachmentManager? attachmentFetcher = null,
        AttachmentGateService? attachmentGate = null)
    {
        _outbox = outbox;
        _drafts = drafts;
        _users = users;
        _emails = emails;
        _ai = ai;
        _contactDirectory = contactDirectory;
        _originalResolver = originalResolver;
        _persistence = persistence;
        _attachmentFetcher = attachmentFetcher;
        _attachmentGate = attachmentGate;

        // CanSend is evaluated again whenever Recipients change, IsSending or JustSent change, or
        // RecipientText changes.
        SendCommand = new AsyncRelayCommand(SendAsync, CanSend);
        SaveDraftCommand = new RelayCommand(SaveFromButton);
        RemoveAttachmentCommand = new RelayCommand<string>(RemoveAttachment);
        RemoveCarriedAttachmentCommand = new RelayCommand<CarriedAttachment>(RemoveCarriedAttachment);
        RemoveRecipientCommand = new RelayCommand<string>(RemoveRecipient);
        RemoveBusinessCardCommand = new RelayCommand(RemoveBusinessCard);
        RequestAIDraftCommand = new AsyncRelayCommand<string>(RequestAIDraftAsync);
        SwitchModeCommand = new AsyncRelayCommand<SenderMode>(SwitchModeByUserAsync);
        ResetCommand = new AsyncRelayCommand(ResetCurrentAsync);
        ShowAIDraftCommand = new RelayCommand(ShowAIDraftInput);
        // A null or empty email is ignored, so the current account stays selected.
        SelectAccountCommand = new RelayCommand<string>(email =>
        {
            if (!string.IsNullOrEmpty(email))
            {
                UpdateAccountEmail(email);
            }
        });

        Accounts.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasMultipleAccounts));
            OnPropertyChanged(nameof(AccountDisplayName));
            OnPropertyChanged(nameof(AccountPrimaryLine));
            OnPropertyChanged(nameof(HasAccountDisplayName));
        };
        // Two handlers are attached to Recipients, and they run in the order added: send
        // availability is re-checked first, then the chips are rebuilt.
        Recipients.CollectionChanged += (_, _) => SendCommand.NotifyCanExecuteChanged();
        Recipients.CollectionChanged += (_, _) => RebuildRecipientChips();
        CcRecipients.CollectionChanged += (_, _) => RebuildRecipientChips();
        BccRecipients.CollectionChanged += (_, _) => RebuildRecipientChips();
        Suggestions.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSuggestions));
        Attachments.CollectionChanged += (_, _) => NotifyAttachmentCountsChanged();
        Attachments.CollectionChanged += (_, _) => SyncAttachmentSnapshots();
        CarriedAttachments.CollectionChanged += (_, _) => NotifyAttachmentCountsChanged();

        // Runs during construction, before the PropertyChanged handler below is attached.
        PurgeStaleOutgoingAttachmentsOnce();

        PropertyChanged += (_, e) =>
        {
            // Send state properties only re-check the command and return, skipping the
            // RecipientText branch.
            if (e.PropertyName is nameof(IsSending) or nameof(JustSent))
            {
                SendCommand.NotifyCanExecuteChanged();
                return;
            }

            if (e.PropertyName == nameof(RecipientText))
            {
                OnPropertyChanged(nameof(HasPendingRecipient));
                SendCommand.NotifyCanExecuteChanged();
            }
        };
    }

    /// <summary>에디터 HTML 읽기·쓰기와 보조 동작을 창(code-behind)이 주입한다.</summary>
    public void SetEditorBridge(Func<Task<string>> htmlGetter, Action<string> htmlSetter, Action<string>? ghostTextShower = null, Action<string>? inlineImageRemover = null)
    {
        _htmlGetter = htmlGetter;
        _htmlSetter = htmlSetter;
        _ghostTextShower = ghostTextShower;
        _inlineImageRemover = inlineImageRemover;
    }

    public void SetGhostDismisser(Action dismisser)
    {
        _ghostTextDismisser = dismisser;
    }

    public void UpdateAccountEmail(string? email)
    {
        AccountEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// 컨텍스트를 초기화한 뒤 답장 모드로 진입한다.
    /// </summary>
    public async Task ResetAndEnterReplyModeAsync(EmailEntity mail, bool preserveReference = false)
    {
        // The context is reset first so that reply mode starts clean; preserveReference is passed
        // through unchanged.
        ResetForNewContext(preserveReference: preserveReference);
        await EnterReplyModeAsync(mail);
    }

    public void StartNewCompose(string? defaultTo = null, bool resetEditor = true)
    {
        if (resetEditor)
        {
            // 새 ComposeID 발급.
            ComposeID = Guid.NewGuid();
        }

        // Once the session has been seeded, any existing content makes this method return without
        // clearing anything, so a repeated call keeps the user's work; the ComposeID above has
        // already been replaced by then when resetEditor is true.
        if ((Recipients.Count > 0 || !string.IsNullOrEmpty(Subject) || Body.Length > 0 || CcRecipients.Count > 0 || BccRecipients.Count > 0 || !string.IsNullOrEmpty(ReplyToEmail) || Attachments.Count > 0 || CarriedAttachments.Count > 0)
            && HasSeededOnceThisSession)
        {
            return;
        }

        // These flags are cleared only when the reset goes ahead, so a return at the guard leaves
        // them as they were.
        JustSent = false;

        _savePendingAfterInFlight = false;

        _awaitingSeedRebaseline = false;

        Recipients.Clear();
        if (!string.IsNullOrEmpty(defaultTo))
        {
            // defaultTo is added as given, without trimming or splitting.
            Recipients.Add(defaultTo);
        }

        Subject = string.Empty;
        Body = string.Empty;
        IsMarkdown = false;
        CcRecipients.Clear();
        CcText = string.Empty;
        BccRecipients.Clear();
        BccText = string.Empty;
        ReplyToEmail = string.Empty;
        Attachments.Clear();
        CarriedAttachments.Clear();
        InlineAttachments.Clear();
        _inlineFallbackByCID.Clear();
        _didInjectTemplate = false; // 초기화 후 재주입 허용.
        HasSeededOnceThisSession = true;
        ApplyHtmlToEditor(Body); // 에디터도 곧바로 비워 직전 본문이 남지 않게 한다.
    }

    /// <summary>
    /// 새 작성 진입 — 상태를 초기화하고 기준선을 잡는다.
    /// </summary>
    public void EnterCompose(string? defaultTo = null)
    {
        // StartNewCompose may return at its guard; the two assignments below still empty subject
        // and body in that case before the baseline is seeded.
        Mode = SenderMode.Compose;
        ResetForNewContext(preserveReference: false);
        StartNewCompose(defaultTo);
        Subject = string.Empty;
        Body = string.Empty;
        SeedBaselineFingerprint();
    }

    /// <summary>
    /// 답장 진입 — 원본 발신자를 수신인으로 채우고 제목은 답장 형식으로 맞춘다.
    /// </summary>
    public async Task EnterReplyModeAsync(EmailEntity mail)
    {
        // OriginDraftID is cleared so the reply is not tied to a saved draft, and
        // HasSeededOnceThisSession is cleared so that StartNewCompose passes its guard and clears
        // the old content.
        Mode = SenderMode.Reply;
        OriginDraftID = null;
        HasSeededOnceThisSession = false;
        // An empty defaultTo adds no recipient, and false keeps the current ComposeID.
        StartNewCompose(string.Empty, false);
        var toEmail = (mail.Email ?? string.Empty).Trim();
        // A blank sender address leaves Recipients empty, because StartNewCompose already cleared
        // the list.
        if (toEmail.Length > 0)
        {
            Recipients.Clear();
            Recipients.Add(toEmail);
            RecipientText = string.Empty;
        }

        // The subject is first cleaned and then normalized into reply form.
        Subject = NormalizedReplySubject(CleanSubject(mail.Subject ?? string.Empty));

        SetSourceEmail(mail);
        Body = string.Empty;
        ApplyHtmlToEditor(string.Empty);
        SeedBaselineFingerprint();
        // Nothing here is awaited, so the whole entry runs synchronously before the returned task
        // completes.
        await Task.CompletedTask;
    }

    /// <summary>
    /// 라우터 경로의 답장 진입점 — 원본 메일을 (계정 이메일·메일 ID) 로 조회해 EnterReplyModeAsync 에 넘긴다.
    /// 실패/부재 시 false(호출부가 새 작성 폴백).
    /// </summary>
    public async Task<bool> TryEnterReplyModeAsync(string accountEmail, string emailId)
    {
        // Blank arguments return false without querying the repository, which lets the caller fall
        // back to a new compose.
        if (string.IsNullOrWhiteSpace(accountEmail) || string.IsNullOrWhiteSpace(emailId))
        {
            return false;
        }

        try
        {
            var mail = await _emails.GetByIdAsync(accountEmail.Trim(), emailId.Trim());
            if (mail is null)
            {
                return false;
            }

            await EnterReplyModeAsync(mail);
            return true;
        }
        catch (Exception ex)
        {
            // Only a privacy tag of the mail ID and the exception type name are logged, never the
            // message text.
            Log.Warning("[Sender/Entry] 답장 원본 조회 실패 — 새 메일로 진행 mail={Mail} code={Code}", Lanrera.Windows.ViewModels.LogPrivacy.MailTag(emailId), ex.GetType().Name);
            return false;
        }
    }

    /// <summary>모두 답장 — 원본 발신자와 받는 사람을 모으되 본인 주소와 중복은 뺀다.</summary>
    public async Task EnterReplyAllModeAsync(EmailEntity mail)
    {
        Mode = SenderMode.ReplyAll;
        OriginDraftID = null;
        HasSeededOnceThisSession = false;
        StartNewCompose(string.Empty, false);
        // Lowercased here too, because AccountEmail can be set without passing through
        // UpdateAccountEmail.
        var me = AccountEmail.ToLowerInvariant();

        var all = new List<string>();
        if (!string.IsNullOrEmpty(mail.Email))
        {
            all.Add(mail.Email);
        }

        if (!string.IsNullOrEmpty(mail.ToRecipients))
        {
            all.AddRange(SplitCsv(mail.ToRecipients));
        }

        var seen = new HashSet<string>();
        Recipients.Clear();
        foreach (var address in all.Select(x => x.Trim()).Where(x => x.Length > 0 && x.ToLowerInvariant() != me && seen.Add(x.ToLowerInvariant())))
        {
            Recipients.Add(address);
        }

        CcRecipients.Clear();
        // The same seen set is shared with the To list, so a CC address already in To is skipped;
        // CC entries are compared in lowercase but are not trimmed here.
        foreach (var address in SplitCsv(mail.Body?.CcRecipients ?? string.Empty).Where(x => x.ToLowerInvariant() != me && seen.Add(x.ToLowerInvariant())))
        {
            CcRecipients.Add(address);
        }

        RecipientText = string.Empty;
        Subject = NormalizedReplySubject(CleanSubject(mail.Subject ?? string.Empty));
        SetSourceEmail(mail);
        Body = string.Empty;
        ApplyHtmlToEditor(string.Empty);
        SeedBaselineFingerprint();
        await Task.CompletedTask;
    }

    /// <summary>
    /// 보낸 메일 모드 — 원본 주소를 수신인으로, 본문은 비운 채 시작한다.
    /// </summary>
    public async Task EnterSenderModeAsync(EmailEntity mail)
    {
        // The same sequence as EnterReplyModeAsync, differing only in the Mode value it sets.
        Mode = SenderMode.Sender;
        OriginDraftID = null;
        HasSeededOnceThisSession = false;
        StartNewCompose(string.Empty, false);
        var to = (mail.Email ?? string.Empty).Trim();
        if (to.Length > 0)
        {
            Recipients.Clear();
            Recipients.Add(to);
            RecipientText = string.Empty;
        }

        Subject = NormalizedReplySubject(CleanSubject(mail.Subject ?? string.Empty));
        SetSourceEmail(mail);
        Body = string.Empty;
        ApplyHtmlToEditor(string.Empty);
        SeedBaselineFingerprint();
        await Task.CompletedTask;
    }

    /// <summary>
    /// 전달 모드 — 수신인은 비우고 전달 제목을 붙인 뒤 원본 첨부를 이어 싣는다.
    /// </summary>
    public async Task EnterForwardModeAsync(EmailEntity mail)
    {
        Mode = SenderMode.Forward;
        OriginDraftID = null;
        HasSeededOnceThisSession = false;
        StartNewCompose(string.Empty, false);
        Recipients.Clear();
        RecipientText = string.Empty;
        // Uses the forward subject form instead of the reply form.
        Subject = ReplyForwardTool.ForwardSubject(CleanSubject(mail.Subject ?? string.Empty));
        SetSourceEmail(mail);
        Body = string.Empty;
        ApplyHtmlToEditor(string.Empty);

        // Must run after Mode is set to Forward, because the loader returns early in any other
        // mode.
        LoadCarriedAttachmentsForForward(mail);
        SeedBaselineFingerprint();
        await Task.CompletedTask;
    }

    /// <summary>
    /// 전달 첨부 적재 — 첨부를 가진 원본을 찾아 파일 목록을 CarriedAttachments 에 싣는다. 데이터·로컬 파일·파트 ID 가 모두 없는 항목은 제외하고 경고한다.
    /// </summary>
    private void LoadCarriedAttachmentsForForward(EmailEntity mail)
    {
        // The list is cleared before the mode check, so a call outside forward mode still leaves
        // it empty.
        CarriedAttachments.Clear();
        if (Mode != SenderMode.Forward)
        {
            return;
        }

        // When the store lookup fails or finds nothing, the mail that was passed in is used
        // instead.
        var original = LoadAttachmentBearingOriginal(mail) ?? mail;
        var atts = original.Body?.Attachments;
        if (atts is null || atts.Count == 0)
        {
            return;
        }

        // Each carried entry records the account and folder it can be fetched from; a blank folder
        // role becomes "inbox".
        var account = !string.IsNullOrWhiteSpace(original.AccountEmail) ? original.AccountEmail : AccountEmail;
        var folder = string.IsNullOrWhiteSpace(original.FolderRole) ? "inbox" : original.FolderRole;
        var carried = new List<CarriedAttachment>();
        var invalid = new List<string>();
        foreach (var file in atts)
        {
            // CID 가 있는 인라인 항목은 파일 첨부에서 제외.
            if (file.IsInline && !string.IsNullOrEmpty(file.ContentID))
            {
                continue;
            }

            // An entry is usable if it has non-empty data, an existing local file, or a part ID;
            // File.Exists checks the disk for each entry that has a path.
            var hasGateway = (file.Data is { Length: > 0 }) || (!string.IsNullOrEmpty(file.LocalPath) && File.Exists(file.LocalPath)) || !string.IsNullOrEmpty(file.PartID);
            if (!hasGateway)
            {
                // The warning names the entry by its filename, or by its ID when the filename is
                // blank.
                invalid.Add(string.IsNullOrWhiteSpace(file.Filename) ? file.Id.ToString() : file.Filename);
                continue;
            }

            // Data is copied only when it is non-empty, and Uid comes from the stored original
            // rather than from the passed mail.
            carried.Add(new CarriedAttachment { SourceId = file.Id, Filename = string.IsNullOrWhiteSpace(file.Filename) ? file.Id.ToString() : file.Filename, MimeType = file.MimeType, Size = file.Size, PartID = file.PartID, LocalPath = file.LocalPath, Data = (file.Data is { Length: > 0 }) ? file.Data : null, AccountEmail = account, FolderRole = folder, Uid = original.Uid });
        }

        var lines = new List<string>();
        if (invalid.Count > 0)
        {
            lines.Add(PersonaLoc.L("ec.attach.carryUnavailable", string.Join(", ", invalid)));
        }

        // With nothing usable, only the unavailable-items line is shown, and an empty string
        // clears any earlier warning.
        if (carried.Count == 0)
        {
            AttachmentWarning = lines.Count > 0 ? string.Join("\n", lines) : string.Empty;
            PresentAttachmentWarning();
            return;
        }

        // Entries that pass the gate's metadata checks are added; each message from the rejected
        // part is appended to the warning lines.
        var (ok, bad) = ComposeAttachmentValidator.ValidateMetadata(carried, c => c.Filename, c => c.Size, _gate, TotalAttachmentCount, CurrentAttachmentWire());
        foreach (var entry in ok)
        {
            CarriedAttachments.Add(entry);
        }

        lines.AddRange(bad);
        AttachmentWarning = lines.Count > 0 ? string.Join("\n", lines) : string.Empty;
        PresentAttachmentWarning();
    }

    /// <summary>
    /// 저장소에서 첨부까지 포함한 원본을 ID → RFC Message-ID → AnchorURI 순으로 찾는다. 저장소가 없거나 실패하면 null.
    /// </summary>
    private EmailEntity? LoadAttachmentBearingOriginal(EmailEntity mail)
    {
        if (_persistence is null)
        {
            return null;
        }

        // The mail's own account picks the store, falling back to the current account, and a blank
        // result means there is nothing to search.
        var db = !string.IsNullOrWhiteSpace(mail.AccountEmail) ? mail.AccountEmail : AccountEmail;
        if (string.IsNullOrWhiteSpace(db))
        {
            return null;
        }

        try
        {
            // The context is disposed when the method exits; the query is read without tracking
            // and eagerly loads the body and its attachments, which forward loading needs.
            using var ctx = _persistence.OpenStoreFor(db).Create();
            var query = ctx.Emails.AsNoTracking().Include(e => e.Body).ThenInclude(b => b!.Attachments);
            if (!string.IsNullOrWhiteSpace(mail.Id))
            {
                // The ID is tried first, then the RFC Message-ID, then the AnchorURI, and the
                // first match is returned.
                var byId = query.FirstOrDefault(e => e.Id == mail.Id);
                if (byId is not null)
                {
                    return byId;
                }
            }

            if (!string.IsNullOrWhiteSpace(mail.RfcMessageID))
            {
                var byRfc = query.FirstOrDefault(e => e.RfcMessageID == mail.RfcMessageID);
                if (byRfc is not null)
                {
                    return byRfc;
                }
            }

            return !string.IsNullOrWhiteSpace(mail.AnchorURI) ? query.FirstOrDefault(e => e.AnchorURI == mail.AnchorURI) : null;
        }
        catch
        {
            // Any store error returns null, so forward loading falls back to the mail it was
            // given.
            return null;
        }
    }

    /// <summary>
    /// 저장된 초안을 다시 여는 진입 — 수신처·제목·본문·첨부를 초안에서 복원한다.
    /// </summary>
    public async Task EnterDraftModeAsync(EmailEntity mail)
    {
        // Mode becomes Draft even when the seeded check below returns early and keeps the content
        // already loaded.
        ResetForNewContext(preserveReference: false);
        Mode = SenderMode.Draft;

        if (HasSeededOnceThisSession)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(mail.Id))
        {
            // Recording the draft ID links later saves to this draft, while the other entries
            // clear it.
            OriginDraftID = mail.Id.Trim();
        }

        var toRecipientsFirst = SplitCsv(mail.ToRecipients ?? string.Empty);
        Recipients.Clear();
        foreach (var address in toRecipientsFirst)
        {
            Recipients.Add(address);
        }

        RecipientText = string.Empty;
        CcRecipients.Clear();
        foreach (var address in SplitCsv(mail.Body?.CcRecipients ?? string.Empty))
        {
            CcRecipients.Add(address);
        }

        CcText = string.Empty;
        BccRecipients.Clear();
        foreach (var address in SplitCsv(mail.Body?.BccRecipients ?? string.Empty))
        {
            BccRecipients.Add(address);
        }

        BccText = string.Empty;
        ReplyToEmail = mail.Body?.ReplyTo ?? string.Empty;
        // The mail subject is preferred and the body subject is the fallback; no reply or forward
        // prefix is added.
        Subject = CleanSubject(mail.Subject ?? mail.Body?.Subject ?? string.Empty);
        var html = mail.Body?.ImapHtmlBody;
        var plain = mail.Body?.ImapPlainBody;
        // HTML is preferred; plain text is HTML-encoded and wrapped in a pre block, so "a<b"
        // becomes "<pre>a&lt;b</pre>", and with neither the body is empty.
        var body = !string.IsNullOrEmpty(html)
            ? html
            : !string.IsNullOrEmpty(plain)
                ? $"<pre>{WebUtility.HtmlEncode(plain)}</pre>"
                : string.Empty;
        Body = body;
        _awaitingSeedRebaseline = !string.IsNullOrEmpty(body); // 에디터 로드 완료 후 기준선을 다시 잡는다.
        ApplyHtmlToEditor(body);

        LoadAttachmentsForDraft(mail);

        // Set only after everything is loaded, so a later call to this method returns at the
        // seeded check instead of reloading.
        HasSeededOnceThisSession = true;
        SeedBaselineFingerprint();
        await Task.CompletedTask;
    }
}
