/*
 * A partial view model for the email compose screen. It holds the sender mode, the To/Cc/Bcc
 * address collections, attachment counts, the inserted business card and the send, save,
 * exit-prompt and AI-draft flags as observable properties. Computed properties are re-announced
 * through NotifyPropertyChangedFor or by explicit OnPropertyChanged calls. The recipient chip
 * collections are rebuilt from the address collections: each field collapses to its first address
 * unless expanded, and display names come from a lowercase-keyed cache filled from the contact
 * directory. Commands are exposed to the view as get-only properties.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Lanrera.Windows.AppCore;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.EmailControl.Html;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;


namespace Lanrera.Windows.Views.EmailControl;

public partial class EmailSenderViewModel : ObservableObject
{
    private readonly OutboxManager _outbox;
    private readonly DraftComposer _drafts;
    private readonly IUserRepository _users;
    private readonly IEmailRepository _emails;
    private readonly Lanrera.Windows.WorkflowEngine.Core.IWorkflowAiClient _ai;
    private readonly Lanrera.Windows.Manager.Contacts.ContactDirectory? _contactDirectory;
    private readonly Lanrera.Windows.EmailLogic.IOriginalEmailResolver _originalResolver;
    private readonly Lanrera.Windows.Core.PersistenceController? _persistence;
    private readonly Lanrera.Windows.Imap.AttachmentManager? _attachmentFetcher;
    /// <summary>
    /// These editor callbacks are nullable, so every caller has to null-check them before invoking.
    /// </summary>
    private Func<Task<string>>? _htmlGetter;
    private Action<string>? _htmlSetter;
    private Action<string>? _ghostTextShower;
    private Action? _ghostTextDismisser;
    private bool _awaitingSeedRebaseline;
    private Action<string>? _inlineImageRemover;
    /// <summary>
    /// Changing Mode raises change notifications for every mode-derived flag and label listed here,
    /// so the view re-reads them together. Mode starts as Reply.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsReplyModeForAI)),
     NotifyPropertyChangedFor(nameof(ModeShortName)),
     NotifyPropertyChangedFor(nameof(IsDraftMode)),
     NotifyPropertyChangedFor(nameof(IsModeReply)),
     NotifyPropertyChangedFor(nameof(IsModeReplyAll)),
     NotifyPropertyChangedFor(nameof(IsModeForward)),
     NotifyPropertyChangedFor(nameof(IsModeSender)),
     NotifyPropertyChangedFor(nameof(IsModeCompose))]
    private SenderMode _mode = SenderMode.Reply;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RenderedHtmlPreview))]
    private bool _isMarkdown;

    [ObservableProperty]
    private bool _showEmailWarning;

    // 받는 사람/참조/숨은 참조는 기본으로 한 줄만 보인다 — 여러 명이면 "+N"으로 접고(§5.3.4),
    // 펼치면 여러 줄로 늘어난다.
    [ObservableProperty]
    private bool _toRecipientsExpanded;

    [ObservableProperty]
    private bool _ccRecipientsExpanded;

    [ObservableProperty]
    private bool _bccRecipientsExpanded;

    [ObservableProperty]
    private SuggestionField _activeSuggestionField = SuggestionField.NotSet;

    private CancellationTokenSource? _suggestionCts;

    [ObservableProperty]
    private bool _hasSeededOnceThisSession;
    private bool _didInjectTemplate;

    private Task? _saveInFlight;
    private bool _savePendingAfterInFlight = false;
    private string? _keptInDraftId;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBusinessCard)),
     NotifyPropertyChangedFor(nameof(BusinessCardStatusText)), NotifyPropertyChangedFor(nameof(BusinessCardStatusBrushKey))]
    private BusinessCard? _insertedBusinessCard;

    /// <summary>
    /// IsSending and JustSent both feed IsSendLocked, so either one alone locks sending and
    /// switches the button label to the sending text.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsSendLocked)),
     NotifyPropertyChangedFor(nameof(SendButtonLabel))]
    private bool _isSending;

    [ObservableProperty]
    private string? _toastMessage;
    private CancellationTokenSource? _toastCts;

    private bool _savingForExit;

    [ObservableProperty]
    private bool _shouldDismissAfterSend = true;

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsSendLocked)),
     NotifyPropertyChangedFor(nameof(SendButtonLabel))]
    private bool _justSent;

    /// <summary>
    /// While a draft save runs, CanSaveDraft turns false and the save button shows the saving
    /// label.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveButtonLabel)), NotifyPropertyChangedFor(nameof(CanSaveDraft))]
    private bool _isSavingDraft;

    // ===================================================================
    // Exit-confirmation prompt (§5.7.4)
    // ===================================================================

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ExitPromptMessage))]
    private bool _isExitPromptPresented;

    private int? _baselineFingerprint;

    private TaskCompletionSource<EmailSenderExitDecision>? _exitTcs;
    private bool _exitDiscardRequested;

    // ===================================================================
    // AI draft generation (§5.3.9)
    // ===================================================================

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGenerateAIDraft))]
    private bool _isAIDraftLoading;

    [ObservableProperty]
    private bool _isAIDraftInputPresented;

    [ObservableProperty]
    private string? _aiDraftError;

    private CancellationTokenSource? _aiDraftCts;

    private Models.EmailEntity? _sourceEmailForThread;
    private string? _sourceRfcMessageID;

    /// <summary>
    /// This field is static, so every instance of the view model shares one value.
    /// </summary>
    private static int _sandboxPurged;
    private readonly EmailLogic.AttachmentGateService _attachmentGate;
    private Action? _fieldFillStarter;
    private Action? _nextFieldFocuser;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFieldsRemaining)), NotifyPropertyChangedFor(nameof(FillRemainingText))]
    private int _fieldsRemaining;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPreviewHtmlMode)), NotifyPropertyChangedFor(nameof(PreviewHtmlDocument))]
    private string? _previewHtml;

    /// <summary>
    /// The rendered Markdown HTML, or an empty body when Markdown is off, is wrapped into a WebView
    /// document, and a no-script CSP is then added by WithNoScriptCsp.
    /// </summary>
    public string PreviewDocument
        => MailBodyHtml.WithNoScriptCsp(HtmlDocumentBuilder.WrapForWebView(IsMarkdown ? RenderedHtmlPreview : string.Empty, "", null));

    public bool IsModeReply => Mode == SenderMode.Reply;
    public bool IsModeReplyAll => Mode == SenderMode.ReplyAll;
    public bool IsModeForward => Mode == SenderMode.Forward;
    public bool IsModeSender => Mode == SenderMode.Sender;
    public bool IsModeCompose => Mode == SenderMode.Compose;
    public bool HasSourceEmail => _sourceEmailForThread is not null;

    /// <summary>
    /// Any mode without its own case falls back to the reply short label.
    /// </summary>
    public string ModeShortName => Mode switch
    {
        SenderMode.Reply => PersonaLoc.L("compose.shortReply"),
        SenderMode.ReplyAll => PersonaLoc.L("compose.shortReplyAll"),
        SenderMode.Sender => PersonaLoc.L("compose.shortSender"),
        SenderMode.Compose => PersonaLoc.L("compose.shortNewMail"),
        SenderMode.Forward => PersonaLoc.L("compose.shortForward"),
        SenderMode.Draft => PersonaLoc.L("compose.draft"),
        _ => PersonaLoc.L("compose.shortReply")
    };

    public bool IsDraftMode => Mode == SenderMode.Draft;

    /// <summary>
    /// The whole Body is converted again on every read, with no caching.
    /// </summary>
    public string RenderedHtmlPreview
        => IsMarkdown
            ? MarkdownToHtmlConverter.Convert(Body)
            : string.Empty;

    public string MarkdownToggleLabel => PersonaLoc.L("compose.markdown");
    public string MarkdownPreviewLabel => PersonaLoc.L("compose.markdownPreview");

    /// <summary>
    /// The "+N" indicator shows only with two or more addresses in a collapsed field. For example,
    /// three To addresses collapsed show one chip and a label built from the count 2.
    /// </summary>
    public bool ShowToMore => Recipients.Count > 1 && !ToRecipientsExpanded;
    public bool ShowCcMore => CcRecipients.Count > 1 && !CcRecipientsExpanded;
    public bool ShowBccMore => BccRecipients.Count > 1 && !BccRecipientsExpanded;

    /// <summary>
    /// Math.Max keeps the count at 0 rather than -1 when the field is empty.
    /// </summary>
    public string ToMoreLabel => PersonaLoc.L("ec.recipient.andMore", Math.Max(0, Recipients.Count - 1));
    public string CcMoreLabel => PersonaLoc.L("ec.recipient.andMore", Math.Max(0, CcRecipients.Count - 1));
    public string BccMoreLabel => PersonaLoc.L("ec.recipient.andMore", Math.Max(0, BccRecipients.Count - 1));

    /// <summary>
    /// Each field's chip collection is re-projected from its address collection. The "more" flags
    /// and labels are then raised by hand, because they are computed properties with no automatic
    /// notification.
    /// </summary>
    private void RebuildRecipientChips()
    {
        void Project(ObservableCollection<string> source, bool expanded, ObservableCollection<RecipientChip> target)
        {
            var chips = VisibleRecipients(source, expanded)
                .Select(e => new RecipientChip(e, _recipientDisplayNames.TryGetValue(e.ToLowerInvariant(), out var name) ? name : null))
                .ToList();
            // When the new chips equal the current ones under RecipientChip's equality, the target
            // is left untouched. This avoids clearing and re-adding items the view already shows.
            if (target.SequenceEqual(chips)) return;
            target.Clear();
            foreach (var chip in chips) target.Add(chip);
        }

        Project(Recipients, ToRecipientsExpanded, ToChips);
        Project(CcRecipients, CcRecipientsExpanded, CcChips);
        Project(BccRecipients, BccRecipientsExpanded, BccChips);
        OnPropertyChanged(nameof(ShowToMore));
        OnPropertyChanged(nameof(ToMoreLabel));
        OnPropertyChanged(nameof(ShowCcMore));
        OnPropertyChanged(nameof(CcMoreLabel));
        OnPropertyChanged(nameof(ShowBccMore));
        OnPropertyChanged(nameof(BccMoreLabel));
    }

    /// <summary>
    /// The full list is returned as a copy when it holds at most one entry or when the field is
    /// expanded; otherwise only the first entry is returned. For example, ["a","b","c"] collapsed
    /// gives ["a"], and an empty source gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> VisibleRecipients(IReadOnlyList<string> source, bool expanded)
    {
        if (source.Count <= 1 || expanded)
        {
            return source.ToList();
        }
        return new[] { source[0] };
    }

    [RelayCommand]
    private void ExpandRecipients(string field)
    {
        // Any field value other than "cc" or "bcc", including null, expands the To field.
        switch (field)
        {
            case "cc":
                CcRecipientsExpanded = true;
                break;
            case "bcc":
                BccRecipientsExpanded = true;
                break;
            default:
                ToRecipientsExpanded = true;
                break;
        }
    }

    /// <summary>
    /// The To expansion state is left as it is.
    /// </summary>
    public void ResetCcBccExpansion()
    {
        CcRecipientsExpanded = false;
        BccRecipientsExpanded = false;
    }

    private void ResolveRecipientDisplayName(string email)
    {
        var key = email.ToLowerInvariant();
        // The method returns early when the address is already cached or when there is no contact
        // directory, so repeat calls cost nothing.
        if (_recipientDisplayNames.ContainsKey(key) || _contactDirectory is null) return;
        var name = _contactDirectory.CachedDisplayName(email)?.Trim();
        // A blank name, or a name equal to the address itself ignoring case, is not cached. The
        // chip then shows no separate name.
        if (string.IsNullOrEmpty(name) || string.Equals(name, email, StringComparison.OrdinalIgnoreCase)) return;
        _recipientDisplayNames[key] = name;
        // Chips are rebuilt only when a new name has just been cached.
        RebuildRecipientChips();
    }

    public bool MoveRecipient(string email, SuggestionField target)
    {
        if (string.IsNullOrEmpty(email)) return false;
        // The source field is searched in the order To, Cc, Bcc, so an address present in several
        // fields is taken from the first one that matches.
        var source = Recipients.Contains(email) ? Recipients
            : CcRecipients.Contains(email) ? CcRecipients
            : BccRecipients.Contains(email) ? BccRecipients
            : null;
        // Any target other than Cc or Bcc, including NotSet, moves the address to To.
        var destination = target switch
        {
            SuggestionField.Cc => CcRecipients,
            SuggestionField.Bcc => BccRecipients,
            _ => Recipients
        };
        // The method returns false for an address that is in no field, or when it already sits in
        // the target field.
        if (source is null || ReferenceEquals(source, destination))
        {
            Serilog.Log.Debug("[EmailSender] 받는 사람 옮기기 건너뜀 reason={Reason} target={Target}", source is null ? "not_recipient" : "same_field", target);
            return false;
        }
        // The loop removes every occurrence of the address from the source, not just the first
        // one.
        while (source.Remove(email)) { }
        destination.Add(email);
        return true;
    }

    /// <summary>
    /// Only Forward and Draft modes carry attachments over.
    /// </summary>
    private bool CarriesAttachments => Mode is SenderMode.Forward or SenderMode.Draft;

    /// <summary>
    /// The total counts both added and carried attachments, so HasAnyAttachment is true if either
    /// list is non-empty.
    /// </summary>
    public int TotalAttachmentCount => Attachments.Count + CarriedAttachments.Count;
    public bool HasAnyAttachment => TotalAttachmentCount > 0;
    public string NoAttachmentsLabel => PersonaLoc.L("compose.noAttachments");
    public bool HasSuggestions => Suggestions.Count > 0;

    public string CcEmail => string.Join(", ", CcRecipients);
    public string BccEmail => string.Join(", ", BccRecipients);

    public string? OriginDraftID { get; private set; }

    public bool HasBusinessCard => InsertedBusinessCard is not null;

    /// <summary>
    /// There are four cases. With no card the text is empty; a card matching the default card ID
    /// gives defaultApplied; a different card while a default exists gives nonDefaultApplied; and
    /// with no default set the text is willBeAttached.
    /// </summary>
    public string BusinessCardStatusText
    {
        get
        {
            var card = InsertedBusinessCard;
            if (card is null) return string.Empty;
            if (BusinessCardStore.Shared.DefaultCardID is Guid defaultId)
            {
                return card.Id == defaultId ? PersonaLoc.L("card.defaultApplied") : PersonaLoc.L("card.nonDefaultApplied");
            }
            return PersonaLoc.L("card.willBeAttached");
        }
    }

    /// <summary>
    /// The brush follows the same cases as BusinessCardStatusText: no card or no default gives
    /// positive, the default card gives accent, and a non-default card gives warning.
    /// </summary>
    public string BusinessCardStatusBrushKey
    {
        get
        {
            var card = InsertedBusinessCard;
            if (card is null) return "LanreraPositiveBrush";
            if (BusinessCardStore.Shared.DefaultCardID is Guid defaultId)
            {
                return card.Id == defaultId ? "LanreraAccentBrush" : "LanreraWarningBrush";
            }
            return "LanreraPositiveBrush";
        }
    }

    public bool IsSendLocked => IsSending || JustSent;

    public string SendButtonLabel => IsSendLocked ? PersonaLoc.L("compose.sending") : PersonaLoc.L("compose.send");
    public string SaveButtonLabel => IsSavingDraft ? PersonaLoc.L("compose.savingDraft") : PersonaLoc.L("common.save");
    public bool CanSaveDraft => !IsSavingDraft;

    /// <summary>
    /// The message is chosen by whether sending email can happen silently for the
    /// "sender.exit_prompt" context, choosing between the plain exit message and the draft variant.
    /// </summary>
    public string ExitPromptMessage
        => PersonaLoc.L(ActionGate.CanPerformSilently(NetworkAction.SendEmail, "sender.exit_prompt") ? "exitAlert.message" : "exitAlert.messageDraft");

    /// <summary>
    /// A new array is built on every read, always in the order Save, Discard, Cancel.
    /// </summary>
    public IReadOnlyList<PromptChoice> ExitPromptChoices => new[]
    {
        new PromptChoice(PersonaLoc.L("common.save"), PromptRole.Prominent),
        new PromptChoice(PersonaLoc.L("common.discard"), PromptRole.Destructive),
        new PromptChoice(PersonaLoc.L("common.cancel"), PromptRole.Cancel)
    };

    public IReadOnlyList<PromptChoice> OfflineSaveChoices => new[]
    {
        new PromptChoice(PersonaLoc.L("compose.saveAnyway"), PromptRole.Destructive),
        new PromptChoice(PersonaLoc.L("common.cancel"), PromptRole.Cancel)
    };

    /// <summary>
    /// Generation needs a prompt that is not just whitespace and no draft request already loading.
    /// </summary>
    public bool CanGenerateAIDraft => !string.IsNullOrWhiteSpace(AiDraftPromptText) && !IsAIDraftLoading;

    public bool HasMultipleAccounts => Accounts.Count > 1;

    /// <summary>
    /// The account is matched by email ignoring case. If no account matches, the name is empty.
    /// </summary>
    public string AccountDisplayName
        => Accounts.FirstOrDefault(a => string.Equals(a.Email, AccountEmail, StringComparison.OrdinalIgnoreCase))?.Name ?? string.Empty;

    /// <summary>
    /// The primary line falls back from the display name to the account email, and then to a
    /// localized placeholder when both are empty.
    /// </summary>
    public string AccountPrimaryLine
        => !string.IsNullOrEmpty(AccountDisplayName)
            ? AccountDisplayName
            : (string.IsNullOrEmpty(AccountEmail) ? PersonaLoc.L("compose.fromAccount") : AccountEmail);

    public bool HasAccountDisplayName => !string.IsNullOrEmpty(AccountDisplayName);

    /// <summary>
    /// The contents are replaced in place rather than swapping in a new collection, so existing
    /// bindings to Accounts stay valid. The account-derived properties are then raised, because
    /// they do not follow collection changes.
    /// </summary>
    public void SetAccounts(IEnumerable<WorkspaceAccount> accounts)
    {
        Accounts.Clear();
        foreach (var account in accounts)
        {
            Accounts.Add(account);
        }
        OnPropertyChanged(nameof(HasMultipleAccounts));
        OnPropertyChanged(nameof(AccountDisplayName));
        OnPropertyChanged(nameof(AccountPrimaryLine));
        OnPropertyChanged(nameof(HasAccountDisplayName));
    }

    /// <summary>
    /// These are get-only auto-properties, so they can be assigned only in a constructor or
    /// initializer.
    /// </summary>
    public IAsyncRelayCommand SendCommand { get; }
    public IRelayCommand SaveDraftCommand { get; }
    public IRelayCommand<string> RemoveAttachmentCommand { get; }
    public IRelayCommand<CarriedAttachment> RemoveCarriedAttachmentCommand { get; }
    public IRelayCommand<string> RemoveRecipientCommand { get; }
    public IRelayCommand RemoveBusinessCardCommand { get; }
    public IAsyncRelayCommand<string> RequestAIDraftCommand { get; }
    public IAsyncRelayCommand<SenderMode> SwitchModeCommand { get; }
    public IAsyncRelayCommand ResetCommand { get; }
    public IRelayCommand ShowAIDraftCommand { get; }
    public IRelayCommand<string> SelectAccountCommand { get; }
}
