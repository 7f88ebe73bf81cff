using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Views.MainUI;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.Views.MainUI.Sidebar;
using System.Text.Json;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Views;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.ViewModels;

public partial class MainUIViewModel : ObservableObject, IDisposable, ILogoutResettable, IMailCellHost
{
    // === Dependencies & Services ===
    private readonly SessionManager _session;
    private readonly UserManager _users;
    private readonly IEmailRepository _emailRepo;
    private readonly IInboxRepository _inboxRepo;
    private readonly EmailActionService _actions;
    private readonly EmailOperationsManager _ops;
    private readonly MailBackendResolver _backends;
    private readonly MailArchiveService _mailArchive;
    private readonly IMAPSyncCoordinator _syncCoordinator;
    private readonly AiProposalBroker _proposals;
    private readonly IChangeNotifier _changes;
    private readonly EventBus _bus;
    private readonly ReadTrackingRecorder _readTracking;
    private readonly IStreamMembershipStore _streamMembers;
    private readonly PersistenceController _persistence;
    private readonly SyncStateManager _syncState;

    // Change subscription — uses IDisposable for safe subscription management
    private IDisposable _changeSub;
    private IDisposable _syncSub;
    private IDisposable _folderSyncSub;
    private IDisposable _draftFailSub;

    // === UI State Properties ===
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private bool _isSentView;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private EmailEntity _selectedEmail;
    [ObservableProperty] private EmailEntity _hoveredEmail;
    /// <summary>
    /// Which pane currently holds keyboard focus, so is the one to act on.
    /// </summary>
    [ObservableProperty] private KeyboardPane _focusedPane = KeyboardPane.Navigator;
    [ObservableProperty] private bool _isNavigatorOpen;
    private bool _navigatorWasAutoCollapsed;
    [ObservableProperty] private string _readingSelectedMailKey;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _unreadCount;
    /// <summary>
    /// Which mailbox the search runs against — this folder's cache, or every local folder.
    /// A property rather than a bare field so flipping it tears search results down (and,
    /// when a query is open, re-searches under the new scope).
    /// </summary>
    [ObservableProperty] private EmailSearchScope _searchScope = EmailSearchScope.CurrentMailbox;
    /// <summary>The fixed header label separator, between mailbox scope and count.</summary>
    internal const string ListHeaderSeparator = "  ·  ";
    /// <summary>Notice shown when a body search hit the local body-index cap.</summary>
    [ObservableProperty] private string _searchBodyNotice;
    [ObservableProperty] private bool _isShowingSearchResults;
    [ObservableProperty] private int _userColorsRevision;
    [ObservableProperty] private bool _isWorkflowEnabled;
    [ObservableProperty] private int? _selectedRecentSearchIndex;
    [ObservableProperty] private IReadOnlyList<UndoArchiveSnapshot> _lastUndoArchive;
    /// <summary>
    /// Whether the last refresh for the current folder/view failed hard, leaving the
    /// list empty by force rather than by genuinely having nothing to show — one of the
    /// list box's three mutually-exclusive states (<see cref="ShowLoadErrorState"/>).
    /// Distinct from a successful refresh of a genuinely empty result (Empty State here).
    /// </summary>
    [ObservableProperty] private bool _hasLoadError;

    /// <summary>
    /// A mail's identity across per-account local caches. A bare UID reaches two
    /// accounts and collides the selection / thread / selected-email paths — this is the
    /// namespace those paths use instead. <c>'\u0001'</c>, never shown.
    /// </summary>
    internal const char MailKeySeparator = '\u0001';

    // === Multi-Selection State ===
    private bool _isAllMailSelected;

    /// <summary>
    /// Rebuilt whenever the filtered membership changes — the count and the key index.
    /// Only the almost-selected-all guard and the bulk-result notice still count a
    /// target list; the mailbox scope's "all" never does.
    /// </summary>
    [ObservableProperty] private int _selectionRevision;
    private int _bulkDepth;
    private bool _selectionDirty;
    private const int PageSize = 50;
    /// <summary>
    /// Full filtered membership in list order, kept only while the mailbox is almost fully
    /// loaded — see <see cref="BuildSortedCache"/>.
    /// </summary>
    private List<EmailEntity> _sortedCache;
    /// <summary>
    /// How many rows the list has been asked to show — the growing window itself lives in
    /// <see cref="EmailDataModel.PageWindow"/>, the one place it must track the model.
    /// </summary>
    [ObservableProperty] private int _displayedCount;
    /// <summary>
    /// Whether rows past <see cref="DisplayedCount"/> exist in the loaded model — drives
    /// the bottom pager. Recomputed where the loaded page changes, not bound per row.
    /// </summary>
    [ObservableProperty] private bool _hasMoreEmails;
    [ObservableProperty] private bool _isInitialSyncRunning;
    [ObservableProperty] private double _syncProgress;
    [ObservableProperty] private SyncIndicatorStage _syncStage = SyncIndicatorStage.None;
    [ObservableProperty] private double _syncStageProgress;
    [ObservableProperty] private int _newEmailCountSinceIdle;
    [ObservableProperty] private bool _isComposeAccountPickerOpen;
    /// <summary>
    /// The account picker's <see cref="ComboBox.SelectedItem"/> is bound TwoWay; without
    /// an entity-backed property to receive the write-back it cannot stay nil against
    /// boxed strings and raises an unobserved binding error.
    /// </summary>
    [ObservableProperty] private string _composeAccountPickerSelection;
    /// <summary>
    /// Bumped when an Archive fold is added or dismissed, without touching the mail list
    /// — the fold lives in <see cref="ArchiveFoldState"/>, not in the rows, so it needs
    /// its own tick for the header subscriber and the <see cref="MailListHeader.OnTick"/>
    /// banner-width math.
    /// </summary>
    [ObservableProperty] private int _archiveFoldRevision;
    /// <summary>
    /// Local trash-email count rendered in the left navigation; refreshed whenever trash
    /// emails are loaded via the trash view.
    /// </summary>
    [ObservableProperty] private int _trashEmailCount;

