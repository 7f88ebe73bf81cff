/*
 * Backs a mail compose window. It holds recipient chips with their uncommitted text boxes, the
 * subject, attachments, a business card and AI draft state, and turns them into an outbox send
 * request or a MIME draft saved to the server. The editor body is not stored here; it is reached
 * only through delegates the window installs with SetEditorBridge or SetHtmlGetter, so send, save
 * and AI drafting all await that getter. PrefillReply, PrefillForward and PrefillDraftAsync seed a
 * session, and Reset starts a new one by bumping a sequence number that an in-flight draft load
 * checks before it writes. Attachments pass a type, size and count gate tied to the selected
 * account and are copied into per-file sandbox folders, which are deleted on remove, reset and
 * send. When the window opens a workflow draft, an approval strip tracks its pending approval, and
 * approving saves the draft first.
 */
using Lanrera.Windows.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;
using Lanrera.Windows.AppCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.MainUI.Compose
{
    public partial class ComposeViewModel : ObservableObject
    {
        private readonly SessionManager _session;
        private readonly DraftComposer _drafts;
        /// <summary>
        /// Id of the server draft this session last saved or opened. It is passed as the existing
        /// id so repeated saves replace one draft, sent as OriginDraftId with the mail, and is what
        /// a discard deletes.
        /// </summary>
        private string? _serverDraftId;
        private readonly OutboxManager _outbox;
        private readonly IUserRepository _users;
        private readonly IEmailRepository _emails;
        private readonly
            Lanrera.Windows.WorkflowEngine.Core.IWorkflowAiClient? _ai;
        private readonly ContactDirectory? _contactDirectory;
        private readonly Lanrera.Windows.EmailLogic.OneDriveUploadService? _oneDrive;
        private readonly Lanrera.Windows.EmailLogic.IDriveUploadService? _drive;
        /// <summary>
        /// Reads the editor's current HTML. It stays null until the window wires the editor; in
        /// that case send and save use an empty body instead of raising EditorBodyLostException.
        /// </summary>
        private Func<Task<string>>? _htmlGetter;
        /// <summary>
        /// Shows an AI draft as ghost text in the editor. Its bool result reports whether the text
        /// was actually injected, and only a true result records the draft for later reactions.
        /// </summary>
        private Func<string, Task<bool>>? _ghostTextShower;
        /// <summary>
        /// Removes the ghost text from the editor when the AI draft is dismissed.
        /// </summary>
        private Action? _ghostTextDismisser;
        /// <summary>
        /// Empties the editor body; Reset calls it last. When it is null, Reset leaves the body as
        /// it is.
        /// </summary>
        private Action? _bodyClearer;
        /// <summary>
        /// RFC Message-ID of the mail being replied to. Setting it also raises IsReplyMode. It
        /// becomes In-Reply-To and References in a saved draft and InReplyToRfc in the send
        /// request.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsReplyMode))]
        private string? _inReplyTo;
        public bool IsReplyMode => !string.IsNullOrEmpty(InReplyTo);

        /// <summary>
        /// Each of the three Rebuild*Chips methods pairs one recipient collection with its display
        /// collection and expanded flag. They run on every change to the source collection and
        /// whenever the expanded flag flips.
        /// </summary>
        private void RebuildToChips()
        {
            RebuildChips(Recipients, ToChipsDisplay, IsRecipientsExpanded);
        }

        private void RebuildCcChips()
        {
            RebuildChips(CcRecipients, CcChipsDisplay, IsCcRecipientsExpanded);
        }

        private void RebuildBccChips()
        {
            RebuildChips(BccRecipients, BccChipsDisplay, IsBccRecipientsExpanded);
        }

        /// <summary>
        /// Builds the visible chip row for one field. When collapsed with two or more chips, it
        /// shows the first chip and a More chip carrying the hidden count; four collapsed
        /// recipients become recipient one plus More(3). When expanded, or with zero or one chip,
        /// every chip is copied over.
        /// </summary>
        private void RebuildChips(
            ObservableCollection<RecipientChipItem> source,
            ObservableCollection<RecipientChipItem> display,
            bool expanded
        )
        {
            // The display row is always rebuilt from scratch, so edits made directly to it are
            // overwritten at the next source change.
            display.Clear();
            if (source.Count > 1 && !expanded)
            {
                display.Add(source[0]);
                display.Add(RecipientChipItem.More(source.Count - 1));
                return;
            }
            foreach (var item in source)
                display.Add(item);
        }

        /// <summary>
        /// Only the exact strings "cc" and "bcc" pick those fields. Any other value, including
        /// null, expands the To row. Setting the flag triggers the matching partial change handler,
        /// which rebuilds that row.
        /// </summary>
        public void ExpandRecipients(string field)
        {
            switch (field)
            {
                case "cc":
                    IsCcRecipientsExpanded = true;
                    break;
                case "bcc":
                    IsBccRecipientsExpanded = true;
                    break;
                default:
                    IsRecipientsExpanded = true;
                    break;
            }
        }
        /// <summary>
        /// To, Cc and Bcc hold text typed but not yet committed as a chip. A commit moves a valid
        /// address into the matching collection and empties the box. A change to To also refreshes
        /// BarRecipientText, because that text falls back to the box when there are no chips.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(BarRecipientText))]
        private string _to = string.Empty;
        [ObservableProperty] private string _cc = string.Empty;
        [ObservableProperty] private string _bcc = string.Empty;
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(BarSubjectText))]
        private string _subject = string.Empty;
        [ObservableProperty] private string? _replyTo;
        [ObservableProperty] private string _quotedHtml = string.Empty;
        /// <summary>
        /// A single feedback line that send, save and approval write their outcome into, localized
        /// through ComposeLoc.
        /// </summary>
        [ObservableProperty] private string _statusMessage = string.Empty;
        /// <summary>
        /// True while a send or draft save runs. CanSend reads it, and SendAsync refuses to start
        /// again while it is set.
        /// </summary>
        [ObservableProperty] private bool _isSending;
        /// <summary>
        /// Shows EmailWarningText under the recipient boxes. It is set by commit attempts and by
        /// typing in To, and cleared by typing in Cc or Bcc.
        /// </summary>
        [ObservableProperty] private bool _showEmailWarning;
        [ObservableProperty] private string _emailWarningText = string.Empty;
        /// <summary>
        /// Rejected-attachment messages joined by newlines; AppendAttachmentWarning adds to it and
        /// AddAttachmentFromPath decides when it is cleared.
        /// </summary>
        [ObservableProperty] private string _attachmentWarning = string.Empty;
        [ObservableProperty] private bool _isRecipientsExpanded;
        [ObservableProperty] private bool _isCcRecipientsExpanded;
        [ObservableProperty] private bool _isBccRecipientsExpanded;

        /// <summary>
        /// Which field's suggestion dropdown is open. The three visibility properties combine it
        /// with HasSuggestions, so only one dropdown shows at a time.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsToSuggestionsVisible))]
        [NotifyPropertyChangedFor(nameof(IsCcSuggestionsVisible))]
        [NotifyPropertyChangedFor(nameof(IsBccSuggestionsVisible))]
        private SuggestionField _activeSuggestionField;
        /// <summary>
        /// Cancels the previous suggestion search when new input arrives or the list is cleared.
        /// Each new search replaces it with a fresh source.
        /// </summary>
        private CancellationTokenSource? _suggestionCts;

        /// <summary>
        /// Committed chips per field. Send, save, the header details and reply-all all read these
        /// collections, not the display rows.
        /// </summary>
        public ObservableCollection<RecipientChipItem> Recipients { get; } = new();
        public ObservableCollection<RecipientChipItem> CcRecipients { get; } = new();
        public ObservableCollection<RecipientChipItem> BccRecipients { get; } = new();
        /// <summary>
        /// Collections the chip rows bind to, derived from the three recipient collections by
        /// RebuildChips.
        /// </summary>
        public ObservableCollection<RecipientChipItem> ToChipsDisplay { get; } = new();
        public ObservableCollection<RecipientChipItem> CcChipsDisplay { get; } = new();
        public ObservableCollection<RecipientChipItem> BccChipsDisplay { get; } = new();
        public bool HasAttachments => Attachments.Count > 0;

        public ObservableCollection<AttachmentItem> Attachments { get; } = new();
        public ObservableCollection<RecipientSuggestion> Suggestions { get; } = new();
        public ObservableCollection<WorkspaceAccount> Accounts { get; } = new();

        [ObservableProperty] [NotifyPropertyChangedFor(nameof(AccountDisplayName))]
        private string _accountEmail = string.Empty;

        /// <summary>
        /// Task of the last discard's server-draft deletion. CloseComposeAsync returns before that
        /// deletion finishes, so a caller that needs it done awaits this. It starts out completed.
        /// </summary>
        internal Task DiscardWork { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Lowercased account that the provider and scope fields below were loaded for. Async gate
        /// lookups compare against it and drop results for an account that is no longer selected.
        /// </summary>
        private string _attachmentGateAccount = string.Empty;
        /// <summary>
        /// Lowercased provider of the gate account. It is emptied while a new account's lookup
        /// runs.
        /// </summary>
        private string _accountProvider = string.Empty;
        /// <summary>
        /// Whether the OneDrive (Graph) or Drive service reported a drive scope for the gate
        /// account. Both are false until the lookup finishes, so no offload is counted meanwhile.
        /// </summary>
        private bool _hasOneDriveScope;
        private bool _hasDriveScope;
        /// <summary>
        /// Static, so the purge of leftover sandbox folders runs once per process however many
        /// compose models are created.
        /// </summary>
        private static bool _sandboxPurged;
        // Warnings arriving within this window (one multi-file drop) are listed together.
        private const long AttachmentWarningBatchWindowMs = 800L;
        /// <summary>
        /// Environment.TickCount64 of the last appended warning. AddAttachmentFromPath clears the
        /// old warning text only when more than the batch window has passed since then.
        /// </summary>
        private long _lastAttachmentWarningTick;
        /// <summary>
        /// Date shown in header details: now for a new session, or the draft's own timestamp when a
        /// draft is opened.
        /// </summary>
        private DateTime _headerTimestamp = DateTime.Now;
        /// <summary>
        /// Mode and source id exist only for log lines; the mode is "new", "reply", "replyAll",
        /// "forward" or "draft".
        /// </summary>
        private string _modeForLog = "new";
        private string? _sourceIdForLog;
        /// <summary>
        /// HTML of the AI draft currently shown, or null. _aiDraftReacted records whether a
        /// reaction was already reported for it, and every reaction site checks that flag, so each
        /// shown draft is reported at most once.
        /// </summary>
        private string? _aiDraftShown;
        private bool _aiDraftReacted;
        /// <summary>
        /// Keyboard highlight position in Suggestions. A value of -1 means none, and it is reset
        /// whenever the list is replaced or cleared.
        /// </summary>
        private int _highlightIndex = -1;

        public bool HasSuggestions => Suggestions.Count > 0;

        public bool IsToSuggestionsVisible => HasSuggestions && ActiveSuggestionField == SuggestionField.To;
        public bool IsCcSuggestionsVisible => HasSuggestions && ActiveSuggestionField == SuggestionField.Cc;
        public bool IsBccSuggestionsVisible => HasSuggestions && ActiveSuggestionField == SuggestionField.Bcc;

        public IReadOnlyList<AiDraftQuickReply> AiQuickReplies => AiDraftQuickReplies.InlineChips;
        public IReadOnlyList<AiDraftQuickReply> AiAllQuickReplies => AiDraftQuickReplies.All;

        /// <summary>
        /// The account picker is only needed when more than one account is loaded; Accounts changes
        /// raise this.
        /// </summary>
        public bool HasMultipleAccounts => Accounts.Count > 1;

        /// <summary>
        /// Case-insensitive lookup of the selected address in Accounts. It falls back to the raw
        /// address when the account isn't listed or its name is blank.
        /// </summary>
        public string AccountDisplayName
        {
            get
            {
                var name = Accounts.FirstOrDefault(a => string.Equals(a.Email, AccountEmail, StringComparison.OrdinalIgnoreCase))?.Name;
                return !string.IsNullOrWhiteSpace(name) ? name : AccountEmail;
            }
        }

        /// <summary>
        /// The bar shows the subject, or the localized no-subject text when the subject is blank or
        /// whitespace.
        /// </summary>
        public string BarSubjectText => !string.IsNullOrWhiteSpace(Subject) ? Subject : ComposeLoc.L("common.noSubject");

        /// <summary>
        /// Summary for the collapsed bar. It uses the first To chip's display name, or its address
        /// when the name is blank, plus a count of the rest, so three chips give "Ann +2". With no
        /// chips it shows the trimmed uncommitted To text. Cc and Bcc are not counted.
        /// </summary>
        public string BarRecipientText
        {
            get
            {
                var first = Recipients.FirstOrDefault();
                if (first != null)
                {
                    var label = string.IsNullOrWhiteSpace(first.DisplayName) ? first.Email : first.DisplayName;
                    return Recipients.Count <= 1 ? label : $"{label} +{Recipients.Count - 1}";
                }
                return (To ?? string.Empty).Trim();
            }
        }

        public string InfoTabLabel => ComposeLoc.L("controlBar.info");
        public string TitleLabel => ComposeLoc.L("compose.modeNewMail");
        public string FromAccountLabel => ComposeLoc.L("compose.fromAccount");
        public string ToLabel => ComposeLoc.L("recipient.to");
        public string CcLabel => ComposeLoc.L("recipient.cc");
        public string BccLabel => ComposeLoc.L("recipient.bcc");
        public string ReplyToLabel => ComposeLoc.L("compose.replyTo");
        public string SubjectLabel => ComposeLoc.L("compose.subjectPlaceholder");
        public string InvalidEmailLabel => ComposeLoc.L("compose.invalidEmail");
        public string ShowAllRecipientsTooltip => ComposeLoc.L("ec.recipient.showAll");
        public string SaveDraftLabel => ComposeLoc.L("compose.draft");
        public string SaveLabel => ComposeLoc.L("common.save");
        public string SendLabel => ComposeLoc.L("compose.send");
        public string ResetLabel => ComposeLoc.L("compose.reset");
        public string AttachFileTooltip => ComposeLoc.L("compose.attachFile");
        public string AttachmentsLabel => ComposeLoc.L("compose.attachments");
        public string AiDraftLabel => ComposeLoc.L("compose.aiDraft");
        /// <summary>
        /// Switches to the generating text while a request runs; IsAIDraftLoading notifies this
        /// property.
        /// </summary>
        public string AiDraftHeaderLabel => IsAIDraftLoading ? ComposeLoc.L("compose.generating") : ComposeLoc.L("compose.aiDraft");
        public string AiInstructionLabel => ComposeLoc.L("compose.aiInstruction");
        public string AiQuickReplyLabel => ComposeLoc.L("aiDraft.quickReply");
        public string AiPromptPlaceholder => ComposeLoc.L("aiDraft.placeholder");
        public string AiGenerateLabel => ComposeLoc.L("compose.aiGenerate");
        public string AiGhostHint => ComposeLoc.L("rte.ghostHint");
        public string CancelLabel => ComposeLoc.L("common.cancel");
        public string CardSectionLabel => ComposeLoc.L("card.title");
        public string CardEditLabel => ComposeLoc.L("common.edit");
        public string CardEditTooltip => ComposeLoc.L("compose.editCard");
        public string NoSavedCardsLabel => ComposeLoc.L("card.noSavedCards");
        public string AddAttachmentLabel => ComposeLoc.L("common.add");
        public string NoAttachmentsLabel => ComposeLoc.L("compose.noAttachments");

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AiDraftHeaderLabel))]
        private bool _isAIDraftLoading;

        [ObservableProperty]
        private bool _isAIDraftInputPresented;

        [ObservableProperty] private string? _aiDraftError;
        /// <summary>
        /// Cancels an in-flight AI draft request. Each request replaces it, and CancelAIDraft nulls
        /// it.
        /// </summary>
        private CancellationTokenSource? _aiDraftCts;

        // ── Workflow approval strip ──
        private readonly WorkflowApprovalManager? _approvals;

        /// <summary>The workflow draft's id — the manager's join key for whichever run proposed it. Reply/Forward compose
        /// never sets it, so those stay inert.</summary>
        public string? OriginDraftID { get; private set; }
        /// <summary>The origin draft's IMAP UID — the fallback join key. 0 when the origin carried none.</summary>
        private long _originDraftUid;
        /// <summary>The mailbox that holds the draft.</summary>
        private string? _originDraftAccount;
        /// <summary>
        /// Pending approval matched to the origin draft, or null. RefreshWorkflowApproval is its
        /// only writer and raises the strip's properties when it changes.
        /// </summary>
        private WorkflowApprovalManager.PendingApproval? _workflowApproval;
        /// <summary>Bumped by <see cref="Reset"/> — a draft prefill still in flight sees the change and drops itself
        /// instead of writing into the next compose session.</summary>
        private int _sessionSeq;
        /// <summary>Guards against a second approve while the pre-approve save is still running.</summary>
        private bool _savingForApproval;

        /// <summary>Deletes the saved server draft when the user discards the compose window.</summary>
        internal Func<string, string, int, string, Task> RemoveDraftOnDiscard { get; set; }

        /// <summary>
        /// The strip shows only while an approval was found for this session's origin draft; Reply
        /// and Forward never set an origin, so for them it stays hidden.
        /// </summary>
        public bool WorkflowApprovalPending => _workflowApproval != null;
        public string WorkflowApprovalTitle => ComposeLoc.L("mainUI.approval.pendingBanner");
        public string WorkflowApprovalSummary => _workflowApproval?.ProcessSummary ?? string.Empty;
        public string WorkflowSendNowLabel => ComposeLoc.L("mainUI.approval.sendNow");
        public string WorkflowRejectLabel => ComposeLoc.L("mainUI.approval.reject");
        /// <summary>
        /// Approve and reject both go through DecideWorkflowAsync; only approve is gated by a save.
        /// </summary>
        public IAsyncRelayCommand ApproveWorkflowCommand { get; }
        public IAsyncRelayCommand RejectWorkflowCommand { get; }

        public IAsyncRelayCommand SaveDraftCommand { get; }
        public IAsyncRelayCommand SendCommand { get; }
        public IRelayCommand<AttachmentItem> RemoveAttachmentCommand { get; }
        public IRelayCommand<string> RemoveRecipientCommand { get; }
        public IRelayCommand ShowAIDraftCommand { get; }
        public IAsyncRelayCommand<string> RequestAIDraftCommand { get; }
        public IRelayCommand<string> SelectAccountCommand { get; }
        public IRelayCommand ResetCommand { get; }
        public IRelayCommand RemoveBusinessCardCommand { get; }

        /// <summary>
        /// Model of the side info panel. ShowInfoPanel mirrors its flag, and the constructor
        /// forwards that flag's change notifications.
        /// </summary>
        public EmailControlInfoViewModel InfoVM { get; }

        /// <summary>
        /// The setter writes to InfoVM only on a real change. The notification for this property
        /// comes from InfoVM's PropertyChanged handler in the constructor, not from this setter.
        /// </summary>
        public bool ShowInfoPanel
        {
            get => InfoVM.ShowInfoPanel;
            set
            {
                if (InfoVM.ShowInfoPanel == value)
                    return;
                InfoVM.ShowInfoPanel = value;
            }
        }

        public string ToggleInfoTooltip => ComposeLoc.L("tip.toggleInfo");
        public string BackTooltip => ComposeLoc.L("common.back");

        /// <summary>
        /// Stores the dependencies, installs the default draft delegates, wires the commands and
        /// hooks every collection. The trailing services may be null: _ai, _oneDrive, _drive and
        /// _approvals are checked before each use, which turns off AI drafting, drive offload or
        /// the approval strip.
        /// </summary>
        public ComposeViewModel(
            SessionManager session,
            DraftComposer drafts,
            OutboxManager outbox,
            IUserRepository users,
            IEmailRepository emails,
            IWorkflowAiClient? ai = null,
            ContactDirectory? contactDirectory = null,
            OneDriveUploadService? oneDrive = null,
            IDriveUploadService? drive = null,
            WorkflowApprovalManager? approvals = null)
        {
            _session = session;
            _drafts = drafts;
            _outbox = outbox;
            _users = users;
            _emails = emails;
            _ai = ai;
            _contactDirectory = contactDirectory;
            _oneDrive = oneDrive;
            _drive = drive;
            _approvals = approvals;
            // Discard deletion and draft saving both go through DraftComposer by default. They are
            // internal settable delegates, so they can be replaced without touching the rest of
            // the flow.
            RemoveDraftOnDiscard = (account, host, port, draftId) =>
                _drafts.FinalizeAfterSendAsync(account, host, port, draftId, false);
            SaveDraftToServer = (account, host, port, msg, existingDraftId) =>
                _drafts.SaveDraftAsync(account, host, port, msg, CancellationToken.None, existingDraftId);
            // Leftover sandbox folders are purged on a pool thread without awaiting; the static
            // flag limits this to the first construction.
            _ = Task.Run(PurgeStaleOutgoingAttachments);
            // Assigning AccountEmail runs OnAccountEmailChanged, which starts the attachment gate
            // lookup. InfoVM is still null at this point, which is why that handler checks it for
            // null.
            AccountEmail = _session.CurrentUserEmail ?? string.Empty;

            InfoVM = new EmailControlInfoViewModel(emails);
            // Only ShowInfoPanel changes are forwarded, so bindings on this model see the panel
            // toggle whichever side changed it.
            InfoVM.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(EmailControlInfoViewModel.ShowInfoPanel))
                    OnPropertyChanged(nameof(ShowInfoPanel));
            };
            // The toggle loads info only when the panel opens; closing does not reload.
            ToggleInfoPanelCommand = new RelayCommand(() =>
            {
                InfoVM.ShowInfoPanel = !InfoVM.ShowInfoPanel;
                if (InfoVM.ShowInfoPanel)
                    _ = LoadInfoForComposeAsync();
            });

            SaveDraftCommand = new AsyncRelayCommand(SaveDraftAsync);
            // CanSend is re-evaluated on every To collection change and on every property change
            // of this model, so IsSending and JustSent flips update the button.
            SendCommand = new AsyncRelayCommand(SendAsync, CanSend);
            RemoveAttachmentCommand = new RelayCommand<AttachmentItem>(RemoveAttachment);
            RemoveRecipientCommand = new RelayCommand<string>(RemoveRecipient);
            ShowAIDraftCommand = new RelayCommand(ShowAIDraftInput);
            RequestAIDraftCommand = new AsyncRelayCommand<string>(RequestAIDraftAsync);
            SelectAccountCommand = new RelayCommand<string>(email =>
            {
                if (!string.IsNullOrEmpty(email))
                    UpdateAccountEmail(email);
            });
            // AllowConcurrentExecutions keeps reset and the workflow decisions enabled while an
            // earlier run is in flight. Approve guards itself with _savingForApproval instead.
            ResetCommand = new AsyncRelayCommand(ResetByUserAsync, AsyncRelayCommandOptions.AllowConcurrentExecutions);
            RemoveBusinessCardCommand = new RelayCommand(RemoveBusinessCard);
            ApproveWorkflowCommand = new AsyncRelayCommand(() => DecideWorkflowAsync(true), AsyncRelayCommandOptions.AllowConcurrentExecutions);
            RejectWorkflowCommand = new AsyncRelayCommand(() => DecideWorkflowAsync(false), AsyncRelayCommandOptions.AllowConcurrentExecutions);
            // Approval changes from the manager are applied through UiThread.RunOrPost, because
            // refreshing raises bound properties.
            if (_approvals != null)
                _approvals.PendingApprovalsChanged += _ => UiThread.RunOrPost(RefreshWorkflowApproval);

            // Only the To collection feeds CanSend and the bar text; all three collections mark
            // the compose dirty and rebuild their own chip row.
            Recipients.CollectionChanged += (_, _) =>
            {
                SendCommand.NotifyCanExecuteChanged();
                IsDirty = true;
                RebuildToChips();
                OnPropertyChanged(nameof(BarRecipientText));
            };
            CcRecipients.CollectionChanged += (_, _) =>
            {
                IsDirty = true;
                RebuildCcChips();
            };
            BccRecipients.CollectionChanged += (_, _) =>
            {
                IsDirty = true;
                RebuildBccChips();
            };
            Attachments.CollectionChanged += (_, _) =>
            {
                IsDirty = true;
                OnPropertyChanged(nameof(HasAttachments));
            };
            // Suggestion changes raise all three visibility flags, since each depends on
            // HasSuggestions.
            Suggestions.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasSuggestions));
                OnPropertyChanged(nameof(IsToSuggestionsVisible));
                OnPropertyChanged(nameof(IsCcSuggestionsVisible));
                OnPropertyChanged(nameof(IsBccSuggestionsVisible));
            };
            Accounts.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasMultipleAccounts));
                OnPropertyChanged(nameof(AccountDisplayName));
            };
            // Any property change re-checks CanSend, but only edits to To, Cc, Bcc, Subject or
            // ReplyTo mark the compose dirty. IsDirty is a plain property that raises no event, so
            // setting it here causes no loop.
            PropertyChanged += (_, e) =>
            {
                SendCommand.NotifyCanExecuteChanged();
                var name = e.PropertyName;
                if (name is nameof(To) or nameof(Cc) or nameof(Bcc) or nameof(Subject) or nameof(ReplyTo))
                    IsDirty = true;
            };
        }

        /// <summary>
        /// Replaces Accounts from the user repository, labelling each account with its name or,
        /// when blank, its address. The first account is selected only when none is selected yet.
        /// The accounts change raises the picker properties; the explicit calls cover a reload with
        /// the same count.
        /// </summary>
        public async Task LoadAccountsAsync()
        {
            try
            {
                var users = await _users.ListAllAsync();
                Accounts.Clear();
                foreach (var user in users)
                    Accounts.Add(new WorkspaceAccount(user.Email, string.IsNullOrWhiteSpace(user.Name) ? user.Email : user.Name));
                // Selecting here runs OnAccountEmailChanged, so the attachment gate follows the
                // newly picked account.
                if (string.IsNullOrEmpty(AccountEmail) && Accounts.Count > 0)
                    AccountEmail = Accounts[0].Email;
                OnPropertyChanged(nameof(HasMultipleAccounts));
                OnPropertyChanged(nameof(AccountDisplayName));
            }
            catch
            {
                // The account picker stays as it was.
            }
        }

        /// <summary>
        /// Trims and lowercases the address, with null becoming empty. An empty value is stored as
        /// given, and the gate refresh ignores it.
        /// </summary>
        public void UpdateAccountEmail(string email)
        {
            AccountEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
        }

        public void ResolveSessionAccount(string requestedAccount)
        {
            var account = (requestedAccount ?? string.Empty).Trim();
            if (account.Length == 0)
                account = (_session.CurrentUserEmail ?? string.Empty).Trim();
            AccountEmail = account.ToLowerInvariant();
        }

        /// <summary>
        /// Replaces only the HTML getter; the ghost shower and body clearer stay as they were.
        /// </summary>
        public void SetHtmlGetter(Func<Task<string>> getter)
        {
            _htmlGetter = getter;
        }

        /// <summary>
        /// Adapts a void ghost-text callback to the async form. Since a void callback cannot report
        /// failure, the wrapper always reports the text as shown.
        /// </summary>
        public void SetEditorBridge(Func<Task<string>> htmlGetter, Action<string>? ghostTextShower = null, Action? bodyClearer = null)
        {
            Func<string, Task<bool>>? shower = ghostTextShower == null
                ? null
                : html =>
                {
                    ghostTextShower(html);
                    return Task.FromResult(true);
                };
            SetEditorBridge(htmlGetter, shower, bodyClearer);
        }

        /// <summary>
        /// Replaces all three editor hooks at once. A null ghost shower makes AI drafts unshowable,
        /// and a null clearer makes Reset leave the body alone.
        /// </summary>
        public void SetEditorBridge(Func<Task<string>> htmlGetter, Func<string, Task<bool>>? ghostTextShower, Action? bodyClearer = null)
        {
            _htmlGetter = htmlGetter;
            _ghostTextShower = ghostTextShower;
            _bodyClearer = bodyClearer;
        }

        public void SetGhostDismisser(Action dismisser)
        {
            _ghostTextDismisser = dismisser;
        }

        /// <summary>
        /// Loads the original by id and prefills from it. It returns false, changing nothing, for a
        /// blank account or id, a missing mail, or any exception during the load.
        /// </summary>
        public async Task<bool> PrefillReplyAsync(string accountEmail, string emailId, bool replyAll = false)
        {
            if (string.IsNullOrWhiteSpace(accountEmail) || string.IsNullOrWhiteSpace(emailId))
                return false;
            try
            {
                var original = await _emails.GetByIdAsync(accountEmail, emailId);
                if (original == null)
                    return false;
                PrefillReply(original, replyAll);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Compose] 답장 원본 해소 실패 — 새 메일로 진행");
                return false;
            }
        }

        /// <summary>
        /// Sets a reply subject from the cleaned original subject, records the RFC id for
        /// threading, and builds the quote. A plain reply puts the sender's address into the To
        /// text box; reply-all builds chips instead.
        /// </summary>
        public void PrefillReply(EmailEntity original, bool replyAll = false)
        {
            _modeForLog = replyAll ? "replyAll" : "reply";
            _sourceIdForLog = original.Id;
            Log.Information("[Compose] 작성 모드 진입 mode={Mode} account={Account} source={Source} sourceFolder={Folder} inReplyTo={Rfc}",
                _modeForLog, LogPrivacy.MaskEmails(AccountEmail), LogPrivacy.MailTag(original.Id), original.FolderRole, LogPrivacy.MailTag(original.RfcMessageID));
            Subject = ReplyForwardTool.ReplySubject(OriginalMessageQuote.CleanSubject(original.Subject ?? string.Empty));
            InReplyTo = original.RfcMessageID;
            QuotedHtml = BuildQuoted(original);
            // When the row has no body, this starts an async re-read that later replaces
            // QuotedHtml.
            HydrateQuoteIfNeeded(original);
            if (replyAll)
            {
                // The selected account, lowercased, is left out of reply-all so the user does not
                // write to themselves.
                var me = (AccountEmail ?? string.Empty).Trim().ToLowerInvariant();
                var candidates = new List<string>();
                if (!string.IsNullOrWhiteSpace(original.Email))
                    candidates.Add(original.Email);
                if (!string.IsNullOrWhiteSpace(original.ToRecipients))
                    candidates.AddRange(Split(original.ToRecipients));
                // One case-insensitive set spans both passes, so an address already placed in To
                // is not repeated in Cc. For sender a@x, To "a@x, me@y, b@z" and Cc "B@z; c@w",
                // the To chips are a@x and b@z and the Cc chip is c@w.
                var seen = new HashSet<string>();
                Recipients.Clear();
                foreach (var addr in candidates
                             .Select(x => x.Trim())
                             .Where(x => x.Length > 0 && x.ToLowerInvariant() != me && seen.Add(x.ToLowerInvariant())))
                    Recipients.Add(new RecipientChipItem(addr, null));
                CcRecipients.Clear();
                // Split already trims and drops empty entries, so unlike the To pass no length
                // filter is needed here.
                foreach (var addr in Split(original.Body?.CcRecipients ?? string.Empty)
                             .Where(x => x.ToLowerInvariant() != me && seen.Add(x.ToLowerInvariant())))
                    CcRecipients.Add(new RecipientChipItem(addr, null));
                // Reply-all recipients are chips, so the text box is emptied.
                To = string.Empty;
                return;
            }
            // Plain reply leaves the sender as uncommitted text. CommitPendingRecipients turns it
            // into a chip at send or save, and BarRecipientText shows it meanwhile.
            To = original.Email ?? string.Empty;
        }

        /// <summary>
        /// Forward sets only the subject and quote. Recipients are untouched and InReplyTo is not
        /// set, so the mail is not threaded as a reply.
        /// </summary>
        public void PrefillForward(EmailEntity original)
        {
            _modeForLog = "forward";
            _sourceIdForLog = original.Id;
            Log.Information("[Compose] 작성 모드 진입 mode=forward account={Account} source={Source} sourceFolder={Folder}",
                LogPrivacy.MaskEmails(AccountEmail), LogPrivacy.MailTag(original.Id), original.FolderRole);
            Subject = ReplyForwardTool.ForwardSubject(OriginalMessageQuote.CleanSubject(original.Subject ?? string.Empty));
            QuotedHtml = BuildQuoted(original);
            HydrateQuoteIfNeeded(original);
        }

        /// <summary>A card row carries no body — re-read it so the quote isn't empty.</summary>
        private void HydrateQuoteIfNeeded(EmailEntity original)
        {
            // A body that is already present keeps the quote built from it. A re-read also needs
            // both the account and the id.
            if (!EmailBodyEntity.NeedsBodyLoad(original.Body))
                return;
            var account = original.AccountEmail;
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(original.Id))
                return;
            // Started without awaiting, so the prefill returns at once and the quote fills in
            // later.
            _ = HydrateQuoteAsync(original, account);
        }

        /// <summary>
        /// Re-reads the full mail and rebuilds the quote from it. A missing body or an exception
        /// leaves the quote built from the row.
        /// </summary>
        private async Task HydrateQuoteAsync(EmailEntity original, string account)
        {
            try
            {
                var full = await _emails.GetByIdAsync(account, original.Id);
                if (full?.Body == null)
                    return;
                var html = BuildQuoted(full);
                // The property is assigned through UiThread.Post so its binding update happens on
                // the UI thread.
                UiThread.Post(() => QuotedHtml = html);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Compose] 인용 본문 해소 실패 — 인용이 비어 나간다 mail={Mail}", LogPrivacy.MailTag(original.Id));
            }
        }

        private static string BuildQuoted(EmailEntity original) => OriginalMessageQuote.Html(original);

        /// <summary>
        /// Looks up the pending approval for the origin draft by account, id and IMAP UID, or uses
        /// null when there is no manager or no origin id. Notifications fire only when the object
        /// reference changes; a different object with the same run id still counts as a change.
        /// </summary>
        private void RefreshWorkflowApproval()
        {
            var current = _approvals == null || string.IsNullOrEmpty(OriginDraftID)
                ? null
                : _approvals.PendingReviewForDraft(_originDraftAccount, OriginDraftID, _originDraftUid);
            if (ReferenceEquals(current, _workflowApproval))
                return;
            var was = _workflowApproval?.Id;
            _workflowApproval = current;
            OnPropertyChanged(nameof(WorkflowApprovalPending));
            OnPropertyChanged(nameof(WorkflowApprovalSummary));
            Log.Information("[Compose] 승인 막대 {State} runId={RunId} draft={Draft}",
                current == null ? "내림" : was == null ? "올림" : "바뀜", current?.Id ?? was, LogPrivacy.MailTag(OriginDraftID));
        }

        private async Task DecideWorkflowAsync(bool approved)
        {
            // The approval is captured once, so the refresh that follows cannot change which run
            // is decided.
            var approval = _workflowApproval;
            var decision = approved ? "approve" : "reject";
            if (approval == null || _approvals == null)
            {
                Log.Information("[Compose] 승인 막대 결정 무시 — 대기 카드 없음 decision={Decision} draft={Draft}", decision, LogPrivacy.MailTag(OriginDraftID));
                return;
            }
            // Only approve saves first. A blocked or failed save returns here without deciding,
            // and the strip keeps its pending card.
            if (approved && !await SaveBeforeApproveAsync(approval))
                return;
            Log.Information("[Compose] 승인 막대 결정 decision={Decision} runId={RunId} draft={Draft}", decision, approval.Id, LogPrivacy.MailTag(OriginDraftID));
            try
            {
                // An empty EmailId is passed as null.
                var result = await _approvals.DecideAsync(
                    approval.Id,
                    approved,
                    string.IsNullOrEmpty(approval.EmailId) ? null : approval.EmailId);
                Log.Information("[Compose] 승인 막대 결정 끝 decision={Decision} runId={RunId} handled={Handled}",
                    decision, approval.Id, result.Handled);
            }
            catch (Exception ex)
            {
                // Swallowed, not propagated; the strip still updates below from the manager's state.
                Log.Warning(ex, "[Compose] 승인 막대 결정 예외 — 막대는 매니저 상태대로 decision={Decision} runId={RunId} code={Code}",
                    decision, approval.Id, ex.GetType().Name);
            }
            finally { RefreshWorkflowApproval(); }
        }

        /// <summary>"지금 보내기" saves first: approving an unsaved edit would send the server draft — possibly a different body —
        /// while the user sees their unsaved text. Returns true only when approving may go ahead.</summary>
        private async Task<bool> SaveBeforeApproveAsync(WorkflowApprovalManager.PendingApproval approval)
        {
            // A second approve click while the pre-approve save runs is ignored and reported as
            // not approved.
            if (_savingForApproval)
            {
                Log.Information("[Compose] 승인 막대 「지금 보내기」 무시 reason=save_in_flight runId={RunId} draft={Draft}",
                    approval.Id, LogPrivacy.MailTag(OriginDraftID));
                return false;
            }
            if (!IsEditorReady)
            {
                // The editor isn't ready yet, so what it would save may not be the draft the user just read —
                // approval waits until it reports ready. Reject isn't gated.
                Log.Information("[Compose] 승인 막대 「지금 보내기」 보류 — 승인하지 않음 reason=editor_not_ready runId={RunId} draft={Draft}",
                    approval.Id, LogPrivacy.MailTag(OriginDraftID));
                StatusMessage = ComposeLoc.L("compose.editorNotReady");
                return false;
            }
            // The flag is set before the await and cleared in finally, so an exception during the
            // save also releases it.
            _savingForApproval = true;
            try
            {
                if (await TrySaveDraftAsync())
                    return true; // saved — safe to approve the persisted version
                Log.Information("[Compose] 승인 막대 「지금 보내기」 보류 — 초안 저장 실패 · 승인하지 않음(대기 유지) reason=save_failed runId={RunId} draft={Draft}",
                    approval.Id, LogPrivacy.MailTag(OriginDraftID));
                StatusMessage = ComposeLoc.L("mainUI.approval.saveFailedNotSent");
                return false; // save failed — never approve an unsaved/stale draft; the pending card stays
            }
            finally { _savingForApproval = false; }
        }

        /// <summary>
        /// Opens a saved draft. It records the origin keys, refreshes the approval strip, re-reads
        /// the full entity, fills all three fields as chips, derives the body HTML and restores
        /// file attachments. The body is returned for the caller to paint into the editor, or null
        /// when there is no source or a Reset happened during an await.
        /// </summary>
        public async Task<string?> PrefillDraftAsync(ViewModels.ComposeRequested request)
        {
            var draft = request.Source;
            if (draft == null)
                return null;
            var seq = _sessionSeq; // a Reset during the awaits below makes this prefill stale
            _modeForLog = "draft";
            _sourceIdForLog = draft.Id;
            // A blank id becomes null, which also keeps the approval lookup and the draft-key
            // following inactive.
            OriginDraftID = string.IsNullOrWhiteSpace(draft.Id) ? null : draft.Id.Trim();
            _serverDraftId = OriginDraftID; // a save of the untouched draft edits it in place instead of orphaning a copy
            _originDraftUid = draft.Uid;
            _originDraftAccount = draft.AccountEmail;
            if (draft.Timestamp is { } ts)
                _headerTimestamp = ts; // keep the draft's own date — "show details" reads it back
            // Refreshed before the awaits, so the strip can show while the draft is still loading.
            RefreshWorkflowApproval();
            // Falls back to the selected account when the draft row carries none.
            var account = string.IsNullOrWhiteSpace(draft.AccountEmail) ? AccountEmail : draft.AccountEmail;
            // Re-read the whole entity by id; the handed-in row still drives the rest when the read fails.
            var full = draft;
            try
            {
                // Only a non-null loaded entity replaces the handed-in row.
                if (!string.IsNullOrEmpty(OriginDraftID) && !string.IsNullOrEmpty(account)
                    && await _emails.GetByIdAsync(account, OriginDraftID) is { } loaded)
                    full = loaded;
            }
            catch (Exception ex)
            {
                Log.Warning("[Compose] 초안 다시 읽기 실패 — 넘어온 행으로 채운다 draft={Draft} code={Code}",
                    LogPrivacy.MailTag(OriginDraftID), ex.GetType().Name);
            }
            // First staleness check, after the re-read. A Reset in between means these fields now
            // belong to a new session, so nothing is written.
            if (seq != _sessionSeq)
            {
                Log.Debug("[Compose] 초안 채우기 버림 — 그 사이 새 세션 draft={Draft}", LogPrivacy.MailTag(OriginDraftID));
                return null;
            }

            // Prefers the row's subject, then the body's subject, then empty.
            Subject = OriginalMessageQuote.CleanSubject(full.Subject ?? full.Body?.Subject ?? string.Empty);
            // Saved recipients become chips directly, without the validity and duplicate checks of
            // the commit path; the text boxes are emptied.
            Recipients.Clear();
            foreach (var addr in Split(full.ToRecipients ?? string.Empty))
                Recipients.Add(new RecipientChipItem(addr, null));
            To = string.Empty;
            CcRecipients.Clear();
            foreach (var addr in Split(full.Body?.CcRecipients ?? string.Empty))
                CcRecipients.Add(new RecipientChipItem(addr, null));
            Cc = string.Empty;
            BccRecipients.Clear();
            foreach (var addr in Split(full.Body?.BccRecipients ?? string.Empty))
                BccRecipients.Add(new RecipientChipItem(addr, null));
            Bcc = string.Empty;
            // The editor paints the saved HTML verbatim; plain text is wrapped in <pre>.
            var html = full.Body?.ImapHtmlBody;
            var text = full.Body?.ImapPlainBody;
            // HTML wins when non-empty. Otherwise plain text is HTML-encoded and wrapped, so "a<b"
            // becomes "<pre>a&lt;b</pre>". With neither, the body is empty.
            var body = !string.IsNullOrEmpty(html)
                ? html
                : !string.IsNullOrEmpty(text)
                    ? "<pre>" + System.Net.WebUtility.HtmlEncode(text) + "</pre>"
                    : string.Empty;
            // 첨부까지 되살린다 — 초안이 파일 첨부로 저장됐으므로. 안 되살리면 열어서 고쳐 보내는 첨부가 조용히 사라진다.
            var (restored, missing, inline) = await RestoreDraftAttachmentsAsync(full, seq);
            // Second staleness check, after the attachment restore.
            if (seq != _sessionSeq)
            {
                Log.Debug("[Compose] 초안 채우기 버림 — 첨부 복원 중 새 세션 draft={Draft}", LogPrivacy.MailTag(OriginDraftID));
                return null;
            }

            Log.Information("[Compose] 작성 모드 진입 mode=draft account={Account} source={Source} 받는사람 {To} · 참조 {Cc} · 숨은참조 {Bcc} · 본문 {Len}자 · 첨부 {Restored} (빠짐 {Missing} · 인라인 {Inline}) 승인대기={Pending}",
                LogPrivacy.MaskEmails(AccountEmail), LogPrivacy.MailTag(OriginDraftID),
                Recipients.Count, CcRecipients.Count, BccRecipients.Count, EmailSenderViewModel.PlainTextLength(body), restored, missing, inline,
                WorkflowApprovalPending);
            // Loading the draft is not the user's edit.
            MarkClean();
            return body;
        }

        /// <summary>초안에 붙었던 파일 첨부를 MIME part 에서 도로 꺼내 첨부 칸에 올린다.</summary>
        private async Task<(int Restored, int Missing, int Inline)> RestoreDraftAttachmentsAsync(EmailEntity draft, int seq)
        {
            // A draft without attachments restores nothing and reports zero for all three counts.
            var all = draft.Body?.Attachments;
            if (all == null || all.Count == 0)
                return (0, 0, 0);
            var restored = 0;
            var missing = 0;
            var inline = 0;
            // Restored in case-insensitive file-name order, so the attachment list comes back in a
            // stable order.
            foreach (var att in all.OrderBy(a => a.Filename ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                if (seq != _sessionSeq)
                    break; // 열리는 사이 새 창 — 남의 초안에 내 첨부를 붙이지 않는다
                // Only inline parts that carry a ContentID are skipped; an inline part without one
                // is restored as an ordinary file attachment.
                if (att.IsInline && !string.IsNullOrEmpty(att.ContentID))
                {
                    inline++;
                    continue; // 서명 등 인라인 이미지는 본문 HTML(cid:)에 있다 — 파일 첨부 칸에는 올리지 않는다
                }
                try
                {
                    // 행에 바이트가 있으면 그것을, 없으면 로컬 파일을 읽는다.
                    var bytes = att.Data is { Length: > 0 } rowBytes
                        ? rowBytes
                        : !string.IsNullOrEmpty(att.LocalPath) && File.Exists(att.LocalPath)
                            ? await File.ReadAllBytesAsync(att.LocalPath)
                            : null;
                    // No row bytes and no readable local file means the attachment cannot be
                    // restored and is counted as missing.
                    if (bytes == null)
                    {
                        missing++;
                        Log.Information("[Compose] 초안 첨부 빠짐 reason=no_local_bytes file={File} draft={Draft}",
                            EmailSenderViewModel.FileForLog(att.Filename ?? string.Empty), LogPrivacy.MailTag(OriginDraftID));
                        continue;
                    }
                    // 경로 조각이 섞이지 않게 파일명만 쓰고, 파일명 금지문자는 걸러 낸다.
                    var safeName = Path.GetFileName(att.Filename ?? string.Empty);
                    // A name that is blank after stripping the path falls back to "attachment".
                    if (string.IsNullOrWhiteSpace(safeName))
                        safeName = "attachment";
                    // Each character invalid in file names becomes '_'.
                    foreach (var ch in Path.GetInvalidFileNameChars())
                        safeName = safeName.Replace(ch, '_');
                    // Each restored file gets its own GUID folder under the temp root, so two
                    // attachments with the same name do not overwrite each other.
                    var directory = Path.Combine(AppDataFolder.TempRoot, "DraftOpen", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(directory);
                    var path = Path.Combine(directory, safeName);
                    await File.WriteAllBytesAsync(path, bytes);
                    var before = Attachments.Count;
                    // Goes through the same gate as a user-picked file, including type, size,
                    // duplicate and total checks and the sandbox copy. A rejection appends its own
                    // warning.
                    await AddAttachmentFromPath(path);
                    // 첨부 검사에서 거부되면(경고는 이미 달렸다) 빠진 것으로 센다.
                    if (Attachments.Count > before)
                        restored++;
                    else
                        missing++;
                }
                catch (Exception ex)
                {
                    // Any failure counts the file as missing, and the loop moves on to the next
                    // attachment.
                    missing++;
                    Log.Warning("[Compose] 초안 첨부 되살리기 실패 file={File} draft={Draft} code={Code}",
                        EmailSenderViewModel.FileForLog(att.Filename ?? string.Empty), LogPrivacy.MailTag(OriginDraftID), ex.GetType().Name);
                }
            }
            return (restored, missing, inline);
        }

        // ── Attachment gate ──

        private bool IsGraphAccount => AttachmentGateService.IsGraphProvider(_accountProvider);
        /// <summary>
        /// OneDrive offload applies only to Graph accounts and Drive offload only to others; each
        /// also needs its scope and its service.
        /// </summary>
        private bool HasOneDriveOffload => IsGraphAccount && _hasOneDriveScope && _oneDrive != null;
        private bool HasDriveOffload => !IsGraphAccount && _hasDriveScope && _drive != null;
        /// <summary>
        /// A fresh gate is built on each read from the current provider and scope fields.
        /// AddAttachmentFromPath takes a snapshot and compares it with a later read to see whether
        /// a lookup changed the gate.
        /// </summary>
        private AttachmentGate Gate => new AttachmentGate(IsGraphAccount, HasDriveOffload, HasOneDriveOffload);

        /// <summary>
        /// Sum of the current attachments' sizes on the wire under this gate; the total check adds
        /// the incoming file to it.
        /// </summary>
        private long RunningWireBytes() => AttachmentSizePolicy.RunningWire(Gate, Attachments.Select(a => a.Size));

        private static string LimitLabel(long bytes) => $"{AttachmentSizePolicy.LimitMb(bytes)}MB";

        /// <summary>
        /// Normalizes the selected account, or the session user when none is selected. It does
        /// nothing for an empty or unchanged account. Otherwise it resets the provider and both
        /// scope flags before starting the lookup, so any check made meanwhile counts no offload.
        /// </summary>
        private void RefreshAttachmentGateContext()
        {
            var account = (!string.IsNullOrEmpty(AccountEmail) ? AccountEmail : _session?.CurrentUserEmail ?? string.Empty)
                .Trim().ToLowerInvariant();
            if (account.Length == 0 || string.Equals(account, _attachmentGateAccount, StringComparison.Ordinal))
                return;
            _attachmentGateAccount = account;
            _accountProvider = string.Empty;
            _hasOneDriveScope = false;
            _hasDriveScope = false;
            _ = LoadAttachmentGateContextAsync(account);
        }

        /// <summary>
        /// After each await it compares the account with _attachmentGateAccount and drops the
        /// result if the user switched accounts meanwhile. Graph providers query the OneDrive scope
        /// and others the Drive scope; a missing service leaves the scope false.
        /// </summary>
        private async Task LoadAttachmentGateContextAsync(string account)
        {
            try
            {
                var user = await _users.GetAsync(account);
                if (!string.Equals(account, _attachmentGateAccount, StringComparison.Ordinal))
                    return; // the account changed meanwhile
                _accountProvider = (user?.Provider ?? string.Empty).Trim().ToLowerInvariant();
                if (AttachmentGateService.IsGraphProvider(_accountProvider) && _oneDrive != null)
                {
                    var hasScope = await _oneDrive.HasDriveScopeAsync(account);
                    if (string.Equals(account, _attachmentGateAccount, StringComparison.Ordinal))
                        _hasOneDriveScope = hasScope;
                }
                else if (!AttachmentGateService.IsGraphProvider(_accountProvider) && _drive != null)
                {
                    var hasScope = await _drive.HasDriveScopeAsync(account);
                    if (string.Equals(account, _attachmentGateAccount, StringComparison.Ordinal))
                        _hasDriveScope = hasScope;
                }
            }
            catch (Exception ex)
            {
                // On failure the fields keep the values the refresh cleared, so no offload is
                // counted.
                Log.Warning("[Compose] 첨부 게이트 조회 실패 — 좁은 게이트(Gmail · 링크 없음) 유지 reason=gate_lookup_failed error={Error}", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Asks for the Files permission only when a service exists for this account type, offload
        /// could carry a file of this size, the gate account is known, and the permission is not
        /// already granted.
        /// </summary>
        private bool ShouldAskFilesPermission(AttachmentGate gate, long rawSize)
        {
            return (gate.IsGraphAccount ? _oneDrive != null : _drive != null)
                && AttachmentSizePolicy.OffloadWouldFit(gate, rawSize)
                && _attachmentGateAccount.Length > 0
                && FeaturePermissionGate.Shared.StateOf(_attachmentGateAccount, AccountFeature.Files) != FeaturePermissionState.Granted;
        }

        /// <summary>
        /// Checks run in order: path, warning batch, file info, size, the per-file verdict,
        /// duplicate content, running total, then the sandbox copy. Each rejection logs, appends a
        /// warning and returns; the caller learns the outcome only from Attachments and
        /// AttachmentWarning.
        /// </summary>
        public async Task AddAttachmentFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            // Warnings within 800 ms of the last one accumulate. When three files from one drop
            // are rejected, all three lines show; a file added two seconds later clears them
            // first.
            if (AttachmentWarning.Length > 0 && Environment.TickCount64 - _lastAttachmentWarningTick > AttachmentWarningBatchWindowMs)
                AttachmentWarning = string.Empty;

            FileInfo fi;
            try
            {
                // FileInfo can throw for a malformed path, which is reported with the size-unknown
                // message and the full path.
                fi = new FileInfo(path);
            }
            catch (Exception ex)
            {
                Log.Information("[Compose] 첨부 거절 reason=bad_path file={File} ({Err})",
                    EmailSenderViewModel.FileForLog(Path.GetFileName(path)), ex.GetType().Name);
                AppendAttachmentWarning(ComposeLoc.L("ec.attach.sizeUnknown", path));
                return;
            }
            var name = fi.Name;
            var nameForLog = EmailSenderViewModel.FileForLog(name);

            // Size stays null unless the file exists and its length is readable; sizeFailure
            // records why, for the log.
            long? size = null;
            string? sizeFailure = null;
            try
            {
                if (fi.Exists)
                    size = fi.Length;
                else
                    sizeFailure = "not_found";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Compose] 첨부 크기를 못 읽음 file={File}", nameForLog);
                size = null;
                sizeFailure = "size_unreadable";
            }

            var gate = Gate;
            // The policy sees the current count and a possibly null size, and returns the limit
            // that applies to the verdict.
            var (verdict, limit) = AttachmentSizePolicy.CheckFile(gate, Attachments.Count, name, size);
            switch (verdict)
            {
                case AttachmentVerdict.TooMany:
                    Log.Information("[Compose] 첨부 거절 reason=too_many file={File} count={Count}/{Max}", nameForLog, Attachments.Count, limit);
                    AppendAttachmentWarning(ComposeLoc.L("ec.attach.tooMany", limit.ToString()));
                    return;
                case AttachmentVerdict.BannedType:
                    Log.Information("[Compose] 첨부 거절 reason=banned_ext file={File} ext={Ext}", nameForLog, fi.Extension.TrimStart('.').ToLowerInvariant());
                    AppendAttachmentWarning(ComposeLoc.L("ec.attach.bannedType", name));
                    return;
                case AttachmentVerdict.SizeUnknown:
                    Log.Information("[Compose] 첨부 거절 reason={Reason} file={File}", sizeFailure ?? "size_unknown", nameForLog);
                    AppendAttachmentWarning(ComposeLoc.L("ec.attach.sizeUnknown", name));
                    return;
                case AttachmentVerdict.TooLarge:
                {
                    Log.Information("[Compose] 첨부 거절 reason=too_large file={File} size={Size}B max={Max}B", nameForLog, size, limit);
                    var tooLargeWarning = ComposeLoc.L("ec.attach.tooLarge", name, LimitLabel(limit));
                    // The user is asked only when a drive link could carry the file and the Files
                    // permission is missing; otherwise the too-large warning shows directly.
                    if (ShouldAskFilesPermission(gate, size!.Value))
                    {
                        // A drive link could carry the file — refresh the gate, then ask for the files permission.
                        var account = _attachmentGateAccount;
                        // Reloading first covers a scope that was already granted but not yet
                        // loaded. If the gate changes, the file is retried without a prompt.
                        await LoadAttachmentGateContextAsync(account);
                        if (Gate != gate)
                        {
                            // The retry re-runs every check against the reloaded gate.
                            await AddAttachmentFromPath(path);
                            return;
                        }
                        // On grant the gate is reloaded and the file retried; on decline the
                        // too-large warning is shown.
                        await FeaturePermissionGate.Shared.RequestAsync(account, AccountFeature.Files, "compose_attachment",
                            async () =>
                            {
                                await LoadAttachmentGateContextAsync(account);
                                await AddAttachmentFromPath(path);
                            },
                            () => AppendAttachmentWarning(tooLargeWarning));
                        return;
                    }
                    AppendAttachmentWarning(tooLargeWarning);
                    return;
                }
            }

            var rawSize = size!.Value;
            // The list is snapshotted because the byte comparison runs on a pool thread while
            // Attachments may change. ConfigureAwait(true) resumes on the captured context before
            // Attachments is touched again.
            var dupSnapshot = Attachments.ToList();
            if (await Task.Run(() => IsDuplicateAttachment(fi, rawSize, dupSnapshot)).ConfigureAwait(true))
            {
                Log.Information("[Compose] 첨부 거절 reason=duplicate file={File} size={Size}B", nameForLog, rawSize);
                AppendAttachmentWarning(ComposeLoc.L("ec.attach.duplicate", name));
                return;
            }
            // The total check counts the wire size of the attachments already added plus this
            // file.
            var wire = RunningWireBytes();
            var (totalVerdict, totalLimit) = AttachmentSizePolicy.CheckTotal(gate, wire, rawSize);
            if (totalVerdict == AttachmentVerdict.TotalTooLarge)
            {
                Log.Information("[Compose] 첨부 거절 reason=total_too_large file={File} size={Size}B wire={Wire}B+{Incoming}B limit={Limit}B",
                    nameForLog, rawSize, wire, gate.WireOf(rawSize), totalLimit);
                AppendAttachmentWarning(ComposeLoc.L("ec.attach.totalTooLarge", LimitLabel(totalLimit)));
                return;
            }
            string sandboxPath;
            try
            {
                // The copy runs on a pool thread. A failed copy rejects the file, so an attachment
                // is never listed without its sandbox copy.
                sandboxPath = await Task.Run(() => CopyIntoOutgoingSandbox(fi)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Compose] 첨부 거절 reason=copy_failed file={File} size={Size}B", nameForLog, rawSize);
                AppendAttachmentWarning(ComposeLoc.L("ec.attach.copyFailed", name));
                return;
            }
            // Path keeps the user's original file for display and comparison, while SandboxPath is
            // what send and save read.
            Attachments.Add(new AttachmentItem
            {
                FileName = name,
                SizeLabel = FormatSize(rawSize),
                Path = fi.FullName,
                SandboxPath = sandboxPath,
                Size = rawSize,
            });
            Log.Information("[Compose] 첨부 추가 file={File} size={Size}B offloaded={Offload} total={Count}",
                nameForLog, rawSize, gate.IsOffloaded(rawSize), Attachments.Count);
        }

        /// <summary>
        /// Cheap filters come first: the same size and a case-insensitive name match. Only then are
        /// bytes compared. The same content under another name is not a duplicate, and a read error
        /// counts as not a duplicate.
        /// </summary>
        private static bool IsDuplicateAttachment(FileInfo incoming, long size, IReadOnlyList<AttachmentItem> existing)
        {
            foreach (var item in existing)
            {
                if (item.Size != size || !string.Equals(item.FileName, incoming.Name, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    if (FilesEqual(EffectiveAttachmentPath(item), incoming.FullName))
                        return true;
                }
                catch
                {
                    // unreadable — not counted as a duplicate
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when either file is missing or the first path is empty. It then compares
        /// lengths and reads both files in 64 KiB chunks.
        /// </summary>
        private static bool FilesEqual(string pathA, string pathB)
        {
            if (string.IsNullOrEmpty(pathA) || !File.Exists(pathA) || !File.Exists(pathB))
                return false;
            using var streamA = File.OpenRead(pathA);
            using var streamB = File.OpenRead(pathB);
            if (streamA.Length != streamB.Length)
                return false;
            var bufferA = new byte[65536];
            var bufferB = new byte[65536];
            while (true)
            {
                // With throwOnEndOfStream false, ReadAtLeast fills the whole buffer except at the
                // end, so equal files yield aligned chunks. Two 100,000-byte files read 65,536,
                // then 34,464, then 0, and the 0 means every chunk matched.
                var readA = streamA.ReadAtLeast(bufferA, bufferA.Length, throwOnEndOfStream: false);
                var readB = streamB.ReadAtLeast(bufferB, bufferB.Length, throwOnEndOfStream: false);
                if (readA != readB)
                    return false;
                if (readA == 0)
                    return true;
                if (!bufferA.AsSpan(0, readA).SequenceEqual(bufferB.AsSpan(0, readB)))
                    return false;
            }
        }

        /// <summary>
        /// Root of the per-file sandbox folders, under the app data folder.
        /// </summary>
        private static string OutgoingAttachmentsRoot => AccountDataFolder.DirUnder(AppDataFolder.Root, "OutgoingAttachments");

        /// <summary>Copies the file into a private folder so later edits or deletes of the original don't change what is sent.</summary>
        private static string CopyIntoOutgoingSandbox(FileInfo original)
        {
            // A fresh GUID folder per copy keeps same-named files apart and lets DeleteSandboxCopy
            // remove the whole folder. An existing target is overwritten.
            var directory = Path.Combine(OutgoingAttachmentsRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var target = Path.Combine(directory, original.Name);
            original.CopyTo(target, true);
            return target;
        }

        /// <summary>
        /// Sending and saving read the sandbox copy when there is one, else the original path.
        /// </summary>
        private static string EffectiveAttachmentPath(AttachmentItem item)
        {
            return !string.IsNullOrEmpty(item.SandboxPath) ? item.SandboxPath : item.Path;
        }

        private static void DeleteSandboxCopy(string? sandboxPath)
        {
            // Null or empty means there is no copy to delete.
            if (string.IsNullOrEmpty(sandboxPath))
                return;
            try
            {
                var root = OutgoingAttachmentsRoot;
                var directory = Path.GetDirectoryName(sandboxPath);
                // The containing folder is deleted only when it lies under the root and is not the
                // root itself; trailing backslashes are trimmed so "root\" and "root" compare
                // equal. Otherwise only the file is deleted, and errors are ignored.
                if (!string.IsNullOrEmpty(directory)
                    && directory.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(directory.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    Directory.Delete(directory, true);
                else if (File.Exists(sandboxPath))
                    File.Delete(sandboxPath);
            }
            catch
            {
                // best effort
            }
        }

        /// <summary>
        /// Deletes the copies but leaves Attachments as it is. Reset clears the list right after,
        /// and SendAsync sets JustSent so the list is not sent again.
        /// </summary>
        private void ClearAttachmentSandbox()
        {
            foreach (var item in Attachments)
                DeleteSandboxCopy(item.SandboxPath);
        }

        /// <summary>Once per process: removes sandbox folders left over from earlier runs.</summary>
        private static void PurgeStaleOutgoingAttachments()
        {
            if (_sandboxPurged)
                return;
            // The flag is set before the work, so a failed purge is not retried in this process.
            _sandboxPurged = true;
            try
            {
                var root = OutgoingAttachmentsRoot;
                if (!Directory.Exists(root))
                    return;
                // Folders last written before this process started come from earlier runs. Newer
                // ones may belong to open compose windows and are kept.
                var startedUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();
                foreach (var directory in Directory.EnumerateDirectories(root))
                {
                    try
                    {
                        if (Directory.GetLastWriteTimeUtc(directory) < startedUtc)
                            Directory.Delete(directory, true);
                    }
                    catch
                    {
                        // in use — next run
                    }
                }
            }
            catch
            {
                // best effort
            }
        }

        /// <summary>
        /// Stamps the time for the batch window and appends on a new line, or starts fresh when the
        /// text is empty.
        /// </summary>
        private void AppendAttachmentWarning(string warning)
        {
            _lastAttachmentWarningTick = Environment.TickCount64;
            AttachmentWarning = string.IsNullOrEmpty(AttachmentWarning) ? warning : AttachmentWarning + "\n" + warning;
        }

        /// <summary>
        /// Does nothing for null or for an item not in the list. A successful removal also deletes
        /// its sandbox folder and clears all attachment warnings.
        /// </summary>
        private void RemoveAttachment(AttachmentItem? item)
        {
            if (item == null)
                return;
            if (!Attachments.Remove(item))
                return;
            DeleteSandboxCopy(item.SandboxPath);
            AttachmentWarning = string.Empty;
        }

        /// <summary>
        /// Thrown by ComposeSendHtmlAsync when a wired editor returns an empty body. Send and save
        /// catch it separately and show the editor-not-ready message instead of a failure.
        /// </summary>
        private sealed class EditorBodyLostException : Exception
        {
            public EditorBodyLostException() : base("editor_body_lost") { }
        }
        /// <summary>
        /// Uses the selected account, or else the session user. With neither there is nothing to
        /// load, so it returns a completed task.
        /// </summary>
        public Task LoadInfoForComposeAsync()
        {
            string account;
            if (!string.IsNullOrEmpty(AccountEmail))
                account = AccountEmail;
            else
                account = _session.CurrentUserEmail ?? string.Empty;
            if (string.IsNullOrWhiteSpace(account))
                return Task.CompletedTask;
            return InfoVM.LoadForComposeAsync(account, null);
        }

        /// <summary>
        /// Builds an unsaved draft row for the header details view, with the selected account as
        /// sender. Only committed chips are listed, comma-joined, not the text boxes, and the id is
        /// the origin draft's or empty.
        /// </summary>
        public IMailRow HeaderDetailsRow()
        {
            return new EmailEntity
            {
                Id = OriginDraftID ?? string.Empty,
                AccountEmail = AccountEmail,
                Email = AccountEmail,
                Sender = AccountEmail,
                ToRecipients = string.Join(",", Recipients.Select(r => r.Email)),
                Timestamp = _headerTimestamp,
                IsDraft = true,
                InboxType = "Draft",
                Body = new EmailBodyEntity
                {
                    CcRecipients = string.Join(",", CcRecipients.Select(r => r.Email)),
                    BccRecipients = string.Join(",", BccRecipients.Select(r => r.Email)),
                    ReplyTo = ReplyTo,
                },
            };
        }

        public void Reset()
        {
            _headerTimestamp = DateTime.Now;
            JustSent = false;
            // Bumped before anything else changes, so a draft prefill awaiting a read sees a new
            // session and drops its writes.
            _sessionSeq++;
            // Clearing the origin keys and then refreshing takes down the approval strip for the
            // new session.
            OriginDraftID = null;
            _serverDraftId = null;
            _originDraftUid = 0;
            _originDraftAccount = null;
            RefreshWorkflowApproval();
            _modeForLog = "new";
            _sourceIdForLog = null;
            AiDraftError = null;
            // A shown AI draft that got no reaction is reported as rejected before its state is
            // cleared.
            if (_aiDraftShown != null && !_aiDraftReacted)
                AiObservation.Reaction("compose", "rejected", null, null, "발송 없이 초기화");
            _aiDraftShown = null;
            _aiDraftReacted = false;
            To = string.Empty;
            Cc = string.Empty;
            Bcc = string.Empty;
            Subject = string.Empty;
            ReplyTo = string.Empty;
            InReplyTo = null;
            QuotedHtml = string.Empty;
            StatusMessage = string.Empty;
            AttachmentWarning = string.Empty;
            ShowEmailWarning = false;
            Recipients.Clear();
            CcRecipients.Clear();
            BccRecipients.Clear();
            IsRecipientsExpanded = false;
            IsCcRecipientsExpanded = false;
            IsBccRecipientsExpanded = false;
            // Sandbox copies are deleted before the list is cleared, because clearing loses their
            // paths.
            ClearAttachmentSandbox();
            Attachments.Clear();
            ClearSuggestions();
            // The new session starts without a card; InsertDefaultBusinessCardIfNeeded can add the
            // default one later.
            RemoveBusinessCard();
            _bodyClearer?.Invoke();
        }

        /// <summary>
        /// Reset from the toolbar, wrapped to log what was cleared. The counts are taken before the
        /// reset, and the body read starts before the reset and is awaited after it.
        /// </summary>
        private async Task ResetByUserAsync()
        {
            var mode = _modeForLog;
            var recipients = Recipients.Count + CcRecipients.Count + BccRecipients.Count;
            var attachments = Attachments.Count;
            var bodyLength = PeekBodyLengthForLogAsync(); // read before the body is cleared
            Reset();
            var length = await bodyLength;
            Log.Information("[Compose] 초기화 mode={Mode} 받는사람 {Recipients} · 첨부 {Attachments} · 본문 {Len}자 → cleared",
                mode, recipients, attachments, length);
        }

        /// <summary>
        /// Plain-text length of the editor body, used for logging only. It returns 0 without an
        /// editor and -1 after a 2-second timeout or an error; a timed-out read is left running,
        /// not cancelled.
        /// </summary>
        private async Task<int> PeekBodyLengthForLogAsync()
        {
            try
            {
                if (_htmlGetter == null)
                    return 0;
                var read = _htmlGetter();
                var first = await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(2)));
                if (first != read)
                {
                    Log.Debug("[Compose] 본문 길이 읽기 시간 초과 2000ms → -1");
                    return -1;
                }
                return EmailSenderViewModel.PlainTextLength(await read);
            }
            catch (Exception ex)
            {
                Log.Debug("[Compose] 본문 길이 읽기 실패 → -1 code={Code}", ex.GetType().Name);
                return -1;
            }
        }

        /// <summary>Applies the user's close decision. Returns false when the window should stay open.</summary>
        public async Task<bool> CloseComposeAsync(ComposeCloseDecision decision)
        {
            // Any decision other than the three named ones is logged as "clean" and closes the
            // window.
            var decisionForLog = decision switch
            {
                ComposeCloseDecision.Save => "save",
                ComposeCloseDecision.Discard => "discard",
                ComposeCloseDecision.Cancel => "cancel",
                _ => "clean",
            };
            Log.Information("[Compose] 닫기 결정={Decision} dirty={Dirty} 보냄={JustSent} 첨부 {Attachments} mode={Mode}",
                decisionForLog, IsDirty, JustSent, Attachments.Count, _modeForLog);
            switch (decision)
            {
                case ComposeCloseDecision.Cancel:
                    return false;
                // A save that fails only reports in StatusMessage and does not throw, so the
                // window closes either way; the catch covers exceptions that escape the command.
                case ComposeCloseDecision.Save:
                    try
                    {
                        await SaveDraftCommand.ExecuteAsync(null);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[Compose] 닫기 전 임시 저장 예외 — 닫기는 진행 code={Code}", ex.GetType().Name);
                    }
                    finally
                    {
                        MarkClean();
                    }
                    return true;
                case ComposeCloseDecision.Discard:
                    // The deletion runs in the background and is kept in DiscardWork, so closing
                    // is not held up by the server call.
                    DiscardWork = DiscardDraftAsync();
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Deletes the server draft only when this session opened or saved one. The IMAP host falls
        /// back to the provider default, and the port to 993 when not positive. A missing account
        /// or a failure is logged, and the draft stays on the server.
        /// </summary>
        private async Task DiscardDraftAsync()
        {
            var draftId = _serverDraftId?.Trim();
            if (string.IsNullOrEmpty(draftId))
            {
                Log.Debug("[Compose] 폐기 — 지울 초안 없음(연 초안 · 저장 없음) mode={Mode}", _modeForLog);
                return;
            }
            // An id equal to the opened draft's own id that classifies as an IMAP UID is not
            // deleted here; the log line gives the reason.
            if (string.Equals(draftId, OriginDraftID, StringComparison.Ordinal)
                && DraftComposer.ClassifyDraftId(draftId, out _) == DraftIdKind.ImapUid)
            {
                Log.Warning("[Compose] 폐기 초안 삭제 건너뜀 reason=numeric_row_id — 숫자 행 id 는 Drafts UID 로 오인돼 증명 없이 지워진다 draft={Draft}",
                    LogPrivacy.MailTag(draftId));
                return;
            }
            var account = string.IsNullOrEmpty(AccountEmail) ? _session.CurrentUserEmail : AccountEmail;
            try
            {
                UserEntity? user = string.IsNullOrEmpty(account) ? null : await _users.GetAsync(account);
                if (user == null)
                {
                    Log.Warning("[Compose] 폐기 초안 삭제 건너뜀 reason=account_not_found — 초안이 임시함에 남는다 draft={Draft} account={Account}",
                        LogPrivacy.MailTag(draftId), LogPrivacy.MaskEmails(account ?? string.Empty));
                    return;
                }
                await RemoveDraftOnDiscard(account!, user.ImapHost ?? ProviderHost.Imap(user.Provider), user.ImapPort > 0 ? user.ImapPort : 993, draftId);
                Log.Information("[Compose] 폐기 — 초안 삭제 끝 draft={Draft} account={Account} 승인대기={Pending}",
                    LogPrivacy.MailTag(draftId), LogPrivacy.MaskEmails(account!), WorkflowApprovalPending);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Compose] 폐기 초안 삭제 실패 — 초안이 임시함에 남을 수 있다 draft={Draft} code={Code}",
                    LogPrivacy.MailTag(draftId), ex.GetType().Name);
            }
        }

        /// <summary>
        /// One To chip or non-blank To text enables sending; Cc or Bcc alone do not. It is also
        /// blocked while sending and after a handoff.
        /// </summary>
        private bool CanSend()
        {
            return !IsSending && !JustSent && (Recipients.Count > 0 || !string.IsNullOrWhiteSpace(To));
        }

        // Commit any pending To/Cc/Bcc text (typed, not pressed Enter) into its chips. Send and the draft save both call this first, so
        // a draft (and a sent mail) never loses addresses that were still in the text box.
        public void CommitPendingRecipients()
        {
            // Invalid text stays in its box. AllAddresses still includes it, so the send-time
            // recipient check or the draft's address parsing meets it.
            CommitPendingRecipient("to");
            CommitPendingRecipient("cc");
            CommitPendingRecipient("bcc");
        }

        /// <summary>
        /// Public form that drops the result and shows no warning, unlike CommitRecipient.
        /// </summary>
        public void CommitPendingRecipient(string field)
        {
            TryCommitRecipient(field);
        }

        /// <summary>
        /// Outcome of one commit attempt; CommitRecipient turns Empty and Invalid into warnings.
        /// </summary>
        private enum RecipientCommitResult { Empty, Added, Invalid, Duplicate }

        /// <summary>모든 수신자(칩 + 입력칸 문자열)를 이메일 주소로 나열합니다.</summary>
        private static IEnumerable<string> AllAddresses(IEnumerable<RecipientChipItem> chips, string buffer)
        {
            // Chips come first, then the box text split on ',' and ';', so the request carries
            // uncommitted addresses too.
            foreach (var c in chips)
                yield return c.Email;
            foreach (var b in Split(buffer))
                yield return b;
        }

        /// <summary>
        /// 발송 본문: 편집기 HTML + 명함 + 답장 원문 결합. 발송 경로와 초안 저장이 함께 쓴다.
        /// </summary>
        private async Task<(string Html, BusinessCard.InlineImage? CardLogo)> ComposeSendHtmlAsync()
        {
            var html = _htmlGetter != null ? await _htmlGetter() : string.Empty; // Null: the editor was never wired — the empty-body guard below is for real losses
            // Combines the body, then the card after two line breaks, then the quote after two
            // more. "<p>Hi</p>" with a card and a quote becomes
            // "<p>Hi</p><br><br>{card}<br/><br/>{quote}".
            if (_htmlGetter != null && string.IsNullOrEmpty(html))
                throw new EditorBodyLostException(); // 편집기 본문 유실 — 빈 본문으로 보내거나 저장하지 않는다
            // The logo is returned separately so each caller can attach it in its own format, as a
            // send inline attachment or a MIME linked resource.
            BusinessCard.InlineImage? cardLogo = null;
            var card = InsertedBusinessCard;
            if (card != null)
            {
                html += "<br><br>" + card.ToEmailHtml();
                // The logo goes out as a cid: inline resource.
                cardLogo = card.GetInlineImage();
            }
            // 답장/전달 원문(인용)을 편집된 본문 뒤에 붙여 결합된 HTML 1건으로 발송한다.
            if (!string.IsNullOrEmpty(QuotedHtml))
                html += "<br/><br/>" + QuotedHtml;
            return (html, cardLogo);
        }

        /// <summary>발송 요청 HTML/첨부. 명함 로고는 cid 인라인 첨부로 넣는다.</summary>
        private async Task<MailSendRequest> BuildSendRequestAsync(string account)
        {
            // May throw EditorBodyLostException, which SendAsync catches.
            var (html, cardLogo) = await ComposeSendHtmlAsync();

            var inline = new List<MailSendInlineAttachment>();
            if (cardLogo is { } logo)
                inline.Add(new MailSendInlineAttachment(logo.Data, logo.Filename, logo.ContentID));

            var attachments = new List<MailSendAttachment>();
            // Each attachment is read fully into memory from its effective path. SendAsync has
            // already checked that those files exist.
            foreach (var att in Attachments)
                attachments.Add(new MailSendAttachment(await File.ReadAllBytesAsync(EffectiveAttachmentPath(att)), att.FileName));

            // Reply-To becomes one trimmed address or null. OriginDraftId carries the saved
            // draft's id, or null for a session that has none.
            return new MailSendRequest
            {
                From = account,
                To = [.. AllAddresses(Recipients, To)],
                Cc = [.. AllAddresses(CcRecipients, Cc)],
                Bcc = [.. AllAddresses(BccRecipients, Bcc)],
                ReplyTo = string.IsNullOrWhiteSpace(ReplyTo) ? null : [ReplyTo.Trim()],
                Subject = Subject,
                HtmlBody = html,
                Attachments = attachments,
                InlineAttachments = inline,
                InReplyToRfc = string.IsNullOrEmpty(InReplyTo) ? null : InReplyTo,
                OriginDraftId = string.IsNullOrWhiteSpace(_serverDraftId) ? null : _serverDraftId,
            };
        }

        /// <summary>초안 저장용 MIME 메시지. 본문은 발송 경로와 같은 <see cref="ComposeSendHtmlAsync"/> 결과를 쓴다.</summary>
        private async Task<MimeKit.MimeMessage> BuildMessageAsync()
        {
            // Uses the selected account, then the session user, then a fixed local placeholder
            // address.
            var account = !string.IsNullOrEmpty(AccountEmail) ? AccountEmail : _session.CurrentUserEmail ?? "me@lanrera.local";

            var (html, cardLogo) = await ComposeSendHtmlAsync();

            var msg = new MimeKit.MimeMessage();
            // MailboxAddress.Parse throws on a malformed address. For From, To, Cc and Bcc that
            // throw leaves this method and fails the whole save, while a bad Reply-To below is
            // only dropped.
            msg.From.Add(MimeKit.MailboxAddress.Parse(account));
            foreach (var to in AllAddresses(Recipients, To))
                msg.To.Add(MimeKit.MailboxAddress.Parse(to));
            foreach (var cc in AllAddresses(CcRecipients, Cc))
                msg.Cc.Add(MimeKit.MailboxAddress.Parse(cc));
            foreach (var bcc in AllAddresses(BccRecipients, Bcc))
                msg.Bcc.Add(MimeKit.MailboxAddress.Parse(bcc));
            msg.Subject = Subject;
            if (!string.IsNullOrWhiteSpace(ReplyTo))
            {
                try
                {
                    msg.ReplyTo.Add(MimeKit.MailboxAddress.Parse(ReplyTo.Trim()));
                }
                catch (Exception ex)
                {
                    // 형식이 깨진 값은 초안에서 빠진다 — 어떤 값인지 남긴다.
                    Log.Warning("[Compose] 초안 Reply-To 형식 오류 — 저장본에서 빠진다 value={Bad} ({Err})",
                        EmailSenderViewModel.BadAddressForLog(ReplyTo), ex.GetType().Name);
                }
            }
            // Both In-Reply-To and References get the original id, so the draft stays threaded.
            if (!string.IsNullOrEmpty(InReplyTo)) { msg.InReplyTo = InReplyTo; msg.References.Add(InReplyTo); }
            var builder = new MimeKit.BodyBuilder { HtmlBody = html };
            // The card's logo travels with the message as an inline resource too, so the saved draft's cid: reference resolves.
            if (cardLogo is { } logo)
            {
                try
                {
                    // The resource name comes from MailSendRequest, and the content id matches the
                    // cid: reference in the card HTML.
                    var resource = builder.LinkedResources.Add(MailSendRequest.LinkedResourceName(logo.Filename), logo.Data);
                    resource.ContentId = logo.ContentID;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[Compose] 초안 명함 로고 부착 실패 — 저장본의 명함 이미지가 깨진다 file={File}", EmailSenderViewModel.FileForLog(logo.Filename));
                }
            }
            // An unreadable attachment is skipped with a warning, and the rest of the draft is
            // still saved.
            foreach (var att in Attachments)
            {
                try
                {
                    builder.Attachments.Add(att.FileName, await File.ReadAllBytesAsync(EffectiveAttachmentPath(att)));
                }
                catch (Exception ex)
                {
                    // 읽지 못한 첨부는 저장본에서 빠진다 — 사용자에게도 알린다.
                    Log.Warning(ex, "[Compose] 초안 첨부 읽기 실패 — 저장본에서 빠진다 file={File} size={Size}B",
                        EmailSenderViewModel.FileForLog(att.FileName), att.Size);
                    AppendAttachmentWarning(ComposeLoc.L("compose.attachmentMissing", att.FileName));
                }
            }
            msg.Body = builder.ToMessageBody();
            return msg;
        }

        /// <summary>
        /// 발송·저장 시도 1건을 로그용으로 짧게 요약 — 주소·제목·첨부는 마스킹된 모양만 남긴다.
        /// </summary>
        private string DescribeSendForLog()
            => $"mode={_modeForLog} to={EmailSenderViewModel.AddressesForLog(AllAddresses(Recipients, To).ToList())} cc={EmailSenderViewModel.AddressesForLog(AllAddresses(CcRecipients, Cc).ToList())} " +
               $"bcc={EmailSenderViewModel.AddressesForLog(AllAddresses(BccRecipients, Bcc).ToList())} " +
               $"replyTo={(string.IsNullOrWhiteSpace(ReplyTo) ? "-" : LogPrivacy.MaskEmails(ReplyTo.Trim()))} " +
               $"subject={LogPrivacy.Shape(Subject)} attachments={EmailSenderViewModel.FilesForLog(Attachments.Select(a => (a.FileName, a.Size)).ToList())} " +
               $"card={(InsertedBusinessCard == null ? "no" : "yes")} " +
               $"inReplyTo={LogPrivacy.MailTag(InReplyTo)} source={LogPrivacy.MailTag(_sourceIdForLog)} " +
               $"draftId={LogPrivacy.MailTag(_serverDraftId)} editorReady={IsEditorReady}";

        /// <summary>After a save the server may hand back a new id — keep the approval join keys on the saved draft.</summary>
        private void FollowSavedDraftKeys(string? savedId)
        {
            // Only a session that opened an origin draft has approval keys to follow, and a blank
            // saved id gives nothing to follow.
            if (string.IsNullOrEmpty(OriginDraftID) || string.IsNullOrWhiteSpace(savedId))
                return;
            // A UID result updates only the UID key, and a Graph id replaces the id key. Any other
            // kind leaves both keys and skips the refresh.
            switch (DraftComposer.ClassifyDraftId(savedId, out var uid))
            {
                case DraftIdKind.ImapUid:
                    _originDraftUid = uid;
                    break;
                case DraftIdKind.GraphMessageId:
                    OriginDraftID = savedId.Trim();
                    break;
                default:
                    return;
            }
            RefreshWorkflowApproval();
        }

        /// <summary>
        /// Command wrapper that drops the success flag.
        /// </summary>
        private Task SaveDraftAsync() => TrySaveDraftAsync();

        /// <summary>
        /// Saves a MIME message for an account, host and port, passing the previous draft id or
        /// null, and returns the id of the stored draft. By default it calls
        /// DraftComposer.SaveDraftAsync with no cancellation.
        /// </summary>
        internal Func<string, string, int, MimeKit.MimeMessage, string?, Task<string>> SaveDraftToServer { get; set; }

        /// <summary>
        /// Returns true only when the server save finished. It commits typed recipients, resolves
        /// the account and its settings, builds the message, then saves over the previous draft id.
        /// IsSending is held during the save, which disables sending.
        /// </summary>
        private async Task<bool> TrySaveDraftAsync()
        {
            CommitPendingRecipients();
            var account = string.IsNullOrEmpty(AccountEmail) ? _session.CurrentUserEmail : AccountEmail;
            if (string.IsNullOrEmpty(account))
            {
                Log.Information("[Compose] 초안 저장 거절 reason=not_logged_in mode={Mode}", _modeForLog);
                StatusMessage = ComposeLoc.L("toast.loginRequired");
                return false;
            }
            var user = await _users.GetAsync(account);
            if (user == null)
            {
                Log.Information("[Compose] 초안 저장 거절 reason=account_not_found account={Account}", LogPrivacy.MaskEmails(account));
                StatusMessage = ComposeLoc.L("status.error.accountNotFound");
                return false;
            }
            try
            {
                IsSending = true;
                StatusMessage = ComposeLoc.L("compose.savingDraft");
                Log.Information("[Compose] 초안 저장 요청 account={Account} provider={Provider} {Detail}",
                    LogPrivacy.MaskEmails(account), user.Provider, DescribeSendForLog());
                var message = await BuildMessageAsync();
                // The returned id replaces _serverDraftId, so the next save passes it as the
                // existing draft and a discard deletes it.
                _serverDraftId = await SaveDraftToServer(account, user.ImapHost ?? ProviderHost.Imap(user.Provider),
                    user.ImapPort > 0 ? user.ImapPort : 993, message, _serverDraftId);
                Log.Information("[Compose] 초안 저장 완료 account={Account} draftId={Draft}",
                    LogPrivacy.MaskEmails(account), LogPrivacy.MailTag(_serverDraftId));
                FollowSavedDraftKeys(_serverDraftId);
                StatusMessage = ComposeLoc.L("compose.draftSaved");
                // A saved draft matches the server copy, so the compose counts as clean.
                IsDirty = false;
                return true;
            }
            catch (EditorBodyLostException)
            {
                Log.Information("[Compose] 초안 저장 거절 reason=editor_body_lost mode={Mode} draftId={Draft}",
                    _modeForLog, LogPrivacy.MailTag(_serverDraftId));
                StatusMessage = ComposeLoc.L("compose.editorNotReady");
                return false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Compose] 초안 저장 실패 account={Account} mode={Mode} draftId={Draft}",
                    LogPrivacy.MaskEmails(account), _modeForLog, LogPrivacy.MailTag(_serverDraftId));
                StatusMessage = ComposeLoc.L("compose.saveFailed", ex.Message);
                return false;
            }
            finally
            {
                IsSending = false;
            }
        }

        /// <summary>
        /// The gates run in order: network action, editor ready, attachment files present,
        /// committed recipients, account, user record, permission, then the request checks.
        /// Enqueueing to the outbox is the handoff; the send itself happens outside this method.
        /// </summary>
        private async Task SendAsync()
        {
            // A second click while sending, or after the mail was handed off, must not send it again.
            if (IsSending || JustSent)
            {
                Log.Information("[Compose] 발송 거절 reason=reentry sending={Sending} justSent={JustSent}", IsSending, JustSent);
                return;
            }
            // Set before the first await, so a second click arriving during the checks is refused.
            IsSending = true;
            try
            {
                if (!ActionGate.CanPerform(NetworkAction.SendEmail, "compose.send", true))
                {
                    Log.Information("[Compose] 발송 거절 reason=action_gate(offline|session_invalid) mode={Mode}", _modeForLog);
                    return;
                }
                if (!IsEditorReady)
                {
                    Log.Information("[Compose] 발송 거절 reason=editor_not_ready mode={Mode}", _modeForLog);
                    StatusMessage = ComposeLoc.L("compose.editorNotReady");
                    return;
                }
                // Checked before the request is built, so a deleted sandbox copy is reported by
                // name instead of failing the read.
                var missing = Attachments.FirstOrDefault(a => !File.Exists(EffectiveAttachmentPath(a)));
                if (missing != null)
                {
                    Log.Information("[Compose] 발송 거절 reason=attachment_missing file={File} size={Size}B sandbox={HasSandbox}",
                        EmailSenderViewModel.FileForLog(missing.FileName), missing.Size, !string.IsNullOrEmpty(missing.SandboxPath));
                    StatusMessage = ComposeLoc.L("compose.attachmentMissing", missing.FileName);
                    return;
                }
                // Commits after the early gates, so typed addresses become chips only when the
                // send can go ahead.
                CommitPendingRecipients();
                var account = string.IsNullOrEmpty(AccountEmail) ? _session.CurrentUserEmail : AccountEmail;
                if (string.IsNullOrEmpty(account))
                {
                    Log.Information("[Compose] 발송 거절 reason=not_logged_in mode={Mode}", _modeForLog);
                    StatusMessage = ComposeLoc.L("toast.loginRequired");
                    return;
                }
                Log.Information("[Compose] 발송 요청 account={Account} {Detail}", LogPrivacy.MaskEmails(account), DescribeSendForLog());
                if (await _users.GetAsync(account) == null)
                {
                    Log.Information("[Compose] 발송 거절 reason=account_not_found account={Account}", LogPrivacy.MaskEmails(account));
                    StatusMessage = ComposeLoc.L("status.error.accountNotFound");
                    return;
                }
                if (await PermissionGate.DenyIfUnauthorizedAsync(account))
                {
                    Log.Information("[Compose] 발송 거절 reason=permission_denied account={Account}", LogPrivacy.MaskEmails(account));
                    return;
                }
                StatusMessage = ComposeLoc.L("compose.sending");
                var request = await BuildSendRequestAsync(account);
                // Checks every address in To, Cc, Bcc and Reply-To, including uncommitted text;
                // the first bad one is named in the status.
                var invalid = request.FirstInvalidRecipient();
                if (invalid != null)
                {
                    Log.Information("[Compose] 발송 거절 reason=invalid_recipient value={Bad} account={Account}",
                        EmailSenderViewModel.BadAddressForLog(invalid), LogPrivacy.MaskEmails(account));
                    StatusMessage = ComposeLoc.L("compose.invalidRecipient", invalid);
                    return;
                }
                // A send is also refused when the request reports hidden info left in a field; the
                // log records the field and the kind.
                if (request.FirstHiddenInfo() is { } hidden)
                {
                    Log.Information("[Compose] 발송 거절 reason=hidden_info field={Field} kind={Kind} account={Account}",
                        hidden.Field, hidden.Kind, LogPrivacy.MaskEmails(account));
                    StatusMessage = ComposeLoc.L("compose.hiddenInfoLeft");
                    return;
                }
                // From here the mail counts as handed off. The request already holds the
                // attachment bytes, so deleting the sandbox copies below does not affect it.
                _outbox.Enqueue(request, Subject);
                var shownDraft = _aiDraftShown;
                if (shownDraft != null && !_aiDraftReacted)
                {
                    _aiDraftReacted = true;
                    // Reports the shown AI draft as approved, with how far the sent body differs
                    // from it.
                    AiObservation.Reaction("compose", "approved", DraftEditRatio(shownDraft, request.HtmlBody), null, "발송 cid=" + request.ClientId);
                }
                Log.Information("[Compose] 발송 핸드오프(Outbox) account={Account} mode={Mode} cid={Cid} 실린첨부={Attached} originDraft={Draft}",
                    LogPrivacy.MaskEmails(account), _modeForLog, request.ClientId, request.Attachments.Count, LogPrivacy.MailTag(request.OriginDraftId));
                ClearAttachmentSandbox();
                StatusMessage = ComposeLoc.L("compose.sent");
                // JustSent blocks any further send until Reset; the command is notified so the
                // button updates at once.
                JustSent = true;
                IsDirty = false;
                SendCommand.NotifyCanExecuteChanged();
                OnSent?.Invoke();
            }
            catch (EditorBodyLostException)
            {
                Log.Information("[Compose] 발송 거절 reason=editor_body_lost mode={Mode}", _modeForLog);
                StatusMessage = ComposeLoc.L("compose.editorNotReady");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Compose] 발송 경로 예외 — 앞에 「발송 핸드오프」 줄이 없으면 보내지 않은 것 account={Account} mode={Mode} justSent={JustSent}",
                    LogPrivacy.MaskEmails(AccountEmail), _modeForLog, JustSent);
                StatusMessage = ComposeLoc.L("compose.sendFailed", ex.Message);
            }
            finally
            {
                IsSending = false;
            }
        }

        private static string[] Split(string s)
        {
            return s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// Binary units with one decimal in the current culture: 1023 gives "1023 B", 1536 gives
        /// "1.5 KB" and 3,145,728 gives "3.0 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024)
                return bytes + " B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024d:F1} KB";
            return $"{bytes / 1024d / 1024d:F1} MB";
        }

        // ── Recipient actions ──

        private RecipientCommitResult TryCommitRecipient(string field)
        {
            // Any field other than "cc" or "bcc" reads the To box.
            var buffer = field switch
            {
                "cc" => Cc,
                "bcc" => Bcc,
                _ => To,
            };
            var value = (buffer ?? string.Empty).Trim();
            if (value.Length == 0)
                return RecipientCommitResult.Empty;
            // Invalid text is left in the box for the user to correct.
            if (!IsValidEmail(value))
                return RecipientCommitResult.Invalid;
            // An address already in any field is discarded silently: the box and suggestions are
            // cleared and no chip is added.
            if (IsEmailUsedInAnyField(value))
            {
                ClearRecipientBuffer(field);
                ClearSuggestions();
                return RecipientCommitResult.Duplicate;
            }
            var target = field switch
            {
                "cc" => CcRecipients,
                "bcc" => BccRecipients,
                _ => Recipients,
            };
            target.Add(new RecipientChipItem(value, null));
            ClearSuggestions();
            ClearRecipientBuffer(field);
            return RecipientCommitResult.Added;
        }

        private void ClearRecipientBuffer(string field)
        {
            switch (field)
            {
                case "cc":
                    Cc = string.Empty;
                    break;
                case "bcc":
                    Bcc = string.Empty;
                    break;
                default:
                    To = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Empty and invalid input show the matching warning; an added or duplicate address hides
        /// it.
        /// </summary>
        public void CommitRecipient(string field)
        {
            switch (TryCommitRecipient(field))
            {
                case RecipientCommitResult.Empty:
                    SetRecipientWarning(ComposeLoc.L("toast.recipientRequired"));
                    break;
                case RecipientCommitResult.Invalid:
                    SetRecipientWarning(ComposeLoc.L("compose.invalidEmail"));
                    break;
                default:
                    ShowEmailWarning = false;
                    break;
            }
        }

        private void SetRecipientWarning(string message)
        {
            EmailWarningText = message;
            ShowEmailWarning = true;
        }

        /// <summary>
        /// Returns false for an invalid or already-used address. Suggestions are cleared either
        /// way.
        /// </summary>
        private bool AddTo(ObservableCollection<RecipientChipItem> list, string raw, string? displayName = null)
        {
            var email = (raw ?? string.Empty).Trim();
            if (!IsValidEmail(email) || IsEmailUsedInAnyField(email))
            {
                ClearSuggestions();
                return false;
            }
            list.Add(new RecipientChipItem(email, displayName));
            ClearSuggestions();
            return true;
        }

        /// <summary>
        /// Removes from the first field that holds the address, checking To, then Cc, then Bcc. A
        /// draft prefill can put one address in two fields, and then only the first copy goes.
        /// </summary>
        private void RemoveRecipient(string? email)
        {
            if (string.IsNullOrEmpty(email))
                return;
            if (RemoveByEmail(Recipients, email))
                return;
            if (RemoveByEmail(CcRecipients, email))
                return;
            RemoveByEmail(BccRecipients, email);
        }

        private static bool RemoveByEmail(ObservableCollection<RecipientChipItem> list, string email)
        {
            var item = list.FirstOrDefault(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase));
            return item != null && list.Remove(item);
        }

        public bool IsRecipientAlreadyAdded(string email) => IsEmailUsedInAnyField(email);

        /// <summary>
        /// Case-insensitive across all three chip collections; the text boxes are not checked.
        /// </summary>
        private bool IsEmailUsedInAnyField(string email)
        {
            return ContainsEmail(Recipients, email) || ContainsEmail(CcRecipients, email) || ContainsEmail(BccRecipients, email);
        }

        private static bool ContainsEmail(ObservableCollection<RecipientChipItem> list, string email)
        {
            return list.Any(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        // ── Recipient suggestions ──

        public void AddSuggestionToActiveField(string email)
        {
            // The chip takes the suggestion's display name when the address matches one in the
            // list.
            var displayName = Suggestions.FirstOrDefault(s => string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase))?.DisplayName;
            // The box is cleared even when AddTo rejects the address, so a picked duplicate simply
            // disappears.
            switch (ActiveSuggestionField)
            {
                case SuggestionField.Cc:
                    AddTo(CcRecipients, email, displayName);
                    Cc = string.Empty;
                    break;
                case SuggestionField.Bcc:
                    AddTo(BccRecipients, email, displayName);
                    Bcc = string.Empty;
                    break;
                default:
                    AddTo(Recipients, email, displayName);
                    To = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// The To box shows the invalid-address warning while typing; Cc and Bcc only hide it.
        /// </summary>
        public void RecipientTextChanged(string? value)
        {
            HandleSuggestionInput(value, SuggestionField.To, true);
        }

        public void CcBccTextChanged(string? value, SuggestionField field)
        {
            HandleSuggestionInput(value, field, false);
        }

        private void HandleSuggestionInput(string? value, SuggestionField field, bool setWarning)
        {
            // The field is claimed first, so the results of the new search show under this box.
            ActiveSuggestionField = field;
            _suggestionCts?.Cancel();
            var query = (value ?? string.Empty).Trim();
            if (setWarning)
            {
                // Validity is checked on the untrimmed value, while the search uses the trimmed
                // query.
                var invalid = !string.IsNullOrEmpty(value) && !IsValidEmail(value);
                if (invalid)
                    EmailWarningText = ComposeLoc.L("compose.invalidEmail");
                ShowEmailWarning = invalid;
            }
            else if (ShowEmailWarning)
            {
                ShowEmailWarning = false;
            }
            // An empty query closes the dropdown instead of searching.
            if (query.Length == 0)
            {
                ClearSuggestions();
                return;
            }
            _suggestionCts = new CancellationTokenSource();
            _ = RunSuggestionSearchAsync(query, _suggestionCts.Token);
        }

        /// <summary>An empty, focused field shows frequent contacts.</summary>
        public void LoadFrequentContacts(SuggestionField field = SuggestionField.To)
        {
            var text = field switch
            {
                SuggestionField.Cc => Cc,
                SuggestionField.Bcc => Bcc,
                _ => To,
            };
            // Runs only when no list is showing and the field's box is empty; the empty query
            // skips the debounce.
            if (Suggestions.Count > 0 || !string.IsNullOrEmpty(text))
                return;
            ActiveSuggestionField = field;
            _suggestionCts?.Cancel();
            _suggestionCts = new CancellationTokenSource();
            _ = RunSuggestionSearchAsync(string.Empty, _suggestionCts.Token);
        }

        private async Task RunSuggestionSearchAsync(string query, CancellationToken ct)
        {
            try
            {
                // Typed queries wait 120 ms, so a burst of keystrokes cancels earlier searches
                // before they hit the contact store.
                if (!string.IsNullOrEmpty(query))
                    await Task.Delay(SuggestionDebounce, ct);
                if (ct.IsCancellationRequested)
                    return;
                // At most eight suggestions come back for the selected account, or for the session
                // user when none is selected.
                var found = await SearchContactsAsync(query, 8, ct);
                if (ct.IsCancellationRequested)
                    return;
                ReplaceSuggestions(found);
            }
            catch (OperationCanceledException)
            {
                // superseded by newer input
            }
            catch
            {
                // Any other error empties the list instead of leaving stale suggestions.
                ReplaceSuggestions(Array.Empty<RecipientSuggestion>());
            }
        }

        private Task<IReadOnlyList<RecipientSuggestion>> SearchContactsAsync(string query, int limit, CancellationToken ct)
        {
            return RecipientSuggestion.SearchAsync(
                string.IsNullOrEmpty(AccountEmail) ? _session.CurrentUserEmail : AccountEmail,
                query, limit, _contactDirectory, _emails, ct);
        }

        /// <summary>
        /// Marks suggestions whose address is already a chip and resets the highlight, since
        /// indexes from the old list no longer apply.
        /// </summary>
        private void ReplaceSuggestions(IReadOnlyList<RecipientSuggestion> items)
        {
            _highlightIndex = -1;
            Suggestions.Clear();
            foreach (var item in items)
                Suggestions.Add(item with { IsAlreadyAdded = IsEmailUsedInAnyField(item.Email) });
        }

        private void ClearSuggestions()
        {
            _suggestionCts?.Cancel();
            _highlightIndex = -1;
            Suggestions.Clear();
        }

        public void ClearSuggestionsPublic() => ClearSuggestions();

        public int HighlightedSuggestionIndex => _highlightIndex;

        public void MoveSuggestionHighlight(int delta)
        {
            // RecipientSuggestion.MoveHighlight picks the next index; an unchanged index raises
            // nothing.
            var next = RecipientSuggestion.MoveHighlight(Suggestions, _highlightIndex, delta);
            if (next != _highlightIndex)
                SetSuggestionHighlight(next);
        }

        /// <summary>
        /// Returns false when nothing is highlighted or the highlighted address is already added;
        /// otherwise it adds that suggestion to the active field.
        /// </summary>
        public bool CommitHighlightedSuggestion()
        {
            if (_highlightIndex < 0 || _highlightIndex >= Suggestions.Count)
                return false;
            var suggestion = Suggestions[_highlightIndex];
            if (suggestion.IsAlreadyAdded)
                return false;
            AddSuggestionToActiveField(suggestion.Email);
            return true;
        }

        /// <summary>
        /// Suggestions are records, so highlighting replaces items through with-expressions. An
        /// out-of-range index clears the highlight to -1.
        /// </summary>
        private void SetSuggestionHighlight(int next)
        {
            if (_highlightIndex >= 0 && _highlightIndex < Suggestions.Count)
                Suggestions[_highlightIndex] = Suggestions[_highlightIndex] with { IsHighlighted = false };
            _highlightIndex = next >= 0 && next < Suggestions.Count ? next : -1;
            if (_highlightIndex >= 0)
                Suggestions[_highlightIndex] = Suggestions[_highlightIndex] with { IsHighlighted = true };
            OnPropertyChanged(nameof(HighlightedSuggestionIndex));
        }

        private static bool IsValidEmail(string email) => EmailTool.IsValid(email);

        // ── AI 초안 ──

        public void ShowAIDraftInput()
        {
            // Opening the input cancels any request in flight.
            CancelAIDraft();
            IsAIDraftInputPresented = true;
        }

        /// <summary>
        /// A shown draft without a reaction is reported as rejected before the generation is
        /// cancelled and the ghost text removed.
        /// </summary>
        public void DismissAIDraft()
        {
            var wasLoading = IsAIDraftLoading;
            var hadDraft = _aiDraftShown != null;
            Log.Information("[Compose] AI 초안 닫기 — 생성 중={Loading} 보여 준 초안={HadDraft} mode={Mode}",
                wasLoading, hadDraft, _modeForLog);
            if (hadDraft && !_aiDraftReacted)
            {
                _aiDraftReacted = true;
                // 보여 주기만 하고 닫은 초안은 거절로 남긴다.
                AiObservation.Reaction("compose", "rejected", null, null, "초안 닫음");
            }
            _aiDraftShown = null;
            CancelAIDraft();
            _ghostTextDismisser?.Invoke();
        }

        /// <summary>
        /// Cancels, forgets the source and clears the loading flag directly; the cancelled
        /// request's finally then leaves the flag alone.
        /// </summary>
        private void CancelAIDraft()
        {
            _aiDraftCts?.Cancel();
            _aiDraftCts = null;
            IsAIDraftLoading = false;
        }

        /// <summary>
        /// 현재 본문을 받아 AI 초안을 에디터에 회색(ghost)으로 표시한다.
        /// </summary>
        public async Task RequestAIDraftAsync(string? prompt)
        {
            // Nothing is sent without consent for AI mail.
            if (!await ViewModels.ConsentPrompt.EnsureAsync(Manager.Consent.ConsentItem.AiMail))
            {
                Log.Information("[Compose] AI 초안 요청 거절 reason=no_consent mode={Mode}", _modeForLog);
                return; // 동의 없이는 서버로 나가지 않는다
            }
            if (IsAIDraftLoading)
            {
                Log.Information("[Compose] AI 초안 요청 거절 reason=already_loading mode={Mode}", _modeForLog);
                return;
            }
            if (_ai == null)
            {
                Log.Information("[Compose] AI 초안 요청 거절 reason=backend_unavailable mode={Mode}", _modeForLog);
                AiDraftError = ComposeLoc.L("compose.aiBackendUnavailable");
                return;
            }
            // 초안을 보여 준 뒤 다시 만드는 것은 "다시 만들기" 반응으로 남긴다.
            var regenerate = _aiDraftShown != null;
            Log.Information("[Compose] AI 초안 요청 mode={Mode} 지시={Prompt} 다시={Regenerate}",
                _modeForLog, LogPrivacy.Shape(prompt), regenerate);
            // Asking again while a draft is shown counts as regenerating that draft.
            if (regenerate && !_aiDraftReacted)
            {
                AiObservation.Reaction("compose", "regenerated", null, null, "다시 만들기");
            }
            _aiDraftShown = null;
            _aiDraftReacted = false;
            IsAIDraftInputPresented = false;
            IsAIDraftLoading = true;
            AiDraftError = null;

            // Cancelling the previous source makes the older request return quietly when it
            // completes.
            _aiDraftCts?.Cancel();
            _aiDraftCts = new CancellationTokenSource();
            var ct = _aiDraftCts.Token;
            var sw = Stopwatch.StartNew();

            try
            {
                var account = !string.IsNullOrEmpty(AccountEmail) ? AccountEmail : _session.CurrentUserEmail ?? string.Empty;

                var body = string.Empty;
                if (_htmlGetter != null)
                {
                    try
                    {
                        // A failed body read falls back to an empty body, and the request still
                        // goes out.
                        body = (await _htmlGetter())?.Trim() ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("[Compose] AI 초안 — 본문 읽기 실패, 빈 본문으로 code={Code}", ex.GetType().Name);
                    }
                }

                // The request carries all To addresses including uncommitted text, the subject,
                // the body, the account, and a flag set when the body has no plain text.
                var request = new AIDraftRequest(
                    [.. AllAddresses(Recipients, To)],
                    Subject,
                    body,
                    account,
                    null,
                    EmailSenderViewModel.PlainTextLength(body) == 0,
                    prompt ?? string.Empty,
                    false);
                string result;
                using (AiObservation.Use("compose", prompt ?? string.Empty, null, null, null, null, null))
                {
                    result = await AIDraftingService.GenerateDraftAsync(request, _ai, _emails, PersonaLoc.EnglishLanguageName, ct);
                }

                // A request cancelled by a dismiss or a newer request shows nothing and sets no
                // error.
                if (ct.IsCancellationRequested)
                {
                    Log.Information("[Compose] AI 초안 취소됨 {Ms}ms mode={Mode}", sw.ElapsedMilliseconds, _modeForLog);
                    return;
                }

                if (string.IsNullOrWhiteSpace(result))
                {
                    AiDraftError = ComposeLoc.L("toast.aiDraftFailed");
                    Log.Warning("[Compose] AI 초안 빈 결과 {Ms}ms — 실패 문구 표시(갈래는 바로 앞 [AI] 줄) mode={Mode}", sw.ElapsedMilliseconds, _modeForLog);
                    return;
                }

                if (_ghostTextShower == null)
                {
                    Log.Warning("[Compose] AI 초안 받음 {Shape} {Ms}ms — 넣을 에디터가 없어 표시 못 함 mode={Mode}", LogPrivacy.Shape(result), sw.ElapsedMilliseconds, _modeForLog);
                    return;
                }

                bool shown;
                try
                {
                    shown = await _ghostTextShower(result);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[Compose] AI 초안 주입 예외 code={Code}", ex.GetType().Name);
                    shown = false;
                }

                // Only a draft actually shown is remembered; the later send, dismiss, reset or
                // regenerate reports a reaction for it.
                if (shown)
                {
                    _aiDraftShown = result;
                    Log.Information("[Compose] AI 초안 표시 {Shape} {Ms}ms mode={Mode}", LogPrivacy.Shape(result), sw.ElapsedMilliseconds, _modeForLog);
                }
                else
                {
                    Log.Warning("[Compose] AI 초안 주입 실패 reason={Reason} {Shape} {Ms}ms mode={Mode}",
                        IsEditorReady ? "script" : "not_ready", LogPrivacy.Shape(result), sw.ElapsedMilliseconds, _modeForLog);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Compose] AI 초안 요청 예외 {Ms}ms — 실패 문구 표시 mode={Mode}", sw.ElapsedMilliseconds, _modeForLog);
                // The exception message becomes the error shown to the user.
                AiDraftError = ex.Message;
            }
            finally
            {
                // Only a request that was not cancelled clears the loading flag. A newer request
                // may have set it, and CancelAIDraft already cleared it on dismiss.
                if (!ct.IsCancellationRequested)
                    IsAIDraftLoading = false;
            }
        }
        /// <summary>
        /// Delay before a typed suggestion query runs.
        /// </summary>
        private static readonly TimeSpan SuggestionDebounce = TimeSpan.FromMilliseconds(120);

        /// <summary>
        /// 보낸 본문과 AI 초안을 대조해 편집률을 잰다. 인용(QuotedHtml) 앞쪽만 비교하고, 태그를 걷어 본문 글자만 남긴다.
        /// 비교할 수 없으면 null.
        /// </summary>
        private double? DraftEditRatio(string draftHtml, string sentHtml)
        {
            // Tags up to 400 characters and non-breaking spaces become spaces, and runs of
            // whitespace collapse. Example: "<p>Hi&nbsp;there</p>" → "Hi there".
            static string Plain(string html) =>
                Regex.Replace(Regex.Replace(html, "<[^>]{0,400}>|&nbsp;|&#160;", " "), "\\s+", " ").Trim();
            try
            {
                // Only the text before the quote is compared. When the quote is absent or starts
                // the body, the whole sent HTML is used.
                var head = sentHtml ?? string.Empty;
                if (!string.IsNullOrEmpty(QuotedHtml))
                {
                    var quoteAt = head.IndexOf(QuotedHtml, StringComparison.Ordinal);
                    if (quoteAt > 0)
                        head = head[..quoteAt];
                }
                // The ratio comes from WorkflowFeedbackLoop.EditRatio on the two tag-stripped
                // texts.
                return WorkflowFeedbackLoop.EditRatio(Plain(draftHtml), Plain(head));
            }
            catch { return null; } // 비교 실패가 채택 기록까지 막으면 안 된다
        }

        /// <summary>
        /// Raised once after the outbox handoff, with no arguments.
        /// </summary>
        public event Action? OnSent;
        /// <summary>
        /// Plain property without change notification. Edits to the recipient collections,
        /// attachments, the address boxes, subject, Reply-To and the body set it; save, send and
        /// MarkClean clear it.
        /// </summary>
        public bool IsDirty { get; private set; }
        /// <summary>Set once the mail was handed to the outbox; blocks a second send until <see cref="Reset"/>.</summary>
        public bool JustSent { get; private set; }
        /// <summary>
        /// HasBusinessCard, the status text and the brush key are raised together whenever the
        /// inserted card changes.
        /// </summary>
        public bool HasBusinessCard => InsertedBusinessCard != null;

        // ── 명함 ──

        public ObservableCollection<BusinessCard> Cards => BusinessCardStore.Shared.Cards;

        /// <summary>
        /// The card appended to the body at send and save; its logo goes along as a cid inline
        /// image.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasBusinessCard))]
        [NotifyPropertyChangedFor(nameof(BusinessCardStatusText))]
        [NotifyPropertyChangedFor(nameof(BusinessCardStatusBrushKey))]
        private BusinessCard? _insertedBusinessCard;

        /// <summary>
        /// Empty without a card. With a default card configured, the text says whether the inserted
        /// card is the default. With no default set, it says a card will be attached.
        /// </summary>
        public string BusinessCardStatusText
        {
            get
            {
                var card = InsertedBusinessCard;
                if (card == null)
                    return string.Empty;
                if (BusinessCardStore.Shared.DefaultCardID is Guid defaultId)
                    return card.Id == defaultId
                        ? ComposeLoc.L("card.defaultApplied")
                        : ComposeLoc.L("card.nonDefaultApplied");
                return ComposeLoc.L("card.willBeAttached");
            }
        }

        /// <summary>
        /// Same cases as the status text: accent for the default card, warning for a non-default
        /// one, positive otherwise.
        /// </summary>
        public string BusinessCardStatusBrushKey
        {
            get
            {
                var card = InsertedBusinessCard;
                if (card == null)
                    return "LanreraPositiveBrush";
                if (BusinessCardStore.Shared.DefaultCardID is Guid defaultId)
                    return card.Id == defaultId
                        ? "LanreraAccentBrush"
                        : "LanreraWarningBrush";
                return "LanreraPositiveBrush";
            }
        }

        public void InsertBusinessCard(BusinessCard card)
        {
            InsertedBusinessCard = card;
        }

        /// <summary>
        /// An id not found in the store leaves the current card in place.
        /// </summary>
        public void InsertBusinessCard(Guid id)
        {
            var card = BusinessCardStore.Shared.Cards.FirstOrDefault(c => c.Id == id);
            if (card != null)
                InsertedBusinessCard = card;
        }

        public bool IsInsertedCard(Guid id)
        {
            var card = InsertedBusinessCard;
            if (card == null)
                return false;
            return card.Id == id;
        }

        /// <summary>새 메일 창의 초기 명함 — 기본 명함만 넣는다. 이미 명함이 있으면 그대로 둔다.</summary>
        public void InsertDefaultBusinessCardIfNeeded()
        {
            // A card already in the compose, including one a draft or user chose, is kept.
            if (InsertedBusinessCard != null)
                return;
            if (BusinessCardStore.Shared.DefaultCard is { } card)
                InsertedBusinessCard = card;
        }

        /// <summary>
        /// Asks for an irreversible-action confirmation first. An unknown id or a declined prompt
        /// does nothing, and the inserted card is cleared before the card is removed from the
        /// store.
        /// </summary>
        public void DeleteBusinessCard(Guid id)
        {
            // 삭제되는 명함이 지금 편지에 들어 있으면 함께 비운다.
            var card = Cards.FirstOrDefault(c => c.Id == id);
            if (card == null)
                return;
            if (!IrreversibleConfirm.Ask(
                "business_card.delete",
                AppCopy.L("card.deleteConfirmTitle"),
                AppCopy.L("card.deleteConfirmMessage", string.IsNullOrWhiteSpace(card.Name) ? AppCopy.L("common.noSubject") : card.Name),
                AppCopy.L("common.delete")))
                return;
            if (InsertedBusinessCard is { } inserted && inserted.Id == id)
                InsertedBusinessCard = null;
            BusinessCardStore.Shared.Delete(card);
        }

        public void RemoveBusinessCard()
        {
            InsertedBusinessCard = null;
        }

        public IRelayCommand ToggleInfoPanelCommand { get; }

        /// <summary>
        /// The body is not a property here, so body edits reach IsDirty only through this method.
        /// </summary>
        public void MarkBodyDirty() => IsDirty = true;

        /// <summary>
        /// Called after a draft load so the editor's load-time "change" doesn't count as the user's edit.
        /// </summary>
        public void MarkClean() => IsDirty = false;

        /// <summary>Whether the body editor has reported ready; send and approve wait for it.</summary>
        public bool IsEditorReady { get; private set; }

        /// <summary>Called by the window once the editor host reports its script is live.</summary>
        public void SetEditorReady(bool ready) => IsEditorReady = ready;

        /// <summary>
        /// Expanding or collapsing a field rebuilds its visible chip row.
        /// </summary>
        partial void OnIsRecipientsExpandedChanged(bool value) => RebuildToChips();

        partial void OnIsCcRecipientsExpandedChanged(bool value) => RebuildCcChips();

        partial void OnIsBccRecipientsExpandedChanged(bool value) => RebuildBccChips();

        /// <summary>
        /// Reloads the info panel only while it is open, then refreshes the attachment gate for the
        /// new account. InfoVM is null when this first runs from the constructor.
        /// </summary>
        partial void OnAccountEmailChanged(string value)
        {
            if (InfoVM != null && InfoVM.ShowInfoPanel)
                _ = LoadInfoForComposeAsync();
            RefreshAttachmentGateContext();
        }
    }
}
