using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Tour;
using Lanrera.Windows.Theme.Customization;

namespace Lanrera.Windows.ViewModels
{
    public partial class MainUIViewModel : ObservableObject, IDisposable, ILogoutResettable, IMailCellHost
    {
        // ── Data ──

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string _highlightKeyword = string.Empty; // Keyword to highlight

        private readonly NavigatorStateStore _navigatorState = new NavigatorStateStore();

        [ObservableProperty]
        private EmailFilterManager.SearchFields _searchFields = EmailFilterManager.SearchFields.All;

        [ObservableProperty]
        IReadOnlyList<ComposeAccountChoice> _composeAccountChoices = [];

        [ObservableProperty] private bool _isThreadCollapsed = true;

        public ReplaceableCollection<EmailEntity> Emails { get; } = new();
        private readonly HashSet<string> _checkedIds = new(StringComparer.Ordinal);

        public ObservableCollection<EmailEntity> SelectedEmails { get; } = new ReplaceableCollection<EmailEntity>();
        /// <summary>Ids the user removed from the current local view since the
        /// last reload read its backend snapshot. This lets a trailing fast
        /// reload honor the removal while the matching background Drafts flush
        /// and its reload still filter against the old snapshot.</summary>
        private readonly HashSet<string> _removedSinceReload = new(StringComparer.Ordinal);

        public Dictionary<long, List<EmailEntity>> EmailThreads { get; private set; } = new();
        public System.Collections.ObjectModel.ObservableCollection<string> RecentSearches { get; } = new();

        [ObservableProperty]
        private string _syncStageText = string.Empty;

        public HashSet<string> RecentlyArrivedEmailIds { get; } = new(StringComparer.Ordinal);

        // Folder roles currently header-syncing and those already completed, per account.
        private readonly Dictionary<string, HashSet<string>> _syncFoldersInProgress = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> _syncFoldersCompleted = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, double> ScrollOffsets { get; } = new(StringComparer.OrdinalIgnoreCase);

        public HashSet<DateTime> ExpandedArchiveDates { get; } = new();
        private readonly List<EmailEntity> _tourDemoEmails = new();
        private DateTime _lastDebouncedReloadAt = DateTime.MinValue;
        /// <summary>Trash pill groups: sender → rows.</summary>
        private readonly Dictionary<string, List<EmailEntity>> _trashGroupMap = new(StringComparer.Ordinal);