    // === Search State ===
    /// <summary>
    /// The live query <see cref="SearchText"/> is a backing field it must clear by hand
    /// under the debounce, or a not-yet-fired search would land after the clear and pull
    /// the list back down.
    /// </summary>
    private CancellationTokenSource _searchCts;
    private const int SearchDebounceMs = 300;
    private const int MaxRecentSearches = 5;

    // === Flags ===
    private bool _initializing;

    /// <summary>Language manager for reopenemail (when event fires with new language, re-call new translation)</summary>
    private LocalizationManager _languageManager;

    /// <summary>Restart-tour single sample detached from refreshable product lists.</summary>
    private EmailEntity _tourSingleSampleEmail;

    private EmailEntity _tourActionSampleEmail;
    private const string TourDemoIdPrefix = "tour-demo-";

    // === Reload queue (UI thread only) ===
    // Replaces a bare bool guard that dropped reloads. A no-op watcher re-check used to
    // hit that guard while ReloadEmailsAsync was suspended mid-build and take the browse
    // flag down partway through, leaving GenerateEmailEntityList wedged until restart.
    // Now: run at most one build at a time; any request that lands mid-build is remembered
    // (coalesced by kind — a later full refresh absorbs an earlier fast patch) and run once
    // the in-flight build completes. _reloadGeneration lets a superseded build bow out.
    private bool _reloadRunning;
    private bool _reloadPending;
    private int _reloadGeneration;
    /// <summary>
    /// The trailing endpoint of the debounce <see cref="ScheduleReloadEmails"/>
    /// collapses onto — an <see cref="IUiTimer"/>, so it runs where the UI runs and looks
    /// dead where the UI is dead; a ThreadPool-resolved delay would keep firing reloads
    /// into a headless host that a real UI owns.
    /// </summary>
    private IUiTimer _reloadDebounce;
    private bool _pendingFastReload;
    /// <summary>
    /// True while the facade is clearing and re-adding the shared Email collection. The
    /// bulk-update mode then suppresses the per-phase generate-list flash and its
    /// stale-source / column diagnostics (which otherwise fire mid-rebuild — above all
    /// the launch reload, which resolves a second account key and would read as a
    /// backwards account switch).
    /// </summary>
    private bool _reloadSwapping;

    // --- Reload mail window + fingerprints (UI-thread only) ---
    /// <summary>Field separator for row signatures — outside any displayed text.</summary>
    private const char RowSigSep = '\u001F';
    /// <summary>
    /// What kind of request the current build serves, so the route can arm the
    /// equivalent patch as its stand-down target — the watcher full
    /// build pairs with ApplyWatcherRebuildFingerprint, a button/cache build with
    /// ApplyViewRebuildFingerprint, compose with ApplyMutationRebuildFingerprint. A races
    /// reload queued before a compose patch landed could otherwise rebuild the list with
    /// the stale projection and revert the local change.
    /// </summary>
    private string _reloadOrigin;
    /// <summary>The list holds a fixed window: branch queries → newest 500.</summary>
    private const int ListWindowSize = 500;
    /// <summary>
    /// Navigation predicate the current list window was built for — <c>Type:AccountEmail</c>.
    /// Search/NoCheck builds (window = corpus) leave this alone.
    /// </summary>
    private string _lastListScopeKey;
    /// <summary>
    /// OpenSearch.search_id of the search currently in flight — owns the client banner
    /// status from submit through <c>search.session.start</c>. Null between searches.
    /// </summary>
    private string _activeSearchId;
    /// <summary>UI clock at search submit — feeds <c>ttf_status_ms</c>.</summary>
    private DateTime? _activeSearchSubmitAt;
    /// <summary>
    /// Last finalized-query string in the session (status click / clear). Edits may put
    /// <see cref="SearchText"/> back here without arming another search.
    /// </summary>
    private string _lastLoggedQuery;
    /// <summary>
    /// CID of the search session currently rendering the lineage — set when
    /// <c>search.session.start</c> logs and copied onto opened-row attribution.
    /// </summary>
    private string _searchResultsCid;

    private GuardedJsonFile<List<string>> _recentSearchFile;

    // === Scroll Position Preservation ===
    private string _lastSelectionId;
    private bool _restoringSelection;
    /// <summary>
    /// True while <see cref="EmailHasBeenSelected"/> runs its side effects on a selection
    /// restored after a reload (<see cref="UpdateEmailEntityList"/>). A restored selection
    /// is not a user action: it must not discard a sidebar draft (it re-selects its own
    /// source mail at the end) and must not grab <see cref="FocusedPane"/> back from the
    /// sidebar. MainUIViewModel is a singleton, so without this flag any navigator-state
    /// reload (Insights refresh, restart tour) yanks the focus away mid-conversation.
    /// </summary>
    private bool _suppressSelectionSideEffects;

