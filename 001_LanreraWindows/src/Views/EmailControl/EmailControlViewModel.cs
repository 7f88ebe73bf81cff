/*
 * Drives an email workspace that shows one mail with its thread and a sender panel that replies
 * to, forwards, composes or edits drafts. Browsing a mail resets the view state, loads its thread
 * members into StreamEmails and puts the sender into draft or reply mode for that mail. Compose
 * requests from the event bus are stored as a pending mode and source mail, then applied on the UI
 * thread. The sender's placement, Dock or Secondary, is worked out from a lock policy plus the
 * latest sender event. Templates get their data tokens filled from the selected mail and the
 * sending account, are turned into HTML paragraphs and are injected into the sender. Dispose
 * detaches the main view model handler and the bus subscription that the constructor attaches.
 */
namespace Lanrera.Windows.Views.EmailControl;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Reactive.Linq;
using System.Text.RegularExpressions;

public partial class EmailControlViewModel : ObservableObject, IDisposable
{
    // ── 참조 ──
    private readonly MainUIViewModel _main;
    private readonly EmailSenderViewModel _sender;
    private readonly SessionManager _session;
    private readonly IEmailRepository _emails;
    private readonly EventBus _bus;
    /// <summary>
    /// Created in the constructor from the ComposeRequested stream and released in Dispose.
    /// </summary>
    private IDisposable? _composeSub;

    // ── 뷰 상태 ──
    [ObservableProperty] private EmailEntity? _selected;
    /// <summary>
    /// Browse compares the target's Identifier with this value and returns early on a match, so
    /// re-entering the mail already shown does nothing.
    /// </summary>
    [ObservableProperty] private string? _selectedEmailID;

    // 연속 종료・재진입 방지용 플래그.
    private bool _isExiting;
    /// <summary>
    /// Set to true by ResetForEmail and back to false by ApplyStreamMembers once the thread members
    /// are in StreamEmails.
    /// </summary>
    [ObservableProperty]
    private bool _isStreamLoading;
    /// <summary>
    /// Reset to the root mail's identifier on each browse and after each stream load, and
    /// RemoveFromStream falls back to the root when the expanded mail is removed.
    /// </summary>
    [ObservableProperty]
    private string? _expandedEmailID;

    /// <summary>현재 스레드 흐름에 표시되는 메일 목록</summary>
    public ObservableCollection<EmailEntity> StreamEmails { get; } = new();

    // ── 스레드 스트림 초안 (PRD §3.1 StreamDraftSession) ──
    private StreamDraftSession? _streamDraft;

    public enum SenderPlacement { Dock, Secondary }


    /// <summary>
    /// Inputs to Resolve, which maps each event to a placement unless a lock policy overrides it.
    /// </summary>
    public enum SenderEvent
    {
        EmailOpened,
        SecondaryOpened,
        SecondaryClosed,
        EmailSent,
        UserRequestedDock,
        UserRequestedSecondary,
        UserMinimized,
        UserExpanded
    }

    /// <summary>
    /// DockLocked and MinimizedLocked both force Dock in Resolve, whatever the event.
    /// </summary>
    public enum SenderPositionPolicy
    {
        Normal,
        DockLocked,
        MinimizedLocked
    }

    /// <summary>
    /// UserRequestedDock sets this to DockLocked and UserRequestedSecondary sets it back to Normal.
    /// </summary>
    private SenderPositionPolicy _policy = SenderPositionPolicy.Normal;

    /// <summary>
    /// Recomputed by DispatchSenderEvent each time an event is resolved.
    /// </summary>
    [ObservableProperty] private SenderPlacement _placement = SenderPlacement.Secondary;

    public bool IsComposeMode => WorkspaceMode == WorkspaceMode.Compose;

    public bool MailActionsEnabled => WorkspaceMode == WorkspaceMode.Read;

    /// <summary>
    /// OnAppear resets this to an even split each time the window appears.
    /// </summary>
    [ObservableProperty] private double _readingFraction = 0.5;
    [ObservableProperty] private bool _isSecondaryOpen;
    [ObservableProperty] private EmailEntity? _secondarySelected;
    [ObservableProperty] private bool _sidebarCollapsed;
    [ObservableProperty] private WorkspaceMode _workspaceMode;
    public ObservableCollection<WorkspaceAccount> Accounts { get; } = new();
    /// <summary>
    /// A non-empty value is forwarded to the sender by OnSenderAccountChanged.
    /// </summary>
    [ObservableProperty] private string _senderAccount = string.Empty;
    public EmailSenderViewModel SenderVM => _sender;
    public PersonaSidebarViewModel Persona { get; }
    public MainUIViewModel Main => _main;

    public IRelayCommand ToggleSidebarCommand { get; }
    public IAsyncRelayCommand GoPreviousCommand { get; }
    public IAsyncRelayCommand GoNextCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand ArchiveCommand { get; }
    public IRelayCommand RequestDockCommand { get; }
    public IRelayCommand RequestSecondaryCommand { get; }