        private readonly Dictionary<string, DateTime> _windowFloorByAccount = new(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _selfEchoIds = new(StringComparer.Ordinal);
        private readonly HashSet<string> _pendingRemovalIds = new(StringComparer.Ordinal);
        private readonly object _arrivalGate = new();
        private System.Threading.Tasks.Task _archiveServerTail = System.Threading.Tasks.Task.CompletedTask;
        private readonly SemaphoreSlim _labelGate = new(1, 1);
        private System.Threading.Tasks.Task _labelServerTail = System.Threading.Tasks.Task.CompletedTask;

        public MainUIViewModel(
            SessionManager session,
            UserManager users,
            IEmailRepository emailRepo,
            IInboxRepository inboxRepo,
            EmailActionService actions,
            EmailOperationsManager ops,
            MailBackendResolver backends,
            IMAPSyncCoordinator syncCoordinator,
            AiProposalBroker proposals,
            IChangeNotifier changes,
            EventBus bus,
            Lanrera.Windows.Insights.ReadTrackingRecorder readTracking,
            IStreamMembershipStore streamMembers,
            PersistenceController persistence,
            SyncStateManager syncState,
            NavigatorViewModel navigator)
        {
            // Restore the sidebar before anything else: the first reload
            // decides which bodies download, and it needs the restored folder.
            RestoreNavigatorState();

            _session         = session;
            _users           = users;
            _emailRepo       = emailRepo;
            _inboxRepo       = inboxRepo;
            _actions         = actions;
            _ops             = ops;
            _backends        = backends;
            _mailArchive     = new MailArchiveService(emailRepo, backends);
            _syncCoordinator = syncCoordinator;
            _proposals       = proposals;
            _changes         = changes;
            _bus             = bus;
            _readTracking    = readTracking;
            _streamMembers   = streamMembers;
            _persistence     = persistence;
            _syncState       = syncState;
            Navigator = navigator;

            RefreshCommand = new AsyncRelayCommand(() => ReloadEmailsAsync());

            SelectEmailCommand = new RelayCommand<EmailEntity>(e =>
            {
                SelectedEmail = e;
            });

            ToggleReadCommand = new AsyncRelayCommand<EmailEntity>(ToggleReadAsync);
            ToggleFlagCommand = new AsyncRelayCommand<EmailEntity>(ToggleFlagAsync);

            ArchiveCommand = new AsyncRelayCommand<EmailEntity>(ArchiveAsync);
            TrashCommand = new AsyncRelayCommand<EmailEntity>(TrashAsync);
            ReplyCommand = new AsyncRelayCommand<EmailEntity>(e =>
            {
                // A null message still publishes a compose request, with an empty account string.
                _bus.Publish(new ComposeRequested(e?.AccountEmail ?? "", e, ComposeMode.Reply));
                return Task.CompletedTask;
            });
            ReplyAllCommand = new AsyncRelayCommand<EmailEntity>(e =>
            {
                _bus.Publish(new ComposeRequested(e?.AccountEmail ?? "", e, ComposeMode.ReplyAll));
                return Task.CompletedTask;
            });
            ForwardCommand = new AsyncRelayCommand<EmailEntity>(e =>
            {
                _bus.Publish(new ComposeRequested(e?.AccountEmail ?? "", e, ComposeMode.Forward));
                return Task.CompletedTask;
            });
            ComposeCommand = new RelayCommand(RequestCompose);
            SelectComposeAccountCommand = new RelayCommand<string>(SelectComposeAccount);
            ConfirmComposeAccountCommand = new RelayCommand(() => ConfirmComposeAccount(), () => CanConfirmComposeAccount);
            CancelComposeAccountPickerCommand = new RelayCommand(CancelComposeAccountPicker);
            LoadMoreCommand = new AsyncRelayCommand(LoadMoreAsync);

            SearchCommand = new AsyncRelayCommand<string>(SearchAsync);
            SelectRecentSearchCommand = new RelayCommand<string>(SelectRecentSearch);
            SyncNowCommand = new AsyncRelayCommand(SyncNowAsync);
            SubmitSearchCommand = new AsyncRelayCommand(SubmitSearchAsync);
            ExitSearchResultsCommand = new RelayCommand(ExitSearchResults);
            MoveRecentSearchCommand = new RelayCommand<bool>(MoveRecentSearchSelection);
            RemoveRecentSearchCommand = new RelayCommand<string>(RemoveFromRecentSearches);
            ClearRecentSearchesCommand = new RelayCommand(ClearRecentSearches);

            ToggleThreadCollapseCommand = new RelayCommand(() => IsThreadCollapsed = !IsThreadCollapsed);

            UndoArchiveCommand = new AsyncRelayCommand(UndoArchiveAsync);
            RestoreCommand     = new AsyncRelayCommand<EmailEntity>(RestoreAsync);
            DeleteForeverCommand = new AsyncRelayCommand<EmailEntity>(DeleteForeverAsync);
            EmptyTrashCommand    = new AsyncRelayCommand(EmptyTrashAsync);
            UnarchiveCommand     = new AsyncRelayCommand<EmailEntity>(UnarchiveAsync);

            ToggleSelectAllCommand  = new RelayCommand(ToggleSelectAll);
            DeleteTargetsCommand    = new AsyncRelayCommand(DeleteTargetsAsync);
            RestoreTargetsCommand   = new AsyncRelayCommand(RestoreTargetsAsync);
            ArchiveTargetCommand    = new AsyncRelayCommand(ArchiveTargetAsync);
            MarkSeenTargetCommand   = new AsyncRelayCommand(MarkSeenTargetAsync);
            ArchiveToggleKeyboardCommand = new AsyncRelayCommand(ArchiveToggleKeyboardAsync);
            MarkSeenKeyboardCommand      = new AsyncRelayCommand(MarkSeenKeyboardAsync);

            // Sidebar navigation events
            Navigator.InboxSelectionChanged += (_, _) =>
            {
                ClearSearchResultMode();
                ResetNewEmailCount();
                ApplyMailboxScopeChanged();
                if (!_initializing) ReloadEmailsDetached();
            };
            Navigator.AccountSelectionChanged += (_, _) =>
            {
                // Switching accounts clears any load error carried over from the previous account.
                // Switching inboxes does not.
                HasLoadError = NextHasLoadError(LoadErrorEvent.Reset);
                ClearSearchResultMode();
                ResetNewEmailCount();
                // The sync stage is scoped to the selected accounts, so it must be recomputed when
                // the account selection changes.
                RecomputeSyncStage();
                ApplyMailboxScopeChanged();
                if (!_initializing) ReloadEmailsDetached();
            };
            
            _proposals.Start();
            _changeSub = _changes.EmailChangeBatches.Subscribe(batch =>
            {
                // Read before crossing to the UI thread.
                var initialSync = _syncCoordinator?.IsInitialSyncRunning == true;
                UiThread.Post(() => OnEmailChangeBatch(batch, initialSync));
            });

            // Only spinner indicator comes from here — actual progress bar is driven by FolderSyncStateChanged events below.
            _syncSub = _bus.On<SyncStatusUpdated>().Subscribe(s =>
                UiThread.Post(() =>
                {
                    IsInitialSyncRunning = _syncCoordinator.IsInitialSyncRunning;
                    SyncProgress = s.Progress;
                }));

            // Per-folder header sync progress.
            _folderSyncSub = _bus.On<FolderSyncStateChanged>().Subscribe(e =>
                UiThread.Post(() => OnFolderSyncStateChanged(e)));

            // A draft permanently failed to reach the server — reload so its row comes back.
            _draftFailSub = _bus.On<DraftSendFailed>().Subscribe(evt =>
                UiThread.Post(() => ReloadEmailsDetachedFromEvent()));

            LoadRecentSearchesFromDisk();

            // Recent searches are stored per account — reload them when the account data folder changes.
            AccountDataFolder.Subscribe(this, s =>
            {
                // The account data folder can change from any thread. The recent-search list is
                // cleared and the selection index reset before loading from disk, so entries from
                // the previous account never mix with the new one.
                UiThread.RunOrPost(() =>
                {
                    s.RecentSearches.Clear();
                    s.SelectedRecentSearchIndex = null;
                    s.LoadRecentSearchesFromDisk();
                });
            });

            HookLanguageChanged();

            // Tour hooks — MainUI owns the panel
            var tour = TourManager.Shared.MainUI;
            tour.OnStepChanged += OnTourStepChanged;
            tour.OnNeedsOpenWorkspace += TourOpenWorkspaceContext;
            tour.OnDismiss += CleanupTourDemoEmails;

            Emails.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(ShowLoadErrorState));
            };