    // === Mark Read (debounce) ===
    private CancellationTokenSource _markReadCts;
    private const int MarkReadDelayMs = 600;

    private List<(string, string)> _arrivalPending;
    private Task _arrivalDrain;
    private Dictionary<string, long> _arrivedAt;

    /// <summary>The child VM behind the window's <c>Content</c> — the sidebar render.</summary>
    public NavigatorViewModel Navigator { get; }

    public EmailEntity ActionTargetEmail => HoveredEmail ?? SelectedEmail;

    /// <summary>
    /// The hovered row's <see cref="MailKey"/> — what the reading-pane bottom bar matches its
    /// flag / read badges on, so a dormant thread sibling's hover reads live.
    /// Null when nothing is hovered.
    /// </summary>
    public string HoveredMailKey => HoveredEmail is { } h ? NullIfEmpty(MailKey(h)) : null;

    /// <summary>
    /// True for the row the cursor is over — one test read by both the row's book badges and
    /// the reading-pane bottom bar so they move together instead of each walking the thread
    /// against its own copy of the rule.
    /// </summary>
    public bool IsHoveredRow(IMailRow row)
    {
        // A row or hovered mail with an empty key never matches. Otherwise two id-less rows would
        // both count as hovered.
        return HoveredEmail is { } h && MailKey(row) is { Length: > 0 } k
            && string.Equals(k, MailKey(h), StringComparison.Ordinal);
    }

    /// <summary>Whether the sidebar was hidden by the reading pane's auto-hide half.</summary>
    public bool NavigatorWasAutoCollapsed
    {
        get => _navigatorWasAutoCollapsed;
        set
        {
            if (_navigatorWasAutoCollapsed == value)
            {
                return;
            }

            _navigatorWasAutoCollapsed = value;
            // Only a real change persists the state. RestoreNavigatorState writes the backing
            // fields directly, so loading a saved record never writes it back.
            _navigatorState?.Save(IsNavigatorOpen, value);
        }
    }

    /// <summary>
    /// Seeds the navigator's restored state without re-writing the record it came from,
    /// so startup leaves the file alone.
    /// </summary>
    private void RestoreNavigatorState()
    {
        var saved = _navigatorState?.Load();
        if (saved is null)
        {
            return;
        }

        _navigatorWasAutoCollapsed = saved.WasAutoCollapsed;
        // This sets the backing field and skips the generated setter, so no change notification or
        // save runs during restore.
        _isNavigatorOpen = saved.IsOpen;
    }

    /// <summary>
    /// The reading-pane mail's per-account id — the part of its key after the account.
    /// Null with no selection.
    /// </summary>
    public string ReadingSelectedEmailId
    {
        get
        {
            if (ReadingSelectedMailKey is not { } k)
            {
                return null;
            }

            // Keys are built as lowercased account, separator, then id, so everything after the
            // first separator is the id. With no separator IndexOf gives -1, the slice starts at 0
            // and the whole key comes back.
            return k[(k.IndexOf(MailKeySeparator) + 1)..];
        }
    }

    /// <summary>Drives the native reading-pane selection.</summary>
    public bool IsReadingSelected(IMailRow row)
    {
        return ReadingSelectedMailKey is { } k
            && string.Equals(MailKey(row), k, StringComparison.Ordinal);
    }

    /// <summary>
    /// Moves the reading-pane selection by <paramref name="offset"/> within the selected
    /// email's thread: the focused pane is the reading pane, so
    /// an arrow there steers the open conversation rather than the mail list.
    /// </summary>
    /// <remarks>
    /// Walks the same set the reading pane renders, oldest to newest, so siblings hidden
    /// from the list (archived) are still reachable. Stops at either end of the thread.
    /// </remarks>
    public void MoveReadingPaneSelection(int offset)
    {
        // The open mail anchors the walk, not Emails.FirstOrDefault() — that is the
        // newest mail in the LIST, and the reading pane may be on a detail() selection
        // the list doesn't contain at all.
        var anchor = SelectedEmail ?? Emails.FirstOrDefault();
        if (anchor is null)
        {
            return;
        }

        var thread = ThreadSiblingsFor(anchor);
        if (thread.Count <= 1)
        {
            return;
        }

        // With no explicit reading-pane key the walk starts from the anchor mail. A key that
        // matches no sibling leaves index at 0, so the move is taken from the oldest mail.
        var currentKey = ReadingSelectedMailKey ?? MailKey(anchor);
        var index = 0;
        for (var i = 0; i < thread.Count; i++)
        {
            if (string.Equals(MailKey(thread[i]), currentKey, StringComparison.Ordinal))
            {
                index = i;
                break;
            }
        }

        // The clamp stops the walk at either end of the thread. When the target equals the current
        // index the selection stays put and no change is raised.
        var target = Math.Clamp(index + offset, 0, thread.Count - 1);
        if (target == index)
        {
            return;
        }

        // The key is written rather than SelectedEmail, so the list selection stays where it is
        // while the reading pane moves through the thread.
        ReadingSelectedMailKey = KeyOrNull(thread[target]);
    }

