/*
 * View model for the reading pane, tracking the main list's focused mail. Resolve picks the focus
 * from the main selection, a pending neighbor or the first mail. It is re-run on selection and
 * count changes, list changes and reload swaps. When the selected mail is removed, selection moves
 * to the mail that takes its place. Missing bodies are loaded for the focus and prefetched for up
 * to two neighbors each side, with one pending load per mail key. Derived flags decide which
 * summary, overview or history card shows, and are raised by the Notify helpers. It also handles
 * unsubscribe with confirmation, card folds, page key and scroll relays, and sanitized logging of
 * page bridge messages. Detach removes every handler the constructor adds and cancels the retry
 * loops.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.AiProposal.Transport;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Models;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.MainUI.EmailDetail {
    public sealed partial class EmailDetailViewModel : ObservableObject {
        /// <summary>
        /// Names the three foldable cards. ParseCardFold maps page tokens onto them.
        /// </summary>
        public enum CardFold { Summary, Overview, History }

        readonly MainUIViewModel _main;
        readonly AiRequestManager? _aiRequests;
        readonly LanreraColorStore _colorStore = LanreraColorStore.Shared;
        /// <summary>
        /// Mail keys already planned for prefetch or found loaded. Keys are only ever added, so
        /// each mail is prefetched at most once per view model.
        /// </summary>
        readonly HashSet<string> _prefetchedKeys = new(StringComparer.Ordinal);

        /// <summary>
        /// 포커스 위아래 2칸까지 미리 받는다.
        /// </summary>
        public static readonly int[] PrefetchOffsets = { -1, 1, -2, 2 };
        /// <summary>
        /// Pending body loads by mail key. A second request for the same mail gets the same task
        /// until LoadBodyCoreAsync removes the entry.
        /// </summary>
        readonly Dictionary<string, Task<bool>> _bodyLoads = new(StringComparer.Ordinal);

        /// <summary>
        /// Ids the user has retried. This backs RetryUsedForFocus and is not cleared when the focus
        /// changes.
        /// </summary>
        readonly HashSet<string> _uiRetriedIds = new(StringComparer.Ordinal);

        public ObservableCollection<ThreadRowViewModel> Rows { get; } = new ObservableCollection<ThreadRowViewModel>();

        public ObservableCollection<ThreadHistoryEntry> ThreadEntries { get; } = new ObservableCollection<ThreadHistoryEntry>();

        [ObservableProperty]
        EmailEntity? _focusEmail;

        [ObservableProperty]
        string _mailboxName = string.Empty;

        [ObservableProperty]
        int _threadCount;

        [ObservableProperty]
        string _searchQuery = string.Empty;

        [ObservableProperty]
        string _summaryMain = string.Empty;

        [ObservableProperty]
        string? _summaryStatus;

        public ObservableCollection<string> SummaryDetails { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Per-language AI entry snapshots by mail key, filled by LoadAiEntriesAsync and cleared
        /// wholesale past AiEntriesCacheLimit.
        /// </summary>
        readonly Dictionary<string, AiEntriesSnapshot> _aiEntries = new(StringComparer.Ordinal);

        [ObservableProperty]
        bool _summaryDetailsExpanded = true;
        /// <summary>
        /// Ids explicitly marked as waiting for a summary. RequestSummary and RetryFocusSummary add
        /// to it. Summary arrival, a watchdog give-up and the 45-second clear loop remove from it.
        /// </summary>
        readonly HashSet<string> _inflightMailIds = new(StringComparer.Ordinal);

        // MARK: - Overview (대화 개요 카드)

        [ObservableProperty]
        string _overviewMain = string.Empty;
        public ObservableCollection<string> OverviewDetails { get; } = new ObservableCollection<string>();

        [ObservableProperty]
        bool _isOverviewExpanded = true;

        [ObservableProperty]
        bool _isHistoryExpanded = true;

        // MARK: - Search & load-resolution attributes

        [ObservableProperty]
        bool _isRetrying;

        public AttachmentWorkGate AttachmentWork { get; } = new();

        [ObservableProperty]
        bool _retryAvailable;

        // Last notified values; PropertyChanged is raised only when they change.
        private bool? _notifiedHasMissingHistoryLines;
        private bool? _notifiedShowRetryButton;
        private bool? _notifiedShowFocusRetryButton;

        /// <summary>
        /// 이 메일에서 [재시도]를 쓴 상태인가.
        /// 같은 메일을 새로 펼쳐도 다시 쓰지 않는다.
        /// </summary>
        public bool RetryUsedForFocus {
            // Read fresh each time from the focus id, so it has to be re-notified after the focus
            // changes or _uiRetriedIds grows.
            get {
                var id = FocusEmail?.Id;
                return id is { Length: > 0 } && _uiRetriedIds.Contains(id);
            }
        }

        CancellationTokenSource? _retryClearCts;
        CancellationTokenSource? _retryWatchdogCts;
        string? _retryWatchdogKey;           // 무장된 요청 묶음(대상 id·종류) — 재계산 시 같으면 무장을 유지
        /// <summary>
        /// Seconds the watchdog waits between checks of whether its target is stuck.
        /// </summary>
        const int StuckRetryDelaySeconds = 60;
        /// <summary>
        /// Automatic re-requests allowed before the watchdog gives up.
        /// </summary>
        const int MaxAutoRetries = 3;

        /// <summary>
        /// Id of the neighbor chosen after the selected mail was removed. Resolve falls back to it
        /// while the main selection is null.
        /// </summary>
        string? _pendingNeighborId;

        /// <summary>
        /// Once the cached count plus a new batch would exceed this, the cache is emptied first.
        /// </summary>
        const int AiEntriesCacheLimit = 256;
        /// <summary>
        /// Incremented for each AI entry fetch. Only the fetch holding the latest value may write
        /// its results.
        /// </summary>
        int _aiEntriesGeneration;
        readonly LocalizationManager? _languageManager;
        /// <summary>
        /// Focus key of the last RebuildThread, used to decide whether row fold state carries over.
        /// </summary>
        string? _rowStateFocusKey;
        /// <summary>
        /// Focus key last seen by OnFocusEmailChanged. Only a different key resets the card folds
        /// and the reading selection.
        /// </summary>
        string? _selectionFocusKey;

        public EmailDetailViewModel(MainUIViewModel main, AiRequestManager? aiRequests = null) {
            _main = main;
            // An explicitly passed manager wins. Otherwise one is taken from the app service
            // provider, and it may stay null, which every use guards.
            _aiRequests = aiRequests ?? AppServices.Provider?.GetService<AiRequestManager>();

            ToggleExpandCommand = new RelayCommand<ThreadRowViewModel>(ToggleExpand);
            ToggleFlagCommand = new AsyncRelayCommand<ThreadRowViewModel>(ToggleFlagAsync);
            ToggleSummaryDetailsCommand = new RelayCommand(() => SummaryDetailsExpanded = !SummaryDetailsExpanded);
            ToggleOverviewCommand = new RelayCommand(() => IsOverviewExpanded = !IsOverviewExpanded);
            ToggleHistoryCommand = new RelayCommand(() => IsHistoryExpanded = !IsHistoryExpanded);
            // Both summary commands wait for AI mail consent before doing anything.
            RequestSummaryCommand = new RelayCommand(() => ConsentPrompt.Run(ConsentItem.AiMail, RequestSummary));
            RetryThreadSummaryCommand = new RelayCommand(() => ConsentPrompt.Run(ConsentItem.AiMail, () => RetryThreadSummary()));
            ReplyCommand = new RelayCommand<ThreadRowViewModel>(r => Compose(r, ComposeMode.Reply));
            ReplyAllCommand = new RelayCommand<ThreadRowViewModel>(r => Compose(r, ComposeMode.ReplyAll));
            ForwardCommand = new RelayCommand<ThreadRowViewModel>(r => Compose(r, ComposeMode.Forward));
            // Whether the command can run follows HasUnsubscribe. OnFocusEmailChanged and a
            // confirmed unsubscribe re-raise it.
            UnsubscribeCommand = new AsyncRelayCommand(PerformUnsubscribeAsync, () => HasUnsubscribe);

            SearchQuery = _main.SearchText;
            if (_aiRequests != null) {
                _aiRequests.RequestsUpdated += OnRequestsUpdated;
            }
            _colorStore.ColorsChanged += OnColorsChanged;
            _main.PropertyChanged += OnMainPropertyChanged;
            _main.Emails.CollectionChanged += OnMainEmailsChanged;
            _main.ReloadSwapSettled += OnReloadSwapSettled;
            _main.ReadingPaneScrollRequested += RequestScroll;
            _languageManager = Loc.Manager;
            if (_languageManager != null) {
                _languageManager.LanguageDidChange += OnLanguageDidChange;
            }
            // Runs last, after every handler is attached, to pick the initial focus.
            Resolve();
        }

        void OnReloadSwapSettled() => Resolve();

        /// <summary>
        /// Retargeting comes first, because it may set a new main selection. When a selection
        /// exists, Resolve also runs from its change notification, so this returns.
        /// </summary>
        void OnMainEmailsChanged(object? sender, NotifyCollectionChangedEventArgs e) {
            RetargetSelectionForRemovedRows(e);
            if (_main.SelectedEmail != null) return;
            // A focus still present in the list is left alone. Only a vanished focus with no
            // selection falls back to selecting the first mail.
            if (FocusEmail != null && _main.Emails.Contains(FocusEmail)) return;
            _main.SelectFirstIfNothingSelected();
            Resolve();
        }

        // 선택된 메일이 목록에서 빠지면 그 자리의 이웃으로 선택을 옮긴다.
        void RetargetSelectionForRemovedRows(NotifyCollectionChangedEventArgs e) {
            // A reset drops any pending neighbor. Unless the main list is restoring its selection,
            // it clears a selection no longer in the list, matched by reference or id.
            if (e.Action == NotifyCollectionChangedAction.Reset) {
                _pendingNeighborId = null;
                if (_main.IsRestoringSelection) return;
                var cleared = _main.SelectedEmail;
                if (cleared != null && !_main.Emails.Any(x => IsSameMail(x, cleared))) {
                    _main.SelectedEmail = null;
                }
                return;
            }
            // Only removals and replacements can take the selected mail away. Additions and moves
            // are ignored.
            if (e.Action is not (NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace)) return;
            if (e.OldItems == null) return;
            if (_main.IsRestoringSelection) return;

            var sel = _main.SelectedEmail;
            if (sel == null) return;

            // If a copy with the same id is still in the list, nothing changes. Otherwise the mail
            // now at the removed index is selected. Example: from a, b, c, d, removing c at index
            // 2 selects d, and removing d at index 3 selects c, the new last mail.
            foreach (var item in e.OldItems) {
                if (item is EmailEntity removed && IsSameMail(removed, sel)) {
                    if (_main.Emails.Any(x => IsSameMail(x, sel))) return;
                    var neighbor = NeighborAfterRemoval(e.OldStartingIndex);
                    _pendingNeighborId = neighbor?.Id;
                    _main.SelectedEmail = neighbor;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null for an empty list or an unknown index. An index past the end clamps to the
        /// last mail.
        /// </summary>
        EmailEntity? NeighborAfterRemoval(int removedIndex) {
            var list = _main.Emails;
            if (list.Count == 0 || removedIndex < 0) return null;
            return list[removedIndex < list.Count ? removedIndex : list.Count - 1];
        }

        /// <summary>
        /// Mails with empty ids match only by reference.
        /// </summary>
        static bool IsSameMail(EmailEntity? a, EmailEntity? b) {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return true;
            return a.Id is { Length: > 0 } && string.Equals(a.Id, b.Id, StringComparison.Ordinal);
        }

        /// <summary>
        /// Manager updates only re-raise the in-flight flags, on the UI thread.
        /// </summary>
        void OnRequestsUpdated() => UiThread.RunOrPost(() => NotifyInflightState());

        void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e) {
            // "DisplayedCount" is matched by its string name, since it is compared as a literal
            // rather than through nameof.
            if (e.PropertyName is nameof(MainUIViewModel.SelectedEmail) or "DisplayedCount") {
                Resolve();
                return;
            }
            if (e.PropertyName == nameof(MainUIViewModel.SearchText)) {
                SearchQuery = _main.SearchText;
                return;
            }
            // A change of the main reading selection key is forwarded so views can redraw card
            // highlights.
            if (e.PropertyName == "ReadingSelectedMailKey") {
                CardSelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Looks the neighbor up by id, so a reloaded copy of the mail still resolves.
        /// </summary>
        EmailEntity? PendingNeighbor() {
            var id = _pendingNeighborId;
            if (id is not { Length: > 0 }) return null;
            return _main.Emails.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
        }

        void Resolve() {
            // 리로드 교체 중에는 같은 id의 새 사본으로만 갈아탄다.
            if (_main.IsReloadSwapping && FocusEmail is { } held && held.Id is { Length: > 0 } heldId) {
                // While a reload swap is under way, the focus moves only to the new instance with
                // the same id. If none has arrived yet, the old instance stays.
                var match = _main.Emails.FirstOrDefault(x => string.Equals(x.Id, heldId, StringComparison.Ordinal));
                if (match == null || ReferenceEquals(match, held)) return;
                FocusEmail = match;
                return;
            }

            // Priority: the main selection, then a pending neighbor, then the first mail in the
            // list.
            var next = _main.SelectedEmail ?? PendingNeighbor() ?? _main.Emails.FirstOrDefault();
            // The pending neighbor is forgotten once the focus lands on a different mail.
            if (next != null && !string.Equals(next.Id, _pendingNeighborId, StringComparison.Ordinal)) {
                _pendingNeighborId = null;
            }
            // Assigning the same instance would raise no change, so the thread is rebuilt directly
            // to pick up list changes.
            if (ReferenceEquals(next, FocusEmail)) {
                RebuildThread();
                return;
            }
            FocusEmail = next;
        }

        public event Action<bool>? FocusWillChange;

        /// <summary>
        /// Finds the focus by id, then steps by the offset. It returns null if the focus is not
        /// listed or the target falls outside the list.
        /// </summary>
        public EmailEntity? NeighborFocus(int offset) {
            var focus = FocusEmail;
            if (focus == null) return null;
            var list = _main.Emails;
            var idx = -1;
            for (var i = 0; i < list.Count; i++) {
                if (list[i].Id == focus.Id) { idx = i; break; }
            }
            if (idx < 0) return null;
            var target = idx + offset;
            if (target < 0 || target >= list.Count) return null;
            return list[target];
        }

        public event Action? FocusBodyArrived;

        /// <summary>
        /// Visits the offsets in order -1, 1, -2, 2. It skips indices outside the list, empty keys
        /// and keys already recorded. Mails whose body is already loaded are recorded but not
        /// returned. Mails without an id are skipped without recording, so they are reconsidered
        /// later. Example: focus at 0 in a list of five returns indices 1 and 2.
        /// </summary>
        public static List<int> PlanNeighborPrefetch(IReadOnlyList<EmailEntity> list, int focusIndex, ISet<string> prefetched) {
            var indices = new List<int>(4);
            if (focusIndex < 0 || focusIndex >= list.Count) { return indices; }
            foreach (var offset in PrefetchOffsets) {
                var n = focusIndex + offset;
                if (n < 0 || n >= list.Count) { continue; }
                var mail = list[n];
                var mailKey = MainUIViewModel.MailKey(mail);
                if (mailKey.Length == 0 || prefetched.Contains(mailKey)) { continue; }
                // Recording an already-loaded mail stops it being checked again on later focus
                // changes.
                if (!EmailBodyEntity.NeedsBodyLoad(mail.Body)) {
                    prefetched.Add(mailKey);
                    continue;
                }
                if (string.IsNullOrEmpty(mail.Id)) { continue; }
                prefetched.Add(mailKey);
                indices.Add(n);
            }
            return indices;
        }

        // 포커스가 바뀔 때마다 이웃 본문을 백그라운드로 당겨 온다.
        void PrefetchNeighbors() {
            // The focus index is found by mail key here, while NeighborFocus matches on id.
            var focus = FocusEmail;
            if (focus == null) { return; }
            var list = _main.Emails;
            var focusKey = MainUIViewModel.MailKey(focus);
            var focusIndex = -1;
            for (var i = 0; i < list.Count; i++) {
                if (string.Equals(MainUIViewModel.MailKey(list[i]), focusKey, StringComparison.Ordinal)) { focusIndex = i; break; }
            }
            if (focusIndex < 0) { return; }
            var indices = PlanNeighborPrefetch(list, focusIndex, _prefetchedKeys);
            foreach (var index in indices) {
                var mail = list[index];
                var account = AccountFor(mail);
                if (account.Length != 0) {
                    // The returned task is not awaited. A failed load is logged inside
                    // LoadBodyCoreAsync.
                    LoadBodyAsync(mail, account);
                }
            }
        }

        // 포커스 본문이 없으면 라이브로 당겨 온다.
        void EnsureFocusBody() {
            // Does nothing without an id, a missing body or a known account.
            var focus = FocusEmail;
            if (focus == null || string.IsNullOrEmpty(focus.Id)) { return; }
            if (!EmailBodyEntity.NeedsBodyLoad(focus.Body)) { return; }

            var account = AccountFor(focus);
            if (account.Length == 0) { return; }

            LoadBodyAsync(focus, account);
        }

        /// <summary>
        /// Resolves to false immediately when the body is already present. The row's own account is
        /// tried before AccountFor.
        /// </summary>
        public Task<bool> EnsureBodyLoadedAsync(ThreadRowViewModel row) {
            if (!EmailBodyEntity.NeedsBodyLoad(row.Email.Body)) return Task.FromResult(false);

            var account = string.IsNullOrEmpty(row.AccountEmail) ? AccountFor(row.Email) : row.AccountEmail;
            return account.Length != 0 ? LoadBodyAsync(row.Email, account) : Task.FromResult(false);
        }

        /// <summary>
        /// An empty mail key means no load. A key already loading returns the pending task instead
        /// of starting another.
        /// </summary>
        Task<bool> LoadBodyAsync(EmailEntity mail, string account) {
            var key = MainUIViewModel.MailKey(mail);
            if (key.Length == 0) return Task.FromResult(false);
            // 같은 메일을 펼쳤다 접었다 반복해도 요청은 하나 — 끝나면 지우니 다시 걸 수 있다.
            if (_bodyLoads.TryGetValue(key, out var loading)) return loading;

            var load = LoadBodyCoreAsync(mail, account, key);
            // Only a still-running task is stored, so the map holds pending loads and a later call
            // can start fresh.
            if (!load.IsCompleted) _bodyLoads[key] = load;
            return load;
        }

        /// <summary>
        /// A failed hydrate is logged and reported to the parse sensor, and the result stays false.
        /// The UI step still runs, so the map entry is always cleared.
        /// </summary>
        async Task<bool> LoadBodyCoreAsync(EmailEntity mail, string account, string key) {
            var merged = false;
            try {
                merged = await MailAttachments.HydrateBodyOffThreadAsync(account, mail);
            }
            catch (Exception ex) {
                Serilog.Log.Warning(ex, "[리딩펜/본문] 조회 실패 mail={Mail}", LogPrivacy.MailTag(mail.Id));
                AppStatus.Sensors.EmailParseSensor.FetchDetailFailed(mail.Id, account);
            }
            RunOnUi(() => {
                _bodyLoads.Remove(key);

                var focus = FocusEmail;
                // Only a load for the current focus key can signal. Loads for neighbors or for
                // mails the user moved away from stop here.
                if (focus == null || !string.Equals(MainUIViewModel.MailKey(focus), key, StringComparison.Ordinal)) {
                    return;
                }

                // 로드 중에 포커스 사본이 바뀌었고 그 사본에 본문이 없으면 다시 당겨 온다.
                if (!ReferenceEquals(focus, mail) && EmailBodyEntity.NeedsBodyLoad(focus.Body)) {
                    EnsureFocusBody();
                    return;
                }

                // 본문이 실제로 들어왔을 때만 신호한다.
                if (merged || !EmailBodyEntity.NeedsBodyLoad(focus.Body)) {
                    Serilog.Log.Debug("[리딩펜/본문] 포커스 본문 도착 mail={Mail}", focus.Id);
                    FocusBodyArrived?.Invoke();
                }
            });
            return merged;
        }

        /// <summary>
        /// The mail's own account first, then the navigator's selection, otherwise empty. Callers
        /// treat empty as no load.
        /// </summary>
        string AccountFor(EmailEntity mail) =>
            !string.IsNullOrEmpty(mail.AccountEmail) ? mail.AccountEmail! : _main.Navigator.SelectedEmailAccount ?? string.Empty;

        /// <summary>
        /// A thread means more than one sibling, so a lone mail has ThreadCount 1 and no thread.
        /// </summary>
        public bool HasThread => ThreadCount > 1;

        // MARK: - Derived states

        /// <summary>
        /// 현재 포커스 메일에 대해 요청이 진행 중인 상태인가.
        /// </summary>
        public bool IsCurrentInflight {
            // With no explicit mark, a mail still counts as in flight while the manager reports it
            // pending and no summary is shown.
            get {
                var c = FocusEmail?.Id;
                if (string.IsNullOrEmpty(c)) {
                    return false;
                }
                // _inflightMailIds는 명시적인 "진행 중" 표시다.
                if (_inflightMailIds.Contains(c)) {
                    return true;
                }
                // 명시 표시가 없어도 매니저 대기 목록에 있고 요약이 아직 없으면 진행 중으로 본다.
                return _aiRequests?.IsRequestPending(c) == true && !HasSummary;
            }
        }

        /// <summary>
        /// Only these two exact status strings count as failures. Any other status, including null,
        /// is neither.
        /// </summary>
        public bool SummaryFailedPermanent => SummaryStatus == "too_short";

        public bool SummaryFailedTransient => SummaryStatus == "llm_parse_failed";

        public bool SummaryFailed => SummaryFailedPermanent || SummaryFailedTransient;

        /// <summary>
        /// A transient failure hides the summary text even when some is present, so the failure
        /// card can show instead.
        /// </summary>
        public bool HasSummary => !SummaryFailedTransient &&
            (!string.IsNullOrEmpty(SummaryMain) || SummaryDetails.Count > 0);

        /// <summary>
        /// Redaction only matters for a summary that is shown. Each line is checked with
        /// RedactedSummary.IsRedacted.
        /// </summary>
        public bool SummaryIsRedacted =>
            HasSummary && (RedactedSummary.IsRedacted(SummaryMain) || SummaryDetails.Any(RedactedSummary.IsRedacted));

        public bool OverviewIsRedacted =>
            RedactedSummary.IsRedacted(OverviewMain) || OverviewDetails.Any(RedactedSummary.IsRedacted);

        /// <summary>
        /// Offered only when the body is loaded, and only where the single-mail retry is still
        /// available.
        /// </summary>
        public bool ShowRedactedRetryButton =>
            SummaryIsRedacted && ShowFocusRetryButton && FocusEmail is { } m
            && !EmailBodyEntity.NeedsBodyLoad(m.Body);

        public string RedactedNotice => Loc.L("reading.summaryRedactedNotice");
        public string RedactedRetryLabel => Loc.L("reading.summaryRedactedRetry");

        // 상호배타 — 로딩 ⊕ 요약본 ⊕ 실패(OR) ⊕ [요청]
        public bool ShowSummaryLoadingCard => !HasThread && !HasSummary && IsCurrentInflight;
        /// <summary>
        /// In a thread, these single-mail cards are all hidden and the history cards take over.
        /// </summary>
        public bool ShowSummaryCard => !HasThread && HasSummary && !SummaryFailed;
        public bool ShowSummaryFailureCard => !HasThread && SummaryFailed && !IsCurrentInflight;
        /// <summary>
        /// This flag has no thread check, so the request button can also show in a thread with no
        /// summary, no failure and no pending request.
        /// </summary>
        public bool ShowRequestSummaryButton => !HasSummary && !SummaryFailed && !IsCurrentInflight;

        public bool HasOverview => !string.IsNullOrEmpty(OverviewMain) || OverviewDetails.Count > 0;

        /// <summary>대화 행 중 역사줄이 덜 온 것이 있는가.</summary>
        public bool HasMissingHistoryLines => ThreadEntries.Any(e => string.IsNullOrEmpty(e.HistoryLine));

        /// <summary>[재시도]는 워치독이 포기한 뒤에만 노출.</summary>
        public bool ShowRetryButton => RetryAvailable && HasMissingHistoryLines && !RetryUsedForFocus;

        /// <summary>
        /// Each flag is raised only when it differs from the last value sent. The first call always
        /// raises, because the stored values start as null.
        /// </summary>
        void NotifyRetryGates() {
            var hasMissingHistoryLinesNow = HasMissingHistoryLines;
            if (_notifiedHasMissingHistoryLines != hasMissingHistoryLinesNow) {
                _notifiedHasMissingHistoryLines = hasMissingHistoryLinesNow;
                OnPropertyChanged(nameof(HasMissingHistoryLines));
            }

            var showRetryButtonNow = ShowRetryButton;
            if (_notifiedShowRetryButton != showRetryButtonNow) {
                _notifiedShowRetryButton = showRetryButtonNow;
                OnPropertyChanged(nameof(ShowRetryButton));
            }

            var showFocusRetryButtonNow = ShowFocusRetryButton;
            if (_notifiedShowFocusRetryButton != showFocusRetryButtonNow) {
                _notifiedShowFocusRetryButton = showFocusRetryButtonNow;
                OnPropertyChanged(nameof(ShowFocusRetryButton));
            }
        }

        /// <summary>
        /// The single-mail retry needs a focus with an id and an unused retry budget, and is never
        /// offered in a thread.
        /// </summary>
        public bool ShowFocusRetryButton => !HasThread && FocusEmail is { Id.Length: > 0 } && !RetryUsedForFocus;

        /// <summary>
        /// Example: a thread with an overview shows the history card only once nothing is in flight
        /// and no retry is running. Until then the loading card shows.
        /// </summary>
        public bool ShowThreadHistoryCard => HasThread && HasOverview && !IsThreadLoading;
        public bool ShowThreadHistoryLoadingCard => HasThread && IsThreadLoading;

        /// <summary>
        /// Thread loading covers both a pending request for the focus and a running manual or
        /// watchdog retry.
        /// </summary>
        bool IsThreadLoading => IsCurrentInflight || IsRetrying;

        public bool HasFocus => FocusEmail != null;

        public string FocusKey => FocusEmail != null ? MainUIViewModel.MailKey(FocusEmail) : string.Empty;

        // 본문·첨부 표시 상태가 바뀌는 시점을 잡는 신호.
        public string FocusBodyStateSignature =>
            FocusEmail is { } m
                ? (EmailBodyEntity.NeedsBodyLoad(m.Body)
                    ? "loading"
                    : m.BodySignature + "|a" + (m.Body?.Attachments?.Count ?? 0).ToString(CultureInfo.InvariantCulture))
                : "none";

        /// <summary>
        /// Uses the same subject rules as ReadingPaneDisplaySubject.
        /// </summary>
        public string FocusedSubject => FocusEmail is { } m ? ReadingPaneDisplaySubject(m) : string.Empty;

        /// <summary>
        /// Only the first three labels are shown.
        /// </summary>
        public IReadOnlyList<string> Labels =>
            FocusEmail is { } m ? m.LabelList.Take(3).ToList() : Array.Empty<string>();

        public bool HasLabel => FocusEmail is { } m && m.LabelList.Count > 0;

        /// <summary>
        /// Takes the colour of the focus mail's first label for its account. Null, meaning no
        /// focus, label or account, makes the capsule fall back to theme brushes.
        /// </summary>
        uint? LabelTint {
            get {
                if (FocusEmail is not { } m) return null;
                var label = m.LabelList.FirstOrDefault();
                if (string.IsNullOrEmpty(label)) return null;

                var account = string.IsNullOrEmpty(m.AccountEmail)
                    ? _main.Navigator.SelectedEmailAccount ?? string.Empty
                    : m.AccountEmail!;
                if (string.IsNullOrEmpty(account)) return null;

                return _colorStore.MailLabelColor(account, label);
            }
        }

        public string? LabelTintHex => LabelTint is { } tint ? LanreraColorStore.HexFromColor(tint) : null;
        public uint MailboxCapsuleForeground => LabelTint ?? SystemBrush("LanreraTextSecondaryBrush");
        /// <summary>
        /// With a label colour, the background is that colour at 0.14 alpha. Otherwise it is the
        /// tonal theme brush.
        /// </summary>
        public uint MailboxCapsuleBackground => LabelTint is { } tint ? ArgbColor.WithAlpha(tint, 0.14) : SystemBrush("LanreraPrimaryTonalBrush");

        static uint SystemBrush(string key) => ThemeTokens.Color(key, 0xFFFFFF);

        public string AiSummaryLabel => Loc.L("detail.aiSummary");
        public string OverviewLabel => Loc.L("reading.overview");
        public string HistoryLabel => Loc.L("reading.history");
        public string RetryLabel => Loc.L("common.retry");
        public string GeneratingLabel => Loc.L("reading.generating");
        public string RequestSummaryHelp => Loc.L("reading.requestSummaryHelp");
        public string RetryHelp => Loc.L("reading.retryHelp");
        public string QuickTipsHelp => Loc.L("info.quickTips");
        /// <summary>
        /// Both texts are formatted with ThreadCount, so they are re-raised from
        /// OnThreadCountChanged.
        /// </summary>
        public string ThreadCountText => Loc.L("reading.threadCount", ThreadCount);
        public string HistoryCountText => Loc.L("reading.historyCount", ThreadCount);

        // MARK: - Commands

        public IRelayCommand<ThreadRowViewModel> ToggleExpandCommand { get; }
        public IAsyncRelayCommand<ThreadRowViewModel> ToggleFlagCommand { get; }
        public IRelayCommand ToggleSummaryDetailsCommand { get; }
        public IRelayCommand ToggleOverviewCommand { get; }
        public IRelayCommand ToggleHistoryCommand { get; }
        public IRelayCommand RequestSummaryCommand { get; }
        public IRelayCommand RetryThreadSummaryCommand { get; }
        public IRelayCommand<ThreadRowViewModel> ReplyCommand { get; }
        public IRelayCommand<ThreadRowViewModel> ReplyAllCommand { get; }
        public IRelayCommand<ThreadRowViewModel> ForwardCommand { get; }
        public IAsyncRelayCommand UnsubscribeCommand { get; }

        // MARK: - Unsubscribe

        public string UnsubscribeLabel => Loc.L("unsubscribe.button");
        public string UnsubscribeHelp => Loc.L("unsubscribe.button.help");

        /// <summary>
        /// Shown only when an unsubscribe plan can be built and the sender is not suppressed in the
        /// registry for this mail's time.
        /// </summary>
        public bool HasUnsubscribe {
            get {
                if (FocusEmail is not { } email) return false;
                if (UnsubscribeService.BuildPlan(email) is null) return false;
                // The timestamp goes to the registry in Unix seconds (UTC), or null when the mail
                // has none.
                var ts = email.Timestamp?.ToUniversalTime() is { } d
                    ? (double?)new DateTimeOffset(d, TimeSpan.Zero).ToUnixTimeSeconds()
                    : null;
                return !UnsubscribedRegistry.IsSuppressed(email.Email, ts);
            }
        }

        /// <summary>
        /// The plan is rebuilt at run time, so a focus that changed since the button was enabled is
        /// judged on its own headers.
        /// </summary>
        async Task PerformUnsubscribeAsync() {
            var email = FocusEmail;
            if (email is null) {
                Serilog.Log.Information("[리딩펜/구독취소] 무동작 reason=no_focus_mail");
                return;
            }
            if (UnsubscribeService.BuildPlan(email) is not { } plan) {
                Serilog.Log.Information("[리딩펜/구독취소] 무동작 reason=no_plan(List-Unsubscribe 해석 불가) mail={Mail} account={Account}",
                    LogPrivacy.MailTag(email.Id), LogPrivacy.MaskEmails(email.AccountEmail ?? "-"));
                return;
            }

            // 확인창에 보낸 사람과 도착지를 함께 보여 준다.
            var sender = UnsubscribeSenderName(email);
            var senderEmail = email.Email;
            // Unlike HasUnsubscribe's colour lookup, the navigator's selected account is preferred
            // over the mail's own.
            var account = _main.Navigator.SelectedEmailAccount ?? email.AccountEmail ?? string.Empty;
            var message = Loc.L("unsubscribe.confirm.message", sender)
                + Environment.NewLine + Environment.NewLine + plan.Destination;
            // The destructive choice is index 0. Any other answer, including cancel, ends without
            // sending.
            var answer = UserPrompt.Ask(
                Loc.L("unsubscribe.confirm.title"), message,
                new[] {
                    new PromptChoice(Loc.L("unsubscribe.confirm.action"), PromptRole.Destructive),
                    new PromptChoice(Loc.L("common.cancel"), PromptRole.Cancel)
                },
                1);
            if (answer != 0) {
                Serilog.Log.Information("[리딩펜/구독취소] 사용자 취소 answer={Answer} mail={Mail} kind={Kind}",
                    answer, LogPrivacy.MailTag(email.Id), plan.Kind.ToString());
                return;
            }

            // The service is resolved only after confirmation. A missing registration still
            // produces the failure toast.
            var service = AppServices.Provider?.GetService(typeof(UnsubscribeService)) as UnsubscribeService;
            if (service is null) {
                Serilog.Log.Warning("[리딩펜/구독취소] 서비스 미해석(DI) — 실패 토스트 mail={Mail}", LogPrivacy.MailTag(email.Id));
                PresentUnsubscribeToast(Loc.L("unsubscribe.toast.failure"));
                return;
            }

            Serilog.Log.Information("[리딩펜/구독취소] 실행 mail={Mail} account={Account} folder={Folder} sender={Sender} kind={Kind} dest={Dest}",
                LogPrivacy.MailTag(email.Id), account.Length == 0 ? "-" : LogPrivacy.MaskEmails(account),
                email.FolderRole ?? "-", LogPrivacy.MaskEmails(senderEmail ?? "-"), plan.Kind.ToString(), UnsubscribeService.DestForLog(plan));
            var outcome = await service.PerformAsync(plan, account);
            if (outcome.Result == UnsubscribeService.UnsubResult.Failed) {
                Serilog.Log.Warning("[리딩펜/구독취소] 실패 mail={Mail} kind={Kind} reason={Reason}",
                    LogPrivacy.MailTag(email.Id), plan.Kind.ToString(), outcome.Reason ?? "-");
            } else {
                Serilog.Log.Information("[리딩펜/구독취소] 결과 {Result} mail={Mail} kind={Kind}",
                    outcome.Result.ToString(), LogPrivacy.MailTag(email.Id), plan.Kind.ToString());
            }

            // "완료"는 원격 구독 해지 확인이 아니다 — 단정하지 않는다.
            var confirmedLocally = false;
            string toast;
            // Only Unsubscribed and OpenedInBrowser count as done locally. Every other result
            // shows the failure toast and records nothing.
            switch (outcome.Result) {
                case UnsubscribeService.UnsubResult.Unsubscribed:
                    toast = Loc.L("unsubscribe.toast.success", sender);
                    confirmedLocally = true;
                    break;
                case UnsubscribeService.UnsubResult.OpenedInBrowser:
                    toast = Loc.L("unsubscribe.toast.openedInBrowser");
                    confirmedLocally = true;
                    break;
                default:
                    toast = Loc.L("unsubscribe.toast.failure");
                    break;
            }
            if (confirmedLocally) {
                // 이 보낸 사람을 구독 취소됨으로 기록한다.
                UnsubscribedRegistry.Add(senderEmail, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // The registry now suppresses this sender, so HasUnsubscribe turns false and the
                // command must re-check whether it can run.
                OnPropertyChanged(nameof(HasUnsubscribe));
                UnsubscribeCommand.NotifyCanExecuteChanged();
            }
            PresentUnsubscribeToast(toast);
        }

        /// <summary>
        /// The trimmed display name, else the trimmed address. It can be empty when both are
        /// missing.
        /// </summary>
        static string UnsubscribeSenderName(EmailEntity email) {
            var from = (email.Sender ?? "").Trim();
            return from.Length > 0 ? from : (email.Email ?? "").Trim();
        }

        static void PresentUnsubscribeToast(string message) {
            try { AppStatus.TelemetryRuntime.PresentError?.Invoke(
                new AppStatus.ErrorKit.ErrorUIPresentation(AppStatus.ErrorKit.ErrorUISurface.Toast, message)); }
            catch { /* 토스트는 비차단 — 발행 실패가 흐름을 막지 않는다 */ }
        }

        // MARK: - Reading selection

        public bool ReportsReadingSelection { get; set; }

        /// <summary>
        /// A null row is ignored. The main reading selection is updated only when this instance
        /// reports reading selection.
        /// </summary>
        public void SelectCard(ThreadRowViewModel row) {
            if (row == null) {
                return;
            }

            // 텍스트 영역을 눌렀을 때 접힌 카드도 펼친다.
            if (!row.IsExpanded) {
                row.IsExpanded = true;
            }

            // 표시 중인 카드가 실제 선택 메일임을 보장한다.
            if (ReportsReadingSelection) {
                _main.SelectReadingPaneMail(row.Email);
            }
        }

        /// <summary>
        /// Only these exact lowercase tokens map to a card. Anything else is null.
        /// </summary>
        public static CardFold? ParseCardFold(string part) => part switch {
            "summary" => CardFold.Summary,
            "overview" => CardFold.Overview,
            "history" => CardFold.History,
            _ => null
        };

        /// <summary>
        /// Unknown parts are logged through PageToken and rejected with false.
        /// </summary>
        public bool SetCardFold(string part, bool open) {
            switch (ParseCardFold(part)) {
                case CardFold.Summary: SummaryDetailsExpanded = open; return true;
                case CardFold.Overview: IsOverviewExpanded = open; return true;
                case CardFold.History: IsHistoryExpanded = open; return true;
            }
            Serilog.Log.Debug("[리딩펜/접기] 모르는 자리 — 버림 part={Part}", PageToken(part));
            return false;
        }

        /// <summary>
        /// Called when the focus moves to a different mail key, so every card opens expanded again.
        /// </summary>
        void ResetCardFolds() {
            SummaryDetailsExpanded = true;
            IsOverviewExpanded = true;
            IsHistoryExpanded = true;
        }

        /// <summary>
        /// A null row is never selected.
        /// </summary>
        public bool IsCardSelected(ThreadRowViewModel row) => row != null && _main.IsReadingSelected(row.Email);

        public event Action? CardSelectionChanged;
        public event Action<ThreadRowViewModel>? RowFlagChanged;

        /// <summary>
        /// Row mails are watched so flag changes from elsewhere reach the cards. UnhookRowEmails
        /// must run before Rows is replaced.
        /// </summary>
        void HookRowEmails() {
            foreach (var row in Rows) row.Email.PropertyChanged += OnRowEmailPropertyChanged;
        }

        void UnhookRowEmails() {
            foreach (var row in Rows) row.Email.PropertyChanged -= OnRowEmailPropertyChanged;
        }

        /// <summary>
        /// Reacts only to IsFlagged. Every row holding that exact instance is refreshed, on the UI
        /// thread.
        /// </summary>
        void OnRowEmailPropertyChanged(object? sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != nameof(EmailEntity.IsFlagged) || sender is not EmailEntity mail) {
                return;
            }

            RunOnUi(() => {
                foreach (var row in Rows) {
                    if (ReferenceEquals(row.Email, mail)) {
                        row.NotifyFlagChanged();
                        RowFlagChanged?.Invoke(row);
                    }
                }
            });
        }

        public event Action<ReadingPageKey, bool>? PageKeyPressed;

        /// <summary>페이지에 들어왔을 때.</summary>
        public event Action? PageEntered;

        /// <summary>페이지를 벗어날 때 — Tab·shift+Tab으로 다른 구역으로.</summary>
        public event Action? PageLeft;

        /// <summary>리딩펜 스크롤 신호.</summary>
        public event Action<int>? ScrollRequested;

        /// <summary>
        /// The page events and main relays below fire only when this instance reports reading
        /// selection. Otherwise the input is dropped.
        /// </summary>
        public void OnPageKey(ReadingPageKey key, bool isRepeat) {
            if (!ReportsReadingSelection) return;
            // 반복 키는 로그 없이 넘긴다.
            if (!isRepeat) Serilog.Log.Debug("[리딩펜/키] 페이지가 받은 키 → 앱 key={Key}", key);
            PageKeyPressed?.Invoke(key, isRepeat);
            _main.RelayReadingPageKey(key, isRepeat);
        }

        public void OnPageEntered() {
            if (!ReportsReadingSelection) return;
            PageEntered?.Invoke();
            _main.EnterReadingPageFromPage();
        }

        public void OnPageLeft() {
            if (!ReportsReadingSelection) return;
            PageLeft?.Invoke();
            _main.LeaveReadingPage();
        }

        /// <summary>
        /// A zero direction is ignored, and any other value is reduced to its sign. Example: -3
        /// becomes -1.
        /// </summary>
        public void RequestScroll(int dir) {
            if (!ReportsReadingSelection || dir == 0) return;
            ScrollRequested?.Invoke(dir < 0 ? -1 : 1);
        }

        /// <summary>
        /// 로그에 그대로 남기는 페이지 토큰의 최대 길이.
        /// </summary>
        const int MaxLoggedToken = 32;

        /// <summary>
        /// A JSON parse failure is logged at debug level without the exception. Other failures are
        /// logged as warnings with the exception. The message is dropped either way.
        /// </summary>
        public static void ReportPageMessageFailure(string type, string action, Exception ex) {
            // 형태가 깨진 메시지는 Debug로만 남긴다.
            if (ex is JsonException) {
                Serilog.Log.Debug("[리딩펜/브릿지] 메시지 형태 깨짐 — 버림 type={Type} action={Action} code={Code}",
                    PageToken(type), PageToken(action), ActionLog.Code(ex));
                return;
            }
            Serilog.Log.Warning(ex, "[리딩펜/브릿지] 처리 실패 type={Type} action={Action} code={Code} — 이 메시지만 버림",
                PageToken(type), PageToken(action), ActionLog.Code(ex));
        }

        // 직전과 같은 종류는 Debug, 종류가 바뀌면 상한까지 Information.
        static string? _lastUnknownPageType;
        /// <summary>
        /// Information-level entries for unknown types stop after this many for the whole process,
        /// since the counter is static.
        /// </summary>
        const int UnknownTypeInfoCap = 20;
        /// <summary>
        /// Static, so the counter and the last type are shared by every instance of this view
        /// model.
        /// </summary>
        static int _unknownPageTypeInfoCount;

        public static void ReportUnknownPageMessage(string type) {
            var t = PageToken(type);
            // Example: types A, A, B log Information, Debug, Information until 20 Information
            // entries have been written. After that, everything is Debug.
            if (!string.Equals(t, _lastUnknownPageType, StringComparison.Ordinal) && _unknownPageTypeInfoCount < UnknownTypeInfoCap) {
                _unknownPageTypeInfoCount++;
                Serilog.Log.Information("[리딩펜/브릿지] 모르는 메시지 type={Type} — 버림(직전 {Previous})", t, _lastUnknownPageType ?? "-");
            }
            else {
                Serilog.Log.Debug("[리딩펜/브릿지] 모르는 메시지 type={Type} — 버림", t);
            }
            _lastUnknownPageType = t;
        }

        /// <summary>
        /// 로그에 남기는 페이지 토큰(Type·Action). 길거나 영숫자·'_'·'-' 밖의 문자가 있으면 길이만 남긴다.
        /// </summary>
        internal static string PageToken(string? value) {
            // Null or empty is logged as "-".
            if (string.IsNullOrEmpty(value)) return "-";
            // Values longer than MaxLoggedToken, or containing any character outside ASCII
            // letters, digits, '_' and '-', are replaced by a marker that carries only their
            // length. Example: "select_row" passes, while "a b" becomes the marker with length 3.
            if (value!.Length > MaxLoggedToken) return $"(비정상 {value.Length}자)";
            foreach (var c in value) {
                var ok = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-';
                if (!ok) return $"(비정상 {value.Length}자)";
            }
            return value;
        }


        /// <summary>
        /// Exactly one row ends up focused. Other rows keep their expanded state.
        /// </summary>
        public void OnSelectThreadEmail(ThreadRowViewModel row) {
            if (row == null) {
                return;
            }

            // 명시적으로 고른 행만 포커스로 두고 펼친다.
            foreach (var other in Rows) {
                var focus = object.ReferenceEquals(other, row);
                other.IsFocused = focus;
                if (focus) other.IsExpanded = true;
            }

            // Changing the main selection is what moves FocusEmail, through Resolve.
            if (!ReferenceEquals(_main.SelectedEmail, row.Email)) {
                _main.SelectedEmail = row.Email;
            }
        }

        async Task ToggleFlagAsync(ThreadRowViewModel? row) {
            if (row == null) {
                return;
            }
            // 메인 명령을 거쳐 서버에도 반영한다.
            if (_main.ToggleFlagCommand.CanExecute(row.Email)) {
                // When the main command cannot run, the row is still re-notified below.
                await _main.ToggleFlagCommand.ExecuteAsync(row.Email);
            }

            // The detail card also mirrors Flag state; sync after ToggleFlag.
            row.NotifyFlagChanged();
        }

        // MARK: - Actions

        void RequestSummary() {
            // Ids are marked in flight before they are enqueued, so the loading card shows at
            // once. A thread requests all of its rows, and a single mail requests only itself.
            if (FocusEmail == null) {
                return;
            }
            // Account order: the navigator's selection, then the focus mail's account. A mail's
            // own account still wins per row.
            var account = _main.Navigator.SelectedEmailAccount ?? FocusEmail.AccountEmail ?? string.Empty;

            // 스레드면 묶음 전체, 아니면 포커스 단건을 요청한다.
            var targets = Rows.Count > 1 ? Rows.Select(r => r.Email) : new[] { FocusEmail };
            foreach (var e in targets) {
                if (string.IsNullOrEmpty(e.Id)) {
                    continue;
                }
                _inflightMailIds.Add(e.Id!);
                var sendAccount = string.IsNullOrEmpty(e.AccountEmail) ? account : e.AccountEmail!;
                _aiRequests?.EnqueueManualRequest(new AiRequestEmailPayload(e.Id, e.ThreadID, sendAccount));
            }
            NotifyInflightState();
            // The logged count is the whole in-flight set, which can include ids from earlier
            // requests.
            Serilog.Log.Information("[AiSummaryGate] 수동 요청 발사 mail={Id} 대상={Count}건 isThread={IsThread}", LogPrivacy.MailTag(FocusEmail.Id), _inflightMailIds.Count, Rows.Count > 1);
            // Forced, so the watchdog re-arms even when its key has not changed.
            RestartRetryWatchdog(force: true);
        }

        /// <summary>
        /// Raises every flag that depends on IsCurrentInflight, including the thread loading cards
        /// through IsThreadLoading.
        /// </summary>
        void NotifyInflightState() {
            OnPropertyChanged(nameof(IsCurrentInflight));
            OnPropertyChanged(nameof(ShowSummaryCard));
            OnPropertyChanged(nameof(ShowSummaryLoadingCard));
            OnPropertyChanged(nameof(ShowRequestSummaryButton));
            OnPropertyChanged(nameof(ShowSummaryFailureCard));
            OnPropertyChanged(nameof(ShowThreadHistoryCard));
            OnPropertyChanged(nameof(ShowThreadHistoryLoadingCard));
        }

        void ToggleExpand(ThreadRowViewModel? row) {
            if (row == null) {
                return;
            }

            row.IsExpanded = !row.IsExpanded;
        }

        /// <summary>
        /// Removes every handler the constructor attached and the row mail handlers. Cancelling the
        /// two loops stops their pending UI updates.
        /// </summary>
        public void Detach() {
            _main.PropertyChanged -= OnMainPropertyChanged;
            _main.Emails.CollectionChanged -= OnMainEmailsChanged;
            _main.ReloadSwapSettled -= OnReloadSwapSettled;
            _main.ReadingPaneScrollRequested -= RequestScroll;
            UnhookRowEmails();
            if (_aiRequests != null) {
                _aiRequests.RequestsUpdated -= OnRequestsUpdated;
            }
            _colorStore.ColorsChanged -= OnColorsChanged;
            if (_languageManager != null) {
                _languageManager.LanguageDidChange -= OnLanguageDidChange;
            }
            _retryClearCts?.Cancel();
            _retryWatchdogCts?.Cancel();
        }

        /// <summary>
        /// Without a row, the focus mail is used. The navigator's account takes precedence over the
        /// mail's own.
        /// </summary>
        void Compose(ThreadRowViewModel? row, ComposeMode mode) {
            var mail = row?.Email ?? FocusEmail;
            if (mail == null) {
                return;
            }
            var account = _main.Navigator.SelectedEmailAccount ?? mail.AccountEmail ?? string.Empty;
            ComposeRequest?.Invoke(new ComposeRequested(account, mail, mode));
        }

        public event Action<ComposeRequested>? ComposeRequest;
    }
}