    // ── 진입 단일성 ──
    private Guid _enterSessionID = Guid.NewGuid();

    // ── Compose-mode seed (SelectedEmail이 없을 때 Reply/Forward용 원본 메일) ──
    private EmailEntity? _senderSeedMail;

    /// <summary>
    /// Wires Persona to ApplyTemplate and to the sent-mail sample loader, then subscribes to main's
    /// property changes and to compose requests; both subscriptions stay live until Dispose.
    /// </summary>
    public EmailControlViewModel(
        MainUIViewModel main,
        EmailSenderViewModel sender,
        SessionManager session,
        IEmailRepository emails,
        EventBus bus,
        Lanrera.Windows.WorkflowEngine.Core.IWorkflowAiClient? ai = null)
    {
        _main = main;
        _sender = sender;
        _session = session;
        _emails = emails;
        _bus = bus;
        // AI 문체 학습 = 사이드바 ViewModel 내부 기능. 보내지지 않은 초안(draft 폴더)은 학습 대상이 아니라 제외.
        Persona = new PersonaSidebarViewModel(
            ReplyTemplateStore.Shared,
            ApplyTemplate,
            ai,
            () => LoadSentSamplesAsync());

        ToggleSidebarCommand = new RelayCommand(() => SidebarCollapsed = !SidebarCollapsed);
        GoPreviousCommand = new AsyncRelayCommand(GoPreviousAsync);
        GoNextCommand = new AsyncRelayCommand(GoNextAsync);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        ArchiveCommand = new AsyncRelayCommand(ArchiveAsync);
        RequestDockCommand = new RelayCommand(UserRequestedDock);
        RequestSecondaryCommand = new RelayCommand(UserRequestedSecondary);

        _main.PropertyChanged += OnMainPropertyChanged;
        _composeSub = _bus.On<ComposeRequested>().Subscribe(OnComposeRequested);
        // Starts from the session account; RebuildAccounts and Browse may replace it later.
        SenderAccount = _session.CurrentUserEmail ?? string.Empty;
    }

    /// <summary>
    /// IsComposeMode and MailActionsEnabled are computed from WorkspaceMode, so their change
    /// notifications are raised here to refresh their bindings.
    /// </summary>
    partial void OnWorkspaceModeChanged(WorkspaceMode value)
    {
        OnPropertyChanged(nameof(IsComposeMode));
        OnPropertyChanged(nameof(MailActionsEnabled));
        OnPropertyChanged(nameof(IsDraftOnly));
    }

    partial void OnSenderAccountChanged(string value)
    {
        // An empty account is never pushed to the sender, so clearing SenderAccount leaves the
        // sender's account unchanged.
        if (!string.IsNullOrEmpty(value))
            _sender.UpdateAccountEmail(value);
    }