    /// <summary>
    /// <i>Open in workspace</i>: moves the main window onto the reading-pane mail's native
    /// detail page.
    /// </summary>
    public void OpenReadingPaneSelectionInWorkspace()
    {
        // The keyed mail wins when it can be found. Otherwise the list selection is used, so a
        // stale key still opens something.
        var mail = (ReadingSelectedMailKey is { } k ? FindMailByKey(k) : null)
            ?? SelectedEmail;
        if (mail is null)
        {
            return;
        }

        AppServices.Get<AppStateViewModel>()?.OpenEmailDetail(mail, "keyboard_reading_pane");
    }

    /// <summary>
    /// The mails of the open mail's thread, oldest → newest by timestamp — the walk the
    /// arrows use. Defensive fallback to the single focused mail when there is no thread.
    /// </summary>
    public IReadOnlyList<EmailEntity> ThreadSiblingsFor(EmailEntity focus)
    {
        // ThreadID 0 means the mail has no thread. A missing or single-member group also falls
        // back to the focused mail alone, so callers always get at least one entry.
        if (focus.ThreadID == 0 || !EmailThreads.TryGetValue(focus.ThreadID, out var group) || group.Count <= 1)
        {
            return new[] { focus };
        }

        // If the account filter leaves one mail or none, the result is the focused mail by itself,
        // never an empty list.
        return FilterThreadSiblings(group, focus) is { Count: > 1 } siblings
            ? siblings
            : (IReadOnlyList<EmailEntity>)new[] { focus };
    }

    /// <summary>
    /// Per-account scoping for reading-pane thread walks. <see cref="EmailEntity.ThreadID"/>
    /// is the loaded page's thread ordinal — 1, 2, 3 in list order — so it repeats on every
    /// page and in every account's mailbox; without the account filter the walk would
    /// ping-pong between two different mails that happen to share an ordinal.
    /// </summary>
    internal static List<EmailEntity> FilterThreadSiblings(
        IEnumerable<EmailEntity> group, EmailEntity focus)
    {
        // Without an account the filter cannot tell same-ordinal threads apart, so the walk is
        // kept to the focused mail.
        if (string.IsNullOrEmpty(focus.AccountEmail))
        {
            return new List<EmailEntity> { focus };
        }

        // Mails without a timestamp sort as DateTime.MinValue, which puts them first, as the
        // oldest.
        return group
            .Where(e => string.Equals(
                e.AccountEmail, focus.AccountEmail, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Timestamp ?? DateTime.MinValue)
            .ToList();
    }

    /// <summary>Mirrors native <see cref="ListView"/> selection into the shared detail path.</summary>
    public void SelectReadingPaneMail(IMailRow row)
    {
        ReadingSelectedMailKey = KeyOrNull(row);
    }

    /// <summary>
    /// A mail row took the click: the click is a deliberate engagement with the mail, so
    /// keyboard focus moves to the mail list, the typed-selection marker clears and the
    /// reading page is left — from here the list's own selection is what the keyboard
    /// acts on.
    /// </summary>
    public void FocusListFromRowClick()
    {
        FocusedPane = KeyboardPane.MailList;
        ReadingSelectedMailKey = null;
        IsReadingPageEntered = false;
    }

    /// <summary>Whether keyboard input has entered the reading page.</summary>
    public bool IsReadingPageEntered { get; private set; }

    /// <summary>Raised with -1 (up) or 1 (down) when the reading pane should scroll.</summary>
    public event Action<int> ReadingPaneScrollRequested;

    /// <summary>
    /// Scrolls the opened reading-pane mail one step in the direction of
    /// <paramref name="dir"/>; zero does nothing. Scrolling never writes the selection.
    /// </summary>
    public void ScrollReadingPane(int dir)
    {
        if (dir != 0)
        {
            // The step is normalized to -1 or 1, so -5 and -1 both scroll by one step and the
            // subscriber never sees a raw magnitude.
            ReadingPaneScrollRequested?.Invoke(dir < 0 ? -1 : 1);
        }
    }

    /// <summary>Concrete-view relocation bridge for reading/page-entry keys.</summary>
    public event Action<ReadingPageKey, bool> ReadingPageKeyPressed;

    public void RelayReadingPageKey(ReadingPageKey key, bool isRepeat)
        => ReadingPageKeyPressed?.Invoke(key, isRepeat);

    public void EnterReadingPageFromPage() => IsReadingPageEntered = true;

    public void LeaveReadingPage() => IsReadingPageEntered = false;

    /// <summary>List header summary for the current mail list — mailbox scope × count.</summary>
    public string ListHeaderSummary
    {
        get
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            if (IsShowingSearchResults)
            {
                return ComposeListHeaderSummary(true,
                    InsightLocalizer.L("search.results"), null, string.Empty, string.Empty,
                    TotalCount, culture);
            }

            var account = Navigator.SelectedEmailAccount;
            var allAccounts = string.IsNullOrEmpty(account)
                ? InsightLocalizer.L("insight.cross.allAccounts")
                : string.Empty;
            // The all-mail label shows only while a query is typed. With All scope but an empty
            // box, the header names the navigator's selected mailbox.
            var mailbox = SearchScope == EmailSearchScope.AllMail
                          && !string.IsNullOrWhiteSpace(SearchText)
                ? InsightLocalizer.L("search.scope.all")
                : NavigatorViewModel.InboxTypeDisplayName(Navigator.SelectedInboxType);
            return ComposeListHeaderSummary(false, string.Empty, account, allAccounts,
                mailbox, TotalCount, culture);
        }
    }