            // Repaint when a user colour is recorded.
            LanreraColorStore.Shared.ColorsChanged += (_, _) => UiThread.RunOrPost(() =>
            {
                UserColorsRevision++;
            });

            // Logout releases every screen VM through this one registry.
            RuntimeStateRegistry.Shared.Register(this);
        }

        /// <summary>Tear down the list state before the mail store is reset
        /// for a different account — stop any in-flight reload and drop
        /// per-account state.</summary>
        public void PrepareForStoreTeardown()
        {
            // Cancelling first stops a running search from publishing results after the list has
            // been cleared. A Cts that is already disposed throws, and that exception is ignored.
            try { _searchCts?.Cancel(); }
            catch { /* already disposed */ }
            _reloadPending = false;
            // Bumping the generation makes any reload still in flight see a newer generation and
            // drop its results.
            Interlocked.Increment(ref _reloadGeneration);

            // A pending debounce timer or an in-flight fast-lane reload
            // would still publish rows after this point if untouched.
            // Stop the timer and end the reload swap to kill both.
            try { _reloadDebounce?.Stop(); }
            catch { /* timer already disposed */ }
            _pendingFastReload = false;
            // This must run before Emails.Clear(). Otherwise an unfinished reload swap could
            // refill the cleared list.
            EndReloadSwap();

            Emails.Clear();
            // The ended session's mail leaves the reading pane too, even while no pane is attached
            // to drop the selection when the list is cleared.
            SelectedEmail = null;
            _checkedIds.Clear();
            _removedSinceReload.Clear();
            _sortedCache = null;
            HasMoreEmails = false;
            ReadingSelectedMailKey = null;
            NotifySelectionChanged();
            _pendingRemovalIds.Clear();
            _trashGroupMap.Clear();
            DisplayedCount = 0;
            // Store teardown returns the load-error flag to its reset state, so the next account
            // does not start with an error shown.
            HasLoadError = NextHasLoadError(LoadErrorEvent.Reset);
        }