    private void OnMainPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // In Compose mode a selection change in main is ignored, so Browse does not switch the
        // sender into reply or draft mode over the compose form.
        if (WorkspaceMode == WorkspaceMode.Compose) return;
        if (e.PropertyName == nameof(MainUIViewModel.SelectedEmail))
        {
            // A null selection is ignored, which keeps the current mail on screen.
            if (_main.SelectedEmail is { } email) Browse(email);
        }
    }

    private void OnComposeRequested(ComposeRequested req)
    {
        // Reply, ReplyAll and Forward need a source mail; without one they fall back to Compose,
        // so a Forward request with a null Source opens an empty compose form.
        var mode = req.Mode switch
        {
            ComposeMode.Reply when req.Source != null => SenderMode.Reply,
            ComposeMode.ReplyAll when req.Source != null => SenderMode.ReplyAll,
            ComposeMode.Forward when req.Source != null => SenderMode.Forward,
            _ => SenderMode.Compose
        };
        // Stored before posting to the UI thread; OnAppear also reads _pendingComposeMail as its
        // first seed choice.
        _pendingComposeMode = mode;
        _pendingComposeMail = mode == SenderMode.Compose ? null : req.Source;

        async Task RunComposeAsync()
        {
            // The request's account overrides the current one and is pushed to the sender directly
            // as well as through SenderAccount.
            if (!string.IsNullOrEmpty(req.AccountEmail))
            {
                SenderAccount = req.AccountEmail;
                _sender.UpdateAccountEmail(req.AccountEmail);
            }

            await ApplyComposeIntentAsync();
            // After the intent is applied, the sender goes to the secondary position and any dock
            // lock is cleared.
            UserRequestedSecondary();
        }

        // Runs now when already on the UI thread, otherwise posts; the task is not awaited.
        UiThread.RunOrPost(() => { _ = RunComposeAsync(); });
    }

    private SenderMode? _pendingComposeMode;
    private EmailEntity? _pendingComposeMail;

    private async Task ApplyComposeIntentAsync()
    {
        // Consumes the pending intent once; with none pending this returns without touching the
        // sender.
        if (_pendingComposeMode is not { } mode) return;
        var source = _pendingComposeMail;
        // The source becomes main's selection only when nothing is selected. Outside Compose mode
        // this triggers Browse through OnMainPropertyChanged before the explicit mode below is
        // entered.
        if (source != null && _main.SelectedEmail == null)
            _main.SelectedEmail = source;

        // Cleared before any await, so a second call sees no pending intent and returns at once.
        _pendingComposeMode = null;
        _pendingComposeMail = null;

        if (source is { } src && mode is SenderMode.Reply or SenderMode.ReplyAll or SenderMode.Forward)
        {
            switch (mode)
            {
                case SenderMode.Reply:
                    await _sender.EnterReplyModeAsync(src);
                    break;
                case SenderMode.ReplyAll:
                    await _sender.EnterReplyAllModeAsync(src);
                    break;
                default:
                    await _sender.EnterForwardModeAsync(src);
                    break;
            }

            // Remembered so OnAppear can browse back to the mail being replied to or forwarded.
            _senderSeedMail = src;
            return;
        }

        // Starts a fresh compose form unless the sender is already composing and
        // ShouldPromptOnExit is true; in that case the form is kept as it is.
        if (_sender.Mode != SenderMode.Compose || !_sender.ShouldPromptOnExit)
            _sender.EnterCompose();
        _senderSeedMail = null;
    }

    // 창이 다시 열릴 때 진입 경로가 Compose인지 Mail-Open인지에 따라 분기한다.
    public void OnAppear()
    {
        // In Compose mode only the sender is prepared, and no mail is browsed.
        ReadingFraction = 0.5;
        RebuildAccounts();
        if (WorkspaceMode == WorkspaceMode.Compose)
        {
            if (_sender.Mode != SenderMode.Compose || !_sender.ShouldPromptOnExit)
            {
                _sender.EnterCompose();
                _senderSeedMail = null;
            }
            return;
        }

        // Seed order: pending compose source, then main's selection, then the last reply or
        // forward source, then the first mail in the list. With all four missing nothing is
        // browsed.
        var seed = _pendingComposeMail
                    ?? _main.SelectedEmail
                    ?? _senderSeedMail
                    ?? _main.Emails.FirstOrDefault();
        if (seed != null)
        {
            Browse(seed);
            return;
        }
    }

    private void RebuildAccounts()
    {
        // Accounts is rebuilt from the navigator each time the window appears, and the same
        // collection is handed to the sender.
        Accounts.Clear();
        // Accounts without an email address are skipped.
        foreach (var a in _main.Navigator.AllEmailAccounts.Where(a => !string.IsNullOrEmpty(a.Email)))
            Accounts.Add(new WorkspaceAccount(a.Email, a.Name ?? string.Empty));
        _sender.SetAccounts(Accounts);

        // The navigator's selected account wins, then the open mail's account, then the session account.
        // An empty value leaves SenderAccount unchanged.
        var selected = _main.Navigator.SelectedEmailAccount ?? Selected?.AccountEmail ?? _session.CurrentUserEmail ?? string.Empty;
        if (!string.IsNullOrEmpty(selected))
            SenderAccount = selected;
    }

    /// <summary>
    /// Counts as a draft when the flag is set or when the folder role contains "draft" in any
    /// casing, so a role of "Drafts" matches.
    /// </summary>
    private static bool IsDraftish(EmailEntity email)
        => email.IsDraft || (email.FolderRole ?? string.Empty).ToLowerInvariant().Contains("draft");

    /// <summary>
    /// Shows only the chosen mail while its thread loads and clears any secondary selection.
    /// </summary>
    private void ResetForEmail(EmailEntity email)
    {
        Selected = email;
        SelectedEmailID = Identifier(email);
        ExpandedEmailID = Identifier(email);
        StreamEmails.Clear();
        StreamEmails.Add(email);
        SecondarySelected = null;
        IsStreamLoading = true;
    }

    // PRD 4.2 종료 절차.
    public async Task<bool> ExitAsync(Action? afterExit = null)
    {
        // A second call made while an exit is in progress returns false at once. The flag is
        // cleared in finally, so a canceled or failed exit still allows a later attempt.
        if (_isExiting) return false;
        _isExiting = true;
        try
        {
            // 발신 폼은 사라지므로 먼저 의도를 수집합니다.
            if (Placement is SenderPlacement.Dock or SenderPlacement.Secondary)
            {
                // The user's choice is collected first; Canceled stops the exit before any state
                // is changed.
                var decision = await _sender.RequestExitAsync();
                if (decision == EmailSenderExitDecision.Canceled) return false;
                // 버림 = 마지막 저장본으로 되돌림(없으면 비움). 파일을 지우지 않으므로
                // 나갔다 다시 들어와도 저장본이 유지되어 보인다.
                if (decision == EmailSenderExitDecision.Discarded)
                    await _sender.RevertToSavedDraftAsync();
            }

            // Drops the in-memory stream draft and closes the secondary pane. Closing dispatches
            // SecondaryClosed, which gives Secondary unless a lock policy forces Dock.
            CommitStreamDraftIfNeeded();
            CloseSecondary();
            // Runs only on a completed exit, never after a cancel.
            afterExit?.Invoke();
            return true;
        }
        finally { _isExiting = false; }
    }

    // === 브라우징 ===
    private void Browse(EmailEntity email)
    {
        var targetID = Identifier(email);
        if (SelectedEmailID == targetID) return;   // 재진입 차단
        CommitStreamDraftIfNeeded();
        // A new token for each browse lets LoadStream tell whether a newer Browse has replaced it.
        _enterSessionID = Guid.NewGuid();
        ResetForEmail(email);
        // ResetForEmail has already set SelectedEmailID, so the Browse call that this assignment
        // triggers through OnMainPropertyChanged stops at the identifier check.
        if (!ReferenceEquals(_main.SelectedEmail, email))
            _main.SelectedEmail = email;

        LoadStream(email);
        // The side pane answers the browsed mail from its own account: it starts as a reply to it (Reply/Forward switch from there),
        // and a saved draft opens in it for editing.
        if (!string.IsNullOrEmpty(email.AccountEmail)) SenderAccount = email.AccountEmail;
        // Drafts open for editing and other mails open as a reply; the task is not awaited.
        _ = IsDraftish(email) ? _sender.EnterDraftModeAsync(email) : _sender.ResetAndEnterReplyModeAsync(email);
    }

    public Task GoPreviousAsync()
    {
        // Navigation is disabled in Compose mode.
        if (WorkspaceMode == WorkspaceMode.Compose) return Task.CompletedTask;
        var items = _main.Emails.ToList();
        var currentID = Selected?.Id;
        var idx = items.FindIndex(e => e.Id == currentID);
        // Returns when the current mail is first in the list (index 0) or is not in it (index -1).
        if (idx <= 0) return Task.CompletedTask;
        Browse(items[idx - 1]);
        return Task.CompletedTask;
    }

    public Task GoNextAsync()
    {
        if (WorkspaceMode == WorkspaceMode.Compose) return Task.CompletedTask;
        var items = _main.Emails.ToList();
        var currentID = Selected?.Id;
        var idx = items.FindIndex(e => e.Id == currentID);
        // With 5 mails, index 4 is the last, so nothing happens; a missing current mail (index -1)
        // is ignored as well.
        if (idx < 0 || idx >= items.Count - 1) return Task.CompletedTask;
        Browse(items[idx + 1]);
        return Task.CompletedTask;
    }

    private void LoadStream(EmailEntity root)
    {
        // PRD §3.6 Stream load/cancel.
        var rootID = Identifier(root);
        var token = _enterSessionID; // _enterSessionID 갱신 후 호출 — 진입당 고유

        // Uses the thread group only when the mail has a non-zero ThreadID and the group holds
        // more than one mail. Members are ordered by Timestamp, and a null timestamp counts as
        // DateTime.MinValue, so undated mails come first.
        var members = (root.ThreadID != 0 &&
                       _main.EmailThreads.TryGetValue(root.ThreadID, out var thread) &&
                       thread.Count > 1)
            ? thread.OrderBy(e => e.Timestamp ?? DateTime.MinValue).ToList()
            : new List<EmailEntity> { root };

        // Stops without touching the view if a newer Browse has replaced the session token.
        if (_enterSessionID != token) return; // 취소됨

        // PRD §3.1 인메모리 초안
        _streamDraft = new StreamDraftSession(rootID, members.Select(Identifier));
        ApplyStreamMembers(members, rootID);
    }

    private void ApplyStreamMembers(List<EmailEntity> members, string rootID)
    {
        // Replaces the single placeholder mail added by ResetForEmail with the full member list.
        StreamEmails.Clear();
        foreach (var email in members)
            StreamEmails.Add(email);
        ExpandedEmailID = rootID;
        IsStreamLoading = false;
    }

    /// <summary>외부에서 스트림(흐름 보기)에 표시할 추가 이메일 삽입</summary>
    public void AddToStream(IEnumerable<EmailEntity> emails)
    {
        var addList = emails.ToList();
        // Does nothing for an empty batch or when no mail is selected.
        if (addList.Count == 0 || Selected == null) return;

        // 초안이 현재 메일 기준이 아니면 현재 메일로 스트림을 다시 로딩
        var rootID = Identifier(Selected!);
        // A missing draft, or one built for another root, is rebuilt from the thread first; this
        // also reloads StreamEmails from the thread.
        if (_streamDraft?.RootID != rootID)
        {
            LoadStream(Selected!);
        }

        _streamDraft?.Add(addList.Select(Identifier));
        foreach (var email in addList)
        {
            var id = Identifier(email);
            // Identifiers already shown are skipped, so adding the same mail twice shows it once.
            if (!StreamEmails.Any(s => Identifier(s) == id))
                StreamEmails.Add(email);
        }
    }

    /// <summary>스트림에서 특정 이메일 제거 (이동/삭제 후)</summary>
    public void RemoveFromStream(EmailEntity email)
    {
        // Without a selected mail there is no root, so nothing is removed.
        if (Selected == null) return;

        var rootID = Identifier(Selected!);
        var targetID = Identifier(email);

        // UI에서 우선 제거
        for (int i = StreamEmails.Count - 1; i >= 0; i--)
        {
            if (Identifier(StreamEmails[i]) == targetID)
            {
                StreamEmails.RemoveAt(i);
            }
        }

        if (ExpandedEmailID == targetID)
            ExpandedEmailID = rootID;

        // When the draft is missing or belongs to another root, the thread is reloaded before the
        // removal is recorded in the draft.
        if (_streamDraft?.RootID != rootID)
        {
            LoadStream(Selected!);
        }

        _streamDraft?.Remove(targetID);
    }

    /// <summary>
    /// False when no stream draft exists.
    /// </summary>
    public bool HasPendingStreamChanges() => _streamDraft?.IsDirty ?? false;

    private void CommitStreamDraftIfNeeded()
    {
        // v1: DB에 추가/제거 API 없음. 인메모리 초안만 비운다.
        _streamDraft = null;
    }

    // === PRD §3.6.2 SenderPositionPolicy + SenderEvent ===

    public void ToggleSecondary(EmailEntity mail)
    {
        // The same mail is matched by Uid, so opening the mail already in the secondary pane
        // closes the pane.
        if (SecondarySelected is { } current && current.Uid == mail.Uid)
        {
            // 보조창에 떠 있는 같은 메일을 다시 열면 = 닫기
            CloseSecondary();
        }
        else
        {
            OpenSecondary(mail);
        }
    }

    public void OpenSecondary(EmailEntity? mail)
    {
        SecondarySelected = mail;
        // Opening with null acts as a close and dispatches SecondaryClosed.
        IsSecondaryOpen = mail != null;
        DispatchSenderEvent(mail != null ? SenderEvent.SecondaryOpened : SenderEvent.SecondaryClosed);
    }

    public void CloseSecondary()
    {
        SecondarySelected = null;
        IsSecondaryOpen = false;
        DispatchSenderEvent(SenderEvent.SecondaryClosed);
    }

    // 잠금 정책이 있으면 정책이 우선하고, 없으면 이벤트에 따라 발신 창 위치를 정한다.
    private SenderPlacement Resolve(SenderEvent evt)
    {
        // Example: under Normal, SecondaryOpened gives Dock and SecondaryClosed gives Secondary.
        // After UserRequestedDock, closing the secondary pane still gives Dock until
        // UserRequestedSecondary clears the lock.
        return _policy switch
        {
            SenderPositionPolicy.DockLocked => SenderPlacement.Dock,
            SenderPositionPolicy.MinimizedLocked => SenderPlacement.Dock,
            _ => evt switch
            {
                SenderEvent.EmailOpened => SenderPlacement.Secondary,
                SenderEvent.SecondaryOpened => SenderPlacement.Dock,
                SenderEvent.SecondaryClosed => SenderPlacement.Secondary,
                SenderEvent.UserRequestedDock => SenderPlacement.Dock,
                SenderEvent.UserRequestedSecondary => SenderPlacement.Secondary,
                SenderEvent.EmailSent => SenderPlacement.Dock,
                SenderEvent.UserMinimized => SenderPlacement.Dock,
                SenderEvent.UserExpanded => SenderPlacement.Dock,
                _ => Placement
            }
        };
    }

    private void DispatchSenderEvent(SenderEvent evt)
    {
        Placement = Resolve(evt);
    }

    public void UserRequestedDock()
    {
        // The policy is set before dispatch so that Resolve already sees the lock.
        _policy = SenderPositionPolicy.DockLocked;
        DispatchSenderEvent(SenderEvent.UserRequestedDock);
    }

    public void UserRequestedSecondary()
    {
        _policy = SenderPositionPolicy.Normal;
        DispatchSenderEvent(SenderEvent.UserRequestedSecondary);
    }

    // 발신 성공 → 보조 창/오버레이를 먼저 거둠(이벤트 해석 전에) → Resolve(EmailSent) → Dock
    public void EmailWasSent()
    {
        // Closing the secondary pane first dispatches SecondaryClosed; EmailSent then gives the
        // final placement, which is Dock under any policy.
        OpenSecondary(null);
        DispatchSenderEvent(SenderEvent.EmailSent);
    }

    private async Task DeleteAsync()
    {
        if (WorkspaceMode == WorkspaceMode.Compose) return;
        if (Selected is not { } e) return;
        if (!_main.TrashCommand.CanExecute(e)) return;
        // The neighbour is chosen from the list as it stands before the trash command runs.
        var next = NeighborOf(e);
        await _main.TrashCommand.ExecuteAsync(e);
        // When no neighbour exists, the view stays on the trashed mail.
        if (next != null) Browse(next);
    }

    private async Task ArchiveAsync()
    {
        if (WorkspaceMode == WorkspaceMode.Compose) return;
        if (Selected is not { } e) return;
        if (!_main.ArchiveCommand.CanExecute(e)) return;
        // Archiving shows a toast and does not move to another mail.
        await _main.ArchiveCommand.ExecuteAsync(e);
        UserNotice.Toast(InsightLocalizer.L("ec.toast.archived"));
    }

    private EmailEntity? NeighborOf(EmailEntity e)
    {
        var list = _main.Emails.ToList();
        var i = list.FindIndex(x => x.Id == e.Id);
        if (i < 0) return null;
        // Prefers the next mail, else the previous one. With 3 mails and e at index 2 it returns
        // index 1; with a single mail it returns null.
        return i + 1 < list.Count ? list[i + 1] : (i - 1 >= 0 ? list[i - 1] : null);
    }

    /// <summary>
    /// Rows that are not EmailEntity get an empty label list.
    /// </summary>
    public Task<IReadOnlyList<string>> AvailableLabelsAsync(IMailRow row)
        => row is EmailEntity mail ? AvailableLabelsAsync(mail) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    public async Task<IReadOnlyList<string>> AvailableLabelsAsync(EmailEntity mail)
    {
        // The mail's own account wins over the navigator's selected account; if both are missing
        // the result is empty.
        var account = mail.AccountEmail ?? _main.Navigator.SelectedEmailAccount ?? string.Empty;
        if (string.IsNullOrEmpty(account))
        {
            Serilog.Log.Warning("[Workspace] 라벨 목록 조회 — 계정 미해소(mail.AccountEmail·Navigator 둘 다 공백) → 빈 목록");
            return Array.Empty<string>();
        }

        var catalog = _main.Navigator.CustomLabels(account);
        List<string> derived;
        // A failed lookup of labels from mail is logged and treated as empty, so the catalog
        // labels are still returned.
        try { derived = await _main.LabelsForAccountAsync(account); }
        catch (Exception catchEx)
        {
            Serilog.Log.Warning(catchEx, "[Workspace] 라벨 mail-derived 조회 실패 account={Account}", ActionLog.Account(account));
            derived = new List<string>();
        }

        // Merges catalog and mail-derived labels, trims them, drops blanks, removes duplicates
        // ignoring case (the first one seen is kept, so the catalog spelling wins) and sorts them
        // ignoring case.
        var result = catalog.Concat(derived)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
            .ToList();
        Serilog.Log.Information("[Workspace] 라벨 목록 account={Account} 카탈로그={Catalog} mail파생={Derived} 최종={Total}",
            ActionLog.Account(account), catalog.Count, derived.Count, result.Count);
        return result;
    }

    private Task<TemplateInsertOutcome> ApplyTemplate(string text)
    {
        // The mode and the body length request are captured before the reset and injection, so the
        // outcome reflects the state before insertion.
        var modeAtStart = _sender.Mode.ToString();
        var peekTask = _sender.PeekBodyLengthForLogAsync();
        // 치환한 뒤 주입(PRD §9.2). 데이터 맥락은 호출 시점의 보낸 사람·날짜로 매번 채움(저장하지 않는다).
        _sender.ResetInjection();
        _sender.InjectTemplateOnce(TemplatePlainTextToHtml(
            ResolveTemplateDataNodes(text, TemplateContextNow(DateTime.Now))));
        _sender.StartFieldFill();
        // The returned task finishes when the body length is known and carries the mode captured
        // at the start.
        return AwaitInsertionAsync(peekTask, modeAtStart);
    }

    // 발송 이력 — 내 최근 보낸 메일(IMAP `sent` 폴더)에서 기준 표본을 뽑는다.
    private async Task<SentSamplesLoad> LoadSentSamplesAsync()
    {
        // The session account takes precedence over the navigator's selected account.
        var me = _session.CurrentUserEmail ?? _main.Navigator.SelectedEmailAccount;
        if (string.IsNullOrEmpty(me)) return SentSamplesLoad.NoAccount();

        const int SampleSize = 25;
        try
        {
            // Reads the first 25 mails that the repository returns from the sent folder.
            var fetched = await _emails.GetEmailsAsync(me, folderRole: "sent", skip: 0, take: SampleSize, default);

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Mails without an Id, and repeated Ids, are dropped. The plain body is preferred over
            // the HTML body, and both go through StripHtml. The preview is cut to 600 characters
            // and the analysis text to 2000 body characters. Mails with no timestamp are dated
            // now.
            return SentSamplesLoad.Ok(fetched
                .Where(e => !string.IsNullOrEmpty(e.Id) && seen.Add(e.Id!))
                .Select(e =>
                {
                    var subject = CleanSubject(e.Subject ?? string.Empty);
                    var bodyRaw = e.Body?.ImapPlainBody ?? e.Body?.ImapHtmlBody ?? string.Empty;
                    var body = StripHtml(bodyRaw);
                    // Body = 분석 컨텍스트; Snippet = 추천 카드 미리보기
                    return new SentMailSample(
                        e.Id,
                        Subject: subject.Length == 0 ? InsightLocalizer.L("common.noSubject") : subject,
                        Preview: body.Prefix(600),
                        Date: e.Timestamp ?? DateTime.Now,
                        FullText: $"Subject: {subject}\nBody:\n{body.Prefix(2000)}",
                        AttachmentCount: e.Body?.Attachments?.Count ?? e.Body?.AttachmentsCount ?? 0);
                })
                .ToList());
        }
        catch (Exception catchEx)
        {
            // Any exception becomes a Failed result instead of propagating to the sidebar.
            return SentSamplesLoad.Failed(catchEx);
        }
    }

    // 발신 계정은 `EmailSenderViewModel.AccountEmail` → SenderAccount → 세션 계정 순으로 폴백해
    // 빈 값이 되지 않도록 한다.
    private TemplateDataContext TemplateContextNow(DateTime now)
        => BuildTemplateContext(
            Selected,
            _sender.Recipients,
            string.IsNullOrEmpty(_sender.AccountEmail) && string.IsNullOrEmpty(SenderAccount)
                ? _session.CurrentUserEmail ?? string.Empty
                : (string.IsNullOrEmpty(_sender.AccountEmail) ? SenderAccount : _sender.AccountEmail),
            now,
            InsightLocalizer.Culture);

    // '보낸 사람/받는 사람/내 이메일' 등의 치환 값을 만든다.
    internal static TemplateDataContext BuildTemplateContext(
        EmailEntity? mail,
        IReadOnlyList<string> recipients,
        string me,
        DateTime now,
        System.Globalization.CultureInfo culture)
    {
        // The recipient is the sender form's first recipient, else the mail's Email, else empty.
        var recipientEmail = recipients.FirstOrDefault() ?? mail?.Email ?? string.Empty;
        // RecipientName takes the mail's sender when present, else the recipient email.
        var senderEmail = !string.IsNullOrEmpty(mail?.Sender) ? mail!.Sender! : recipientEmail;
        // MyName is the text before the '@'; with no '@', or with '@' at index 0, the whole value
        // is used.
        var at = me.IndexOf('@');

        // 오늘날짜/지금시간은 주어진 문화권 형식으로 만든다.
        var todayDate = EmailLocale.AppleLongDate(now, culture);
        // Time uses the culture's short time pattern; the date comes from
        // EmailLocale.AppleLongDate with the same culture.
        var currentTime = now.ToString(culture.DateTimeFormat.ShortTimePattern, culture);

        return new TemplateDataContext(
            RecipientName: senderEmail,
            RecipientEmail: recipientEmail,
            MyName: at > 0 ? me[..at] : me,
            MyEmail: me,
            TodayDate: todayDate,
            CurrentTime: currentTime,
            OriginalSubject: CleanSubject(mail?.Subject ?? string.Empty),
            SenderName: mail?.Sender ?? string.Empty);
    }

    // 템플릿의 데이터 토큰({{...}})만 실제 값으로 바꾼다.
    internal static string ResolveTemplateDataNodes(string text, TemplateDataContext ctx)
    {
        // Tokens match only with their double braces, so a shorter token never matches inside a
        // longer one and the order of replacement does not matter; unknown tokens stay in the text
        // unchanged.
        var values = new (string Token, string Value)[]
        {
            ("받는사람이름", ctx.RecipientName),
            ("받는사람", ctx.RecipientName),
            ("받는사람이메일", ctx.RecipientEmail),
            ("내이름", ctx.MyName),
            ("내이메일", ctx.MyEmail),
            ("오늘날짜", ctx.TodayDate),
            ("지금시간", ctx.CurrentTime),
            ("원본제목", ctx.OriginalSubject),
            ("발신자이름", ctx.SenderName)
        };
        // Null text becomes empty before replacement.
        var result = text ?? string.Empty;
        foreach (var (token, value) in values)
            result = result.Replace("{{" + token + "}}", value, StringComparison.Ordinal);

        return result;
    }

    // 평문 줄바꿈이 HTML에서 합쳐지지 않도록 특수문자를 이스케이프하고 줄마다 문단으로 나눈다.
    internal static string TemplatePlainTextToHtml(string text)
        => string.Concat((text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Split('\n')
            .Select(line => line.Length == 0 ? "<p><br></p>" : $"<p>{line}</p>"));

    // 제목 정리: `**` 사이 구간, 없으면 " - " 앞부분만 남긴다.
    internal static string CleanSubject(string raw)
    {
        // Example: "[x] **Hello** - y" gives "Hello", and "Meeting - notes" gives "Meeting". The
        // dash rule applies only when no closing pair of ** exists.
        var s = raw;
        var start = s.IndexOf("**", StringComparison.Ordinal);
        var end = start >= 0 ? s.IndexOf("**", start + 2, StringComparison.Ordinal) : -1;
        if (start >= 0 && end >= 0)
        {
            s = s.Substring(start + 2, end - start - 2);
        }
        else
        {
            var dash = s.IndexOf(" - ", StringComparison.Ordinal);
            if (dash >= 0) s = s.Substring(0, dash);
        }

        // A leftover single ** is removed, tags and entities are handled by StripHtml, and
        // newlines become spaces.
        return StripHtml(s.Replace("**", string.Empty)).Replace("\n", " ").Trim();
    }

    // AI 분석 컨텍스트: 본문 HTML → 평문. `<br>`·블록 종료태그 → 줄바꿈 보존, 그 외 태그 제거,
    // HTML 엔티티 해제, 줄별 공백 정리 + 연속 빈 줄 병합(토큰 추정치 부풀리는 장문 본문 대비).
    internal static string StripHtml(string raw)
    {
        // Example: "<p>a</p><p>b</p>" gives "a\n\nb" after the closing tags become newlines; the
        // empty line between them is kept, since only runs of blank lines are merged.
        var s = Regex.Replace(raw, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"</(p|div|li|tr|h[1-6]|blockquote)>", "\n", RegexOptions.IgnoreCase);
        // Any other tag is removed after the block tags have turned into newlines.
        s = Regex.Replace(s, @"<[^>]+>", string.Empty);
        // Entities are decoded after tags are removed, so an escaped "&lt;b&gt;" stays as visible
        // text instead of being stripped as a tag.
        foreach (var (entity, ch) in new[]
        {
            ("&nbsp;", " "), ("&amp;", "&"), ("&lt;", "<"), ("&gt;", ">"),
            ("&quot;", "\""), ("&#39;", "'"), ("&apos;", "'")
        })
            s = s.Replace(entity, ch);
        // Runs of spaces and tabs collapse to a single space.
        s = Regex.Replace(s, @"[ \t]+", " ");

        var compact = new List<string>();
        var previousBlank = false;
        // Consecutive blank lines are merged into one, so "a\n\n\nb" becomes "a\n\nb".
        foreach (var raw2 in s.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim(' ', '\t')))
        {
            var blank = raw2.Length == 0;
            if (blank && previousBlank) continue;
            compact.Add(raw2);
            previousBlank = blank;
        }

        return string.Join("\n", compact).Trim();
    }

    /// <summary>
    /// Preference order is AnchorURI, then RfcMessageID, then Id. A mail with none of these gets
    /// the empty string, so two such mails share one identifier.
    /// </summary>
    private static string Identifier(EmailEntity email)
    {
        if (!string.IsNullOrEmpty(email.AnchorURI)) return email.AnchorURI!;
        if (!string.IsNullOrEmpty(email.RfcMessageID)) return email.RfcMessageID!;
        if (!string.IsNullOrEmpty(email.Id)) return email.Id!;
        return email.Id ?? string.Empty;
    }

    // 창 닫힘 해제 — 명시 Dispose 없이 관리창이 놓이면 핸들러가 남아 호스팅 종료를 막음(창 닫기 회귀)
    public void Dispose()
    {
        // Undoes both subscriptions made in the constructor.
        _composeSub?.Dispose();
        _main.PropertyChanged -= OnMainPropertyChanged;
    }

    /// <summary>
    /// Holds the substitution values that ResolveTemplateDataNodes applies to its tokens.
    /// </summary>
    internal sealed record TemplateDataContext(
        string RecipientName,
        string RecipientEmail,
        string MyName,
        string MyEmail,
        string TodayDate,
        string CurrentTime,
        string OriginalSubject,
        string SenderName);

    // 본문 길이를 기다린 뒤 시작 시점의 모드와 함께 삽입 결과를 돌려준다.
    internal static async Task<TemplateInsertOutcome> AwaitInsertionAsync(Task<int> peek, string mode)
    {
        // Awaits the body length request that ApplyTemplate started before injecting.
        var length = await peek;
        return new TemplateInsertOutcome(length, mode);
    }
}