    /// <summary>Pure header string — `account(s) · mailbox · N`, or `Search results · N`.
    /// One culture builds both the number and the composition, so a German or Persian
    /// user gets grouping separators and native digits together instead of English
    /// separators glued between localized pieces.</summary>
    internal static string ComposeListHeaderSummary(
        bool showingSearchResults, string searchResultsLabel,
        string account, string allAccountsLabel, string mailboxLabel,
        int count, IFormatProvider culture)
    {
        // N0 groups thousands in the given culture. For example, 12345 gives "12,345" in en-US and
        // "12.345" in de-DE.
        var number = count.ToString("N0", culture);
        if (showingSearchResults)
        {
            return searchResultsLabel + ListHeaderSeparator + number;
        }

        // An empty account means the all-accounts view, shown as "All accounts  ·  Inbox  ·  12".
        var who = string.IsNullOrEmpty(account) ? allAccountsLabel : account;
        return who + ListHeaderSeparator + mailboxLabel + ListHeaderSeparator + number;
    }

    /// <summary>Whether the subject is among the searched fields.</summary>
    public bool SearchInSubject => SearchFields.HasFlag(EmailFilterManager.SearchFields.Subject);

    /// <summary>Whether the author is among the searched fields.</summary>
    public bool SearchInAuthor => SearchFields.HasFlag(EmailFilterManager.SearchFields.Author);

    /// <summary>Whether the body is among the searched fields.</summary>
    public bool SearchInBody => SearchFields.HasFlag(EmailFilterManager.SearchFields.Body);

    /// <summary>
    /// Flips one search field on or off; the last remaining field can't be switched off.
    /// </summary>
    public void ToggleSearchField(SearchFieldKind kind)
    {
        var field = kind switch
        {
            SearchFieldKind.Subject => EmailFilterManager.SearchFields.Subject,
            SearchFieldKind.Author => EmailFilterManager.SearchFields.Author,
            _ => EmailFilterManager.SearchFields.Body,
        };

        // XOR flips just the one bit. A result of 0 would leave no field searched, so the last
        // remaining field stays on.
        var next = SearchFields ^ field;
        if (next == 0)
        {
            return;
        }

        SearchFields = next;
    }

    /// <summary>Localized label naming the searched fields.</summary>
    public string SearchFieldsLabel
    {
        get
        {
            var fields = SearchFields;
            // The combined All value gets a single label rather than all three names listed.
            if (fields == EmailFilterManager.SearchFields.All)
            {
                return InsightLocalizer.L("search.field.all");
            }

            var parts = new List<string>();
            if (fields.HasFlag(EmailFilterManager.SearchFields.Subject))
            {
                parts.Add(InsightLocalizer.L("search.field.subject"));
            }

            if (fields.HasFlag(EmailFilterManager.SearchFields.Author))
            {
                parts.Add(InsightLocalizer.L("search.field.author"));
            }

            if (fields.HasFlag(EmailFilterManager.SearchFields.Body))
            {
                parts.Add(InsightLocalizer.L("search.field.body"));
            }

            // The "none" label only shows if SearchFields is set to 0 some other way, because
            // ToggleSearchField never produces 0.
            return parts.Count != 0
                ? string.Join(", ", parts)
                : InsightLocalizer.L("search.field.none");
        }
    }

    /// <summary>Mailbox chips show while an all-mail search is typed or its results are shown.</summary>
    public bool ShowMailboxChips =>
        SearchScope == EmailSearchScope.AllMail
        && (!string.IsNullOrWhiteSpace(SearchText) || IsShowingSearchResults);

    /// <summary>Fold a refresh outcome onto <see cref="HasLoadError"/>: only a hard
    /// failure raises it, everything else lowers it.</summary>
    internal static bool NextHasLoadError(LoadErrorEvent e) => e == LoadErrorEvent.FetchThrew;

    /// <summary>
    /// The empty frame: nothing to show, not loading and no failed refresh — a genuinely
    /// empty folder.
    /// </summary>
    internal static bool ComputeShowEmptyState(int emailCount, bool isLoading, bool hasLoadError)
        => emailCount == 0 && !isLoading && !hasLoadError;

    /// <summary>The "couldn't retrieve" frame: the last refresh failed hard, leaving
    /// the list empty by force, not by genuinely having nothing — distinct from an
    /// empty folder.</summary>
    internal static bool ComputeShowLoadErrorState(int emailCount, bool isLoading, bool hasLoadError)
        => emailCount == 0 && isLoading == false && hasLoadError;

    /// <summary>
    /// Together with ShowLoadErrorState, at most one of the two is true for a given count and
    /// flags, because they differ only in hasLoadError.
    /// </summary>
    public bool ShowEmptyState => ComputeShowEmptyState(Emails.Count, IsLoading, HasLoadError);

    public bool ShowLoadErrorState => ComputeShowLoadErrorState(Emails.Count, IsLoading, HasLoadError);