        public void ResetForLogout(LogoutResetScope scope)
        {
            // This scope keeps the list and per-account state. Only the search is cancelled; the
            // full teardown is skipped.
            if (scope == LogoutResetScope.Soft)
            {
                // Only cancel a search query that may still be in flight.
                try { _searchCts?.Cancel(); }
                catch { /* already disposed */ }
                return;
            }
            PrepareForStoreTeardown();
        }

        public async Task InitializeAsync()
        {
            HookLanguageChanged();
            IsLoading = true;

            // While the flag is set, the navigator's selection-changed handlers skip their own
            // reloads. The single explicit reload below then runs once, after navigation state has
            // settled.
            _initializing = true;
            try
            {
                try
                {
                    await Navigator.InitializeAsync();
                }
                finally { _initializing = false; }
                await ReloadEmailsAsync();
            }
            finally { IsLoading = false; }
        }

        private void HookLanguageChanged()
        {
            // This is called from both the constructor and InitializeAsync. The guard makes sure
            // the handler is subscribed only once. If the manager was unavailable at construction,
            // InitializeAsync tries again.
            if (_languageManager != null) return;
            var mgr = InsightLocalizer.Manager;
            if (mgr == null) return;
            mgr.LanguageDidChange += OnLanguageDidChange;
            _languageManager = mgr;
        }

        private void OnLanguageDidChange(object? sender, EventArgs e)
        {
            // The language event may be raised off the UI thread. Posting keeps the property
            // notifications on the UI thread.
            UiThread.Post(() =>
            {
                OnPropertyChanged(nameof(ListHeaderSummary));
                OnPropertyChanged(nameof(ActionToolbarLabel));
                OnPropertyChanged(nameof(SearchFieldsLabel));
                OnPropertyChanged(nameof(ComposeAccountPickerTitle));
                OnPropertyChanged(nameof(ComposeAccountPickerCancelLabel));
                OnPropertyChanged(nameof(ComposeAccountPickerConfirmLabel));
                Navigator.RaiseDisplayRefresh();
            });
        }

        private void OnFolderSyncStateChanged(FolderSyncStateChanged e)
        {
            var account = e.AccountEmail ?? string.Empty;

            // "*" ends the account's whole sync run — drop its folder state.
            if (e.FolderRole == "*")
            {
                _syncFoldersInProgress.Remove(account);
                _syncFoldersCompleted.Remove(account);
                RecomputeSyncStage();
                return;
            }

            // The per-account sets are created lazily on the first event for that account. An
            // event with a null account is filed under the empty string, not discarded.
            if (!_syncFoldersInProgress.TryGetValue(account, out var inProg))
                _syncFoldersInProgress[account] = inProg = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!_syncFoldersCompleted.TryGetValue(account, out var done))
                _syncFoldersCompleted[account] = done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (e.HeaderInProgress)
            {
                // A fresh sync starting while nothing is in progress rolls
                // over the completed set, so its progress can't read past 100%.
                if (inProg.Count == 0 && !done.Contains(e.FolderRole))
                    done.Clear();

                inProg.Add(e.FolderRole);
            }
            else
            {
                inProg.Remove(e.FolderRole);
            }

            // A completed event also removes the folder from in-progress, even if HeaderInProgress
            // was set on the same event. This keeps a folder from sitting in both sets at once.
            if (e.HeaderCompleted)
            {
                done.Add(e.FolderRole);
                inProg.Remove(e.FolderRole);
            }