    /// <summary>
    /// The selection/identity namespace for a mail: the lowercased account plus the bare
    /// UID. Per-account local caches all converge on bare-UID paths, so a mail that
    /// reaches two accounts collided on a bare UID and merged — one tick, a second card,
    /// one thread shared across both. Prefixing the account keeps them distinct everywhere
    /// paths are built.
    /// </summary>
    public static string MailKey(IMailRow row)
    {
        var id = row?.Id;
        // A row with no id gets an empty key. Callers treat an empty key as "no identity": it is
        // never ticked, matched or stored.
        return string.IsNullOrEmpty(id)
            ? string.Empty
            : (row!.AccountEmail ?? string.Empty).ToLowerInvariant() + MailKeySeparator + id;
    }

    private static string KeyOrNull(IMailRow row) => NullIfEmpty(MailKey(row));

    /// <summary>
    /// Returns null instead of an empty string.
    /// </summary>
    private static string NullIfEmpty(string s) => s is { Length: > 0 } ? s : null;

    /// <summary>Number of mails ticked by the card checkboxes.</summary>
    public int CheckedCount => _checkedIds.Count;

    /// <summary>
    /// Whether every mail in the current filter is checked. Drives the header select-all
    /// checkbox; never counts mails that are not loaded.
    /// </summary>
    public bool IsAllMailSelected => _isAllMailSelected;

    /// <summary>Whether the row's ticked checkbox should render checked.</summary>
    public bool IsMailChecked(IMailRow row)
    {
        var key = MailKey(row);
        return key is { Length: > 0 } && _checkedIds.Contains(key);
    }

    public IRelayCommand ToggleSelectAllCommand { get; }

    /// <summary>
    /// Hover as presence, not as claim-and-clear — the mouse leaving row A must not
    /// wipe a target that moved to row B.
    /// </summary>
    public void SetHovered(IMailRow row, bool isHovering)
    {
        if (isHovering)
        {
            // A non-EmailEntity row clears the hover, because the cast gives null.
            HoveredEmail = row as EmailEntity;
        }
        else if (ReferenceEquals(HoveredEmail, row))
        {
            HoveredEmail = null;
        }
    }

    /// <summary>Ticks or un-ticks one mail's checkbox. Notifies only on a real membership change.</summary>
    public void SetMailSelected(IMailRow row, bool isSelected)
    {
        var key = MailKey(row);
        if (key is not { Length: > 0 })
        {
            return;
        }

        // HashSet Add and Remove return false when nothing changed, so a repeated tick or un-tick
        // raises no notification.
        var changed = isSelected ? _checkedIds.Add(key) : _checkedIds.Remove(key);
        if (changed)
        {
            NotifySelectionChanged();
        }
    }

    // Declared as Emails' per-row host — one host per
    // mail list, named for its one job, supplying what a row needs from the list above it.
    IRelayCommand IMailCellHost.ToggleFlagCommand => ToggleFlagCommand;
    IRelayCommand IMailCellHost.ToggleReadCommand => ToggleReadCommand;

    // A click on a non-reading-pane row (the drafts-queue card) opens
    // the reading pane, as the per-card handler used to.
    void IMailCellHost.OpenFromRowClick(IMailRow row) => FocusListFromRowClick();

    // The queue leads with the dormant-card amber badges, which is the
    // primary surface for approving a thread sibling.
    bool IMailCellHost.OpensApprovalPopover => true;

    /// <summary>
    /// Clears all ticks and notifies only when the set was non-empty, so callers may reset
    /// the selection freely.
    /// </summary>
    public void ClearMailSelection()
    {
        if (_checkedIds.Count == 0)
        {
            return;
        }

        _checkedIds.Clear();
        NotifySelectionChanged();
    }

    /// <summary>
    /// Select all ticks every filtered row — the corpus the list is filtered from, not the
    /// loaded page; unticks them all when they already are; never grows the loaded set.
    /// </summary>
    private void ToggleSelectAll()
    {
        var filteredIds = FilteredKeySet();
        // Select-all is compared against the full filtered set. When everything is already ticked
        // the same call unticks everything, so the header box acts as a toggle.
        var selectAll = !ComputeIsAllMailSelected(_checkedIds, filteredIds);
        // Clearing before the union also drops ticks on mails outside the current filter.
        _checkedIds.Clear();
        if (selectAll)
        {
            _checkedIds.UnionWith(filteredIds);
        }

        NotifySelectionChanged();
    }

    /// <summary>
    /// True when the current filter has mails and every one of them is ticked.
    /// </summary>
    internal static bool ComputeIsAllMailSelected(
        IReadOnlySet<string> checkedIds, IReadOnlySet<string> filteredIds) =>
        filteredIds.Count > 0 && checkedIds.Count == filteredIds.Count && filteredIds.All(checkedIds.Contains);

    /// <summary>
    /// Drops ticks whose mail left the filtered membership. Returns true when something
    /// was dropped.
    /// </summary>
    internal static bool PruneCheckedIds(HashSet<string> checkedIds, IReadOnlySet<string> presentIds) =>
        checkedIds.RemoveWhere(id => !presentIds.Contains(id)) > 0;

    /// <summary>Stable keys of the full filtered membership — the pruning / select-all corpus.</summary>
    private HashSet<string> FilteredKeySet()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // The sorted cache holds the whole filtered corpus, so it is preferred over the loaded
        // page. Without it, only the loaded Emails form the set.
        if (_sortedCache is { } cache)
        {
            foreach (var mail in cache)
            {
                var key = MailKey(mail);
                // Mails removed locally since the cache was built are left out, so they can't be
                // ticked or counted.
                if (key is { Length: > 0 } && !_removedSinceReload.Contains(key))
                {
                    ids.Add(key);
                }
            }
        }
        else
        {
            foreach (var mail in Emails)
            {
                var key = MailKey(mail);
                if (key is { Length: > 0 })
                {
                    ids.Add(key);
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Ticked mails in filtered order. Prefers the cache object that is on screen.
    /// </summary>
    private List<EmailEntity> CheckedMailsInFilteredOrder()
    {
        var snapshot = new List<EmailEntity>();
        if (_checkedIds.Count == 0)
        {
            return snapshot;
        }

        var byKey = new Dictionary<string, EmailEntity>(StringComparer.Ordinal);
        foreach (var mail in Emails)
        {
            var key = MailKey(mail);
            if (key is { Length: > 0 })
            {
                // TryAdd keeps the first loaded object for a key if Emails ever holds duplicates.
                byKey.TryAdd(key, mail);
            }
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Order comes from the cache when there is one, else from Emails. The seen set stops a key
        // from being added twice.
        foreach (var mail in _sortedCache ?? (IEnumerable<EmailEntity>)Emails)
        {
            var key = MailKey(mail);
            if (key is not { Length: > 0 } || !_checkedIds.Contains(key) || !seen.Add(key))
            {
                continue;
            }

            // Mail removed locally since the cache was built must not be part of the
            // snapshot.
            if (_sortedCache is not null && _removedSinceReload.Contains(key))
            {
                continue;
            }

            // The loaded on-screen instance is preferred over the cache copy, so commands act on
            // the object the row is bound to.
            snapshot.Add(byKey.TryGetValue(key, out var loaded) ? loaded : mail);
        }

        return snapshot;
    }

    /// <summary>
    /// Refreshes <see cref="SelectedEmails"/> from current ticks; leaves it alone when it
    /// already holds the same objects in the same order.
    /// </summary>
    private void SyncSelectedEmailsCompat()
    {
        var snapshot = CheckedMailsInFilteredOrder();
        // Compared by reference and position. Equal contents held in new instances still cause a
        // replace.
        if (snapshot.Count == SelectedEmails.Count)
        {
            var unchanged = true;
            for (var i = 0; i < snapshot.Count && unchanged; i++)
            {
                unchanged = ReferenceEquals(snapshot[i], SelectedEmails[i]);
            }

            if (unchanged)
            {
                return;
            }
        }

        ((ReplaceableCollection<EmailEntity>)SelectedEmails).ReplaceAll(snapshot);
    }

    /// <summary>
    /// A tick changed. The modifier commands read the key set directly, so this only
    /// refreshes "all selected" and compat <see cref="SelectedEmails"/> when the visible
    /// filter actually changes them.
    /// </summary>
    private void NotifySelectionChanged()
    {
        // While a bulk update is open, work is deferred and marked dirty. EndBulk replays it once
        // at depth 0.
        if (_bulkDepth > 0)
        {
            _selectionDirty = true;
            return;
        }

        // The all-selected flag is recomputed before notifying, so bindings read the new value.
        _isAllMailSelected = ComputeIsAllMailSelected(_checkedIds, FilteredKeySet());
        SyncSelectedEmailsCompat();
        SelectionRevision++;
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(IsAllMailSelected));
        NotifyActionToolbarChanged();
    }

    /// <summary>Post-reload selection reconciliation: drops keys of mails no longer in the filtered membership.</summary>
    private void ApplyFilteredListToSelection()
    {
        if (_checkedIds.Count > 0)
        {
            PruneCheckedIds(_checkedIds, FilteredKeySet());
        }

        NotifySelectionChanged();
    }

    /// <summary>
    /// The filtered membership changed. Defers while bulk updates are open.
    /// </summary>
    private void OnFilteredMembershipChanged()
    {
        if (_bulkDepth > 0)
        {
            _selectionDirty = true;
            return;
        }

        RecountFiltered();
        ApplyFilteredListToSelection();
    }

    /// <summary>
    /// Keeps <see cref="TotalCount"/> and <see cref="UnreadCount"/> equal to the filtered
    /// corpus count by subtracting pending removals from the rebuilt cache.
    /// </summary>
    private void RecountFiltered()
    {
        // Without a sorted cache the counts are left as they are.
        if (_sortedCache is not { } cache)
        {
            return;
        }

        var total = 0;
        var unread = 0;
        foreach (var mail in cache)
        {
            // Pending removals are subtracted, so counts fall right away without a rebuild.
            if (_removedSinceReload.Contains(MailKey(mail)))
            {
                continue;
            }

            total++;
            if (!mail.IsRead)
            {
                unread++;
            }
        }

        TotalCount = total;
        UnreadCount = unread;
    }

    private void BeginBulk() => _bulkDepth++;

    private void EndBulk()
    {
        // The depth never drops below zero, so an unmatched EndBulk cannot leave later BeginBulk
        // calls unbalanced.
        if (_bulkDepth > 0)
        {
            _bulkDepth--;
        }

        // Deferred work runs only when the outermost bulk closes, once, no matter how many changes
        // were made inside it.
        if (_bulkDepth == 0 && _selectionDirty)
        {
            _selectionDirty = false;
            RecountFiltered();
            ApplyFilteredListToSelection();
        }
    }

    // === Action Toolbar ============================================

    /// <summary>
    /// How many mails the toolbar reports and the modifier commands act on. The mailbox
    /// scope never counts as a target.
    /// </summary>
    public int ActionToolbarCount => ComputeActionToolbarCount(_checkedIds.Count, HasToolbarFocus);

    /// <summary>
    /// Whether the bar accepts input: there is at least one mail to act on.
    /// </summary>
    public bool IsActionToolbarEnabled => ActionToolbarCount > 0;

    /// <summary>&quot;N emails selected&quot; — or the focus-sourced wording when the
    /// count is the 1-mail fallback target rather than an explicit tick.</summary>
    public string ActionToolbarLabel
    {
        get
        {
            // With no ticks and only a hover or reading-pane key, the label says "focused" rather
            // than "selected".
            if (_checkedIds.Count == 0 && HasToolbarFocus && ActionToolbarCount == 1)
            {
                return InsightLocalizer.L("sync.emailFocused");
            }

            var count = ActionToolbarCount;
            return count == 1
                ? InsightLocalizer.L("sync.emailSelected")
                : InsightLocalizer.L("sync.emailsSelected", count);
        }
    }

    /// <summary>Whether a hovered row or an explicit reading-pane mail gives the toolbar a 1-mail fallback.</summary>
    private bool HasToolbarFocus => HoveredEmail is not null || ReadingSelectedMailKey is not null;

    /// <summary>A tick wins whenever there is one; the fallback only fills an otherwise-empty answer.</summary>
    /// <example>(3, any) → 3 · (2, any) → 2 · (0, yes) → 1 · (0, no) → 0</example>
    internal static int ComputeActionToolbarCount(int checkedCount, bool hasFocus) =>
        checkedCount > 0 ? checkedCount : (hasFocus ? 1 : 0);

    /// <summary>
    /// The mails a per-mail command acts on: every tick in list order, else the single
    /// focus fallback. Pending-delete and tour demo mails are never available.
    /// </summary>
    public IReadOnlyList<EmailEntity> ActionTargets(MailActionFallback fallback)
    {
        var ticked = CheckedMailsInFilteredOrder();
        if (ticked.Count > 0)
        {
            // Pending-removal and tour demo mails are dropped from ticks. If every tick was such a
            // mail, the result is empty and no fallback is used.
            ticked.RemoveAll(e => IsPendingRemoval(e) || IsTourDemoEmail(e));
            return ticked;
        }

        // Hover = pointer; reading-pane selection = keyboard.
        var mode = fallback == MailActionFallback.Focused ? FocusedActionTarget : KeyboardActionTarget;
        return mode is { } single && !IsPendingRemoval(single) && !IsTourDemoEmail(single)
            ? new[] { single }
            : Array.Empty<EmailEntity>();
    }

    /// <summary>
    /// The mail behind the reading-pane key when it is loaded, else the hover/selected
    /// fallback.
    /// </summary>
    private EmailEntity FocusedActionTarget
    {
        get
        {
            // A key whose mail can't be found falls through to hover, then to selection.
            var claimed = ReadingSelectedMailKey is { } key ? FindMailByKey(key) : null;
            return claimed ?? ActionTargetEmail;
        }
    }

    private EmailEntity FindMailByKey(string key)
    {
        // The search runs from most to least visible: the loaded list, the selected mail, the full
        // cache, then the thread buckets. A mail reachable in several places resolves to its
        // on-screen instance.
        foreach (var mail in Emails)
        {
            if (string.Equals(MailKey(mail), key, StringComparison.Ordinal))
            {
                return mail;
            }
        }

        if (SelectedEmail is { } selected && string.Equals(MailKey(selected), key, StringComparison.Ordinal))
        {
            return selected;
        }

        if (_sortedCache is { } cache)
        {
            foreach (var mail in cache)
            {
                if (string.Equals(MailKey(mail), key, StringComparison.Ordinal))
                {
                    return mail;
                }
            }
        }

        // Thread buckets can hold siblings absent from the list, such as archived ones, so keys
        // from a thread walk still resolve.
        foreach (var bucket in EmailThreads.Values)
        {
            foreach (var mail in bucket)
            {
                if (string.Equals(MailKey(mail), key, StringComparison.Ordinal))
                {
                    return mail;
                }
            }
        }

        return null;
    }

    private void NotifyActionToolbarChanged()
    {
        OnPropertyChanged(nameof(ActionToolbarCount));
        OnPropertyChanged(nameof(IsActionToolbarEnabled));
        OnPropertyChanged(nameof(ActionToolbarLabel));
    }

    public IAsyncRelayCommand DeleteTargetsCommand { get; }

    public IAsyncRelayCommand RestoreTargetsCommand { get; }

    /// <remarks>
    /// Headless archive, targeted by selection or focus.
    /// </remarks>
    public IAsyncRelayCommand ArchiveTargetCommand { get; }
}