            RecomputeSyncStage();
        }

        /// <summary>Recompute the title row: <see cref="ApplyHeaderStage"/>
        /// sets the header-sync or idle stage synchronously, then
        /// <see cref="RefreshBodySyncStageAsync"/> applies body-sync progress
        /// when the sync state reports it.</summary>
        private void RecomputeSyncStage()
        {
            // The header stage is applied synchronously, so the title row is never stale. The
            // body-sync query runs fire-and-forget and can overwrite the stage after it returns.
            ApplyHeaderStage();
            _ = RefreshBodySyncStageAsync();
        }

        /// <summary>Derive the stage from the header-sync folder counts of the scoped accounts.</summary>
        private void ApplyHeaderStage()
        {
            int inProgCount = 0, doneCount = 0;
            var pending = ScopeAccounts();
            foreach (var account in pending)
            {
                inProgCount += _syncFoldersInProgress.TryGetValue(account, out var a) ? a.Count : 0;
                doneCount   += _syncFoldersCompleted.TryGetValue(account, out var d)  ? d.Count : 0;
            }
            // Only in-progress folders count here. Completed folders alone (in-progress is zero)
            // fall through to the idle branches, so a finished run shows no percentage.
            if (inProgCount > 0)
            {
                var total = inProgCount + doneCount;
                // No folder finished yet — show the indeterminate header stage.
                if (doneCount == 0)
                {
                    SyncStage = SyncIndicatorStage.HeaderSyncing;
                    SyncStageProgress = 0.0;
                    SyncStageText = string.Empty;
                }
                else
                {
                    SyncStage = SyncIndicatorStage.FolderProgress;
                    // Example: 3 folders done and 1 in progress gives 3 / 4 = 0.75, which displays
                    // as 75%. The total is at least 1 here, so there is no division by zero.
                    SyncStageProgress = (double)doneCount / total;
                    SyncStageText = InsightLocalizer.L("sync.percentSynced", (int)(SyncStageProgress * 100));
                }
            }
            else if (NewEmailCountSinceIdle > 0)
            {
                SyncStage = SyncIndicatorStage.IdleNew;
                SyncStageProgress = 1.0;
                SyncStageText = NewEmailCountSinceIdle == 1
                    ? InsightLocalizer.L("sync.newEmail")
                    : InsightLocalizer.L("sync.newEmails", NewEmailCountSinceIdle);
            }
            else
            {
                SyncStage = SyncIndicatorStage.None;
                SyncStageProgress = 0.0;
                SyncStageText = string.Empty;
            }
        }

        /// <summary>Ask the sync state for body-sync progress.</summary>
        private async Task RefreshBodySyncStageAsync()
        {
            (int normal, int bodySynced) pg;
            // When there is no progress or the query throws, the header or idle stage set by
            // ApplyHeaderStage stays on screen.
            try { if (await _syncState.GetBodySyncProgressAsync() is { } t) pg = t; else return; }
            catch { return; }

            await UiThread.PostAsync(() =>
            {
                SyncStage = SyncIndicatorStage.FolderProgress;
                // A zero normal count yields 0 instead of dividing by zero. The cast to int
                // truncates, so 199 synced out of 200 displays as 99%, not 100%.
                SyncStageProgress = pg.normal > 0 ? (double)pg.bodySynced / pg.normal : 0.0;
                SyncStageText = InsightLocalizer.L("sync.percentSynced", (int)(SyncStageProgress * 100));
                // Body-sync progress replaces the idle "new email" stage, so the counter is
                // cleared. It is only written when nonzero, to avoid a redundant property change
                // notification.
                if (NewEmailCountSinceIdle != 0) NewEmailCountSinceIdle = 0;
            });
        }

        /// <summary>Reset the idle counter and re-evaluate the sync stage. No-op when already zero.</summary>
        private void ResetNewEmailCount()
        {
            // The sync state's unread count is cleared on every call, including when the local
            // counter is already zero. Only the stage recompute is skipped.
            _syncState.ClearUnreadNewEmails();
            if (NewEmailCountSinceIdle == 0) return;
            NewEmailCountSinceIdle = 0;
            RecomputeSyncStage();
        }

        /// <summary>Every distinct label on the account's cached mail, sorted
        /// for display — the completion source for the label field. Scans
        /// the first list window of the account's mail.</summary>
        public async Task<List<string>> LabelsForAccountAsync(string account)
        {
            // Only the first ListWindowSize messages are scanned, so labels that appear only on
            // older mail are not offered.
            var emails = await _emailRepo.GetEmailsAsync(account, null, 0, ListWindowSize);
            // Labels are trimmed, and blank labels are dropped. Labels differing only by case
            // collapse into one entry; which spelling survives depends on the order of the mail.
            return emails
                .SelectMany(e => e.LabelList)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Add or remove one label on a row; rows that are not emails are ignored.</summary>
        public Task ApplyLabelAsync(IMailRow? row, string label, bool add)
            => row is EmailEntity email ? ApplyLabelAsync(email, label, add) : Task.CompletedTask;

        /// <summary>
        /// A null email is passed through to ApplyLabelsAsync as a one-element list.
        /// </summary>
        public Task ApplyLabelAsync(EmailEntity? email, string label, bool add)
            => ApplyLabelsAsync([email], label, add);
    }
}
