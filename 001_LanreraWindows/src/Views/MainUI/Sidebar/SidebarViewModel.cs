/*
 * Runs the mail sidebar. It keeps one section for each connected account, a combined section that
 * appears when there are two or more accounts, and a sync status line, and it turns clicks into
 * navigator selections. Folder lists, counts and the current selection come from the navigator,
 * and navigator events are posted back through UiThread.Post to rebuild lists or only re-mark the
 * selection. Event-bus messages drive the connection and sync indicators, while a timer and user
 * interaction refetch Gmail labels, Outlook categories or IMAP folders. Each nested section also
 * edits account and label colors and creates or deletes Gmail labels and Outlook master
 * categories, then refreshes the navigator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.Sidebar;

public partial class SidebarViewModel : ObservableObject
{
    private readonly UserManager _users;
    private readonly SessionManager _session;
    private readonly EventBus _bus;
    /// <summary>
    /// The view model is used only for its Navigator. The Navigator supplies connected accounts,
    /// counts and selection state, and it receives every selection this sidebar makes.
    /// </summary>
    private readonly MainUIViewModel _main;
    private readonly GmailLabelApiClient _labels;
    private readonly AccessTokenManager _tokens;
    /// <summary>
    /// Created here rather than injected. The same instance is passed to every account section, so
    /// all Outlook category calls made from the sidebar share it.
    /// </summary>
    private readonly GraphCategoryApiClient _categories = new();
    // 라벨/범주를 주기적으로 다시 조회하는 간격.
    private static readonly System.TimeSpan LabelPollInterval = System.TimeSpan.FromSeconds(30);
    /// <summary>
    /// Holds the timer returned by UiTimer.Every so it stays referenced. Each tick starts
    /// RefreshAllLabelsAsync and discards the task without awaiting it.
    /// </summary>
    private readonly IUiTimer _labelPoll;

    public SidebarViewModel(UserManager users, SessionManager session, EventBus bus, MainUIViewModel main, GmailLabelApiClient labels, AccessTokenManager tokens)
    {
        _users = users;
        _session = session;
        _bus = bus;
        _main = main;
        _labels = labels;
        _tokens = tokens;

        SelectAccountCommand = new RelayCommand<UserEntity>(SelectAccount);
        ToggleAggregateExpandedCommand = new RelayCommand(() => IsAggregateExpanded = !IsAggregateExpanded);
        SelectAggregateInboxCommand = new RelayCommand<string>(inboxType =>
        {
            if (string.IsNullOrEmpty(inboxType)) return;
            // Passing a null account selects the inbox type across all accounts, which is the
            // state MarkAggregateSelected treats as the combined view.
            _main.Navigator.SelectAccountAndInbox(null, inboxType);
        });
        SelectFolderCommand = new RelayCommand<string>(role =>
        {
            if (role == null) return;
            // Only the inbox type changes here; the selected account stays as it is. The folder
            // role is first mapped through FolderRoleToInboxType.
            _main.Navigator.SelectedInboxType = NavigatorViewModel.FolderRoleToInboxType(role);
        });

        // A count change rebuilds every section and the combined list. The two selection events
        // below only re-mark IsSelected and expansion, because the lists themselves are unchanged.
        _main.Navigator.CountsChanged += (_, _) => UiThread.Post(RebuildAllSections);
        _main.Navigator.InboxSelectionChanged += (_, _) => UiThread.Post(MarkSelectedAll);
        _main.Navigator.AccountSelectionChanged += (_, _) => UiThread.Post(MarkSelectedAll);

        // 웹소켓이 붙었으면 새 메일을 실시간으로 받는 상태이므로 그렇게 보여 준다.
        _bus.On<WebSocketConnectionChanged>()
            .ObserveOn(UiThread.Scheduler)
            .Subscribe(e =>
            {
                // IsConnected must be stored here because the Completed branch of the sync handler
                // reads it to choose between the realtime and completed labels.
                IsConnected = e.Connected;
                ConnectionLabel = e.Connected ? SidebarLoc.L("nav.syncRealtime") : SidebarLoc.L("nav.syncDisconnected");
            });

        _bus.On<SyncStatusUpdated>()
            .ObserveOn(UiThread.Scheduler)
            .Subscribe(e =>
            {
                // Only the two active phases count as syncing. Completed, Error and any other
                // phase clear the flag.
                IsSyncing = e.Phase is SyncPhase.HeaderSyncing or SyncPhase.BodyDownloading;
                SyncProgress = e.Progress;
                // The discard arm keeps the current label, so a phase not listed here leaves the
                // last shown text in place.
                ConnectionLabel = e.Phase switch
                {
                    SyncPhase.HeaderSyncing => SidebarLoc.L("nav.syncHeaderSyncing"),
                    SyncPhase.BodyDownloading => SidebarLoc.L("nav.syncBodyDownloading"),
                    // 연결이 켜져 있으면 동기화가 끝난 다음에도 실시간으로 받고 있다는 뜻이므로 "완료"로 덮어쓰지 않는다.
                    SyncPhase.Completed => IsConnected ? SidebarLoc.L("nav.syncRealtime") : SidebarLoc.L("nav.syncCompleted"),
                    SyncPhase.Error => SidebarLoc.L("nav.syncError"),
                    _ => ConnectionLabel
                };
            });

        // A constructor cannot await, so loading is posted and runs after construction returns.
        // The sidebar starts with empty lists and the connecting label.
        UiThread.Post(async () => await LoadAccountsAsync());
        _labelPoll = UiTimer.Every(LabelPollInterval, () => _ = RefreshAllLabelsAsync());
    }

    [ObservableProperty]
    private bool _showAggregateSection;
    [ObservableProperty]
    private bool _isAggregateExpanded = true;
    [ObservableProperty]
    private UserEntity? _selectedAccount;

    public string AllMailHeader => SidebarLoc.L("nav.allMail");

    /// <summary>
    /// Shows the connecting text until the first WebSocket or sync event replaces it.
    /// </summary>
    [ObservableProperty]
    private string _connectionLabel = SidebarLoc.L("nav.syncConnecting");
    [ObservableProperty]
    private bool _isConnected;
    [ObservableProperty]
    private bool _isSyncing;
    [ObservableProperty]
    private double _syncProgress;

    /// <summary>
    /// Filled from the linked emails returned by UserManager. The account sections are built from
    /// Navigator.ConnectedEmailAccounts instead, so the two lists can differ.
    /// </summary>
    public ObservableCollection<UserEntity> Accounts { get; } = new();
    /// <summary>
    /// Holds one section for each connected account with a non-empty email, in navigator order.
    /// RebuildSections keeps this order in step with the navigator.
    /// </summary>
    public ObservableCollection<AccountSectionVM> AccountSections { get; } = new();
    public ReplaceableCollection<FolderNode> AggregateFolders { get; } = new();

    public IRelayCommand ToggleAggregateExpandedCommand { get; }
    public IRelayCommand<string> SelectAggregateInboxCommand { get; }
    public IRelayCommand<UserEntity> SelectAccountCommand { get; }
    public IRelayCommand<string> SelectFolderCommand { get; }

    public async Task LoadAccountsAsync()
    {
        // Refills Accounts, picks a session user if needed, prepares account colors, builds the
        // sections, and then awaits one label refresh pass.
        var emails = await _users.GetLinkedEmailsAsync();
        Accounts.Clear();
        foreach (var e in emails) Accounts.Add(e);

        // 기본(primary) 계정을 먼저 쓰고, 없으면 첫 계정을 쓴다.
        UserEntity? account = emails.FirstOrDefault(u => u.IsPrimary) ?? emails.FirstOrDefault();

        // A session user that already exists is kept, so reloading does not move the user off the
        // account they chose. With no accounts, account is null and the session stays empty.
        if (string.IsNullOrEmpty(_session.CurrentUserEmail))
        {
            var email = account?.Email;
            if (!string.IsNullOrEmpty(email)) _session.SetCurrentUser(email);
        }

        // 연결된 계정들의 색을 한꺼번에 준비한다.
        LanreraColorStore.Shared.EnsureAccountColors(
            _main.Navigator.ConnectedEmailAccounts.Select(a => a.Email).Where(e => !string.IsNullOrEmpty(e)));
        // Sections are built before the label fetch so folders appear at once; the slower network
        // refresh follows.
        RebuildSections();
        await RefreshAllLabelsAsync();
    }

    /// <summary>각 계정의 라벨(Gmail)/범주(Outlook)/IMAP 폴더를 다시 조회한다. 계정마다 직렬로 돈다.</summary>
    private async Task RefreshAllLabelsAsync()
    {
        // Accounts are handled one after another, each fetch awaited in turn. Accounts with an
        // empty email are skipped.
        foreach (var acc in _main.Navigator.ConnectedEmailAccounts)
        {
            var email = acc.Email;
            if (string.IsNullOrEmpty(email)) continue;
            // The try wraps each account separately, so one failing account is logged and the loop
            // moves on to the rest. The timer tries it again on its next tick.
            try
            {
                // LabelSourceFor returns null for anything other than google or microsoft, and
                // null lands in the default branch that refreshes IMAP folders.
                switch (LabelSourceFor(acc.Provider, email))
                {
                    case "google":    await _main.Navigator.RefreshGmailLabelsAsync(email, _labels, _tokens); break;
                    case "microsoft": await _main.Navigator.RefreshOutlookCategoriesAsync(email, _categories, _tokens); break;
                    default:          await _main.Navigator.RefreshImapFoldersAsync(email); break;
                }
            }
            catch (Exception ex) { Log.Warning(ex, "[사이드바] 라벨/범주 재조회 실패 provider={Provider} — 다음 주기에 다시 시도", acc.Provider); }
        }
    }

    /// <summary>라벨 재조회 갈래 — provider가 비었으면 이메일 도메인으로 추정한다.</summary>
    internal static string? LabelSourceFor(string? provider, string email)
    {
        // The domain fallback runs only when the given provider normalizes to null. For example, a
        // provider that normalizes to "microsoft" returns "microsoft" whatever the email domain
        // is, and a provider that normalizes to some other non-null value is not checked against
        // the domain at all.
        string? provider_n = MailProviderPolicy.NormalizeToServer(provider) ?? MailProviderPolicy.NormalizeToServer(MailProviderPolicy.DetectProviderFromDomain(email));
        // Any other normalized value becomes null, which callers read as an IMAP or unknown
        // account.
        return provider_n is "google" or "microsoft" ? provider_n : null;
    }

    private void RebuildSections()
    {
        // The navigator's account list decides which sections exist.
        var accounts = _main.Navigator.ConnectedEmailAccounts;
        var accountEmails = accounts.Select(a => a.Email).Where(e => !string.IsNullOrEmpty(e)).ToList();
        var sectionEmails = AccountSections.Select(s => s.Email).ToList();

        // The comparison is order-sensitive and ignores case. Sections for ["a@x", "b@x"] against
        // accounts ["b@x", "a@x"] count as different, so adding, removing or reordering accounts
        // recreates every section. Recreating loses per-section state such as IsExpanded, an open
        // create popup, or a name-conflict message.
        if (!accountEmails.SequenceEqual(sectionEmails, StringComparer.OrdinalIgnoreCase))
        {
            AccountSections.Clear();
            foreach (var u in accounts)
            {
                if (string.IsNullOrEmpty(u.Email)) continue;
                // Each section receives two delegates. One lets it ask which colors the other
                // sections use; the other lets it tell all sections when its own color changes.
                AccountSections.Add(new AccountSectionVM(
                    u, _main.Navigator, _labels, _categories, _tokens,
                    UsedHexesByOthers, RefreshUsedHexes));
            }
            // Runs only after the loop, because each section's map is computed from the whole
            // AccountSections list. Computing it while sections are still being added would miss
            // the later ones.
            RefreshUsedHexes();
        }
        else
        {
            // The same accounts in the same order keep their section instances, so only their
            // folder, category and label contents are rebuilt.
            foreach (var section in AccountSections) section.RebuildFolders();
        }

        RebuildAggregate();
    }

    /// <summary>자기 계정을 뺀 나머지 계정이 쓰는 색(대문자 hex → 계정, 대/소문자 무시 사전).</summary>
    private IReadOnlyDictionary<string, string> UsedHexesByOthers(string email)
    {
        // Maps each taken color to the account using it, for every section except the one named.
        // Accounts with no color are left out, so "no color" is never counted as taken. If two
        // other sections share a hex, the section later in the list overwrites the earlier entry.
        var used = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in AccountSections)
        {
            if (string.Equals(section.Email, email, System.StringComparison.OrdinalIgnoreCase)) continue;
            // Upper-cased so the keys line up with CurrentAccountHex, which upper-cases the same
            // way. The dictionary ignores case as well.
            string? hex = LanreraColorStore.Shared.AccountColorHex(section.Email)?.ToUpperInvariant();
            if (!string.IsNullOrEmpty(hex)) used[hex!] = section.Email;
        }
        return used;
    }

    private void RefreshUsedHexes()
    {
        foreach (var section in AccountSections) section.RefreshUsedHexes();
    }

    /// <summary>
    /// Handles count changes. Unlike the else branch in RebuildSections, it also recomputes every
    /// section's used colors.
    /// </summary>
    private void RebuildAllSections()
    {
        var accountEmails = _main.Navigator.ConnectedEmailAccounts
            .Select(a => a.Email).Where(e => !string.IsNullOrEmpty(e)).ToList();
        var sectionEmails = AccountSections.Select(s => s.Email).ToList();
        // When the account list changed, RebuildSections recreates the sections and updates the
        // used colors and the combined list itself, so this method returns right after it.
        if (!accountEmails.SequenceEqual(sectionEmails, System.StringComparer.OrdinalIgnoreCase))
        {
            RebuildSections();
            return;
        }
        foreach (var section in AccountSections) section.RebuildFolders();
        RefreshUsedHexes();
        RebuildAggregate();
    }

    /// <summary>
    /// A selection change only flips IsSelected flags and may expand ancestor nodes. No list is
    /// rebuilt.
    /// </summary>
    private void MarkSelectedAll()
    {
        foreach (var section in AccountSections) section.MarkSelected();
        MarkAggregateSelected();
    }

    /// <summary>
    /// Rebuilds the combined "all mail" list from navigator counts across all accounts.
    /// </summary>
    private void RebuildAggregate()
    {
        // 계정이 2개 이상일 때만 통합 섹션을 그린다.
        ShowAggregateSection = _main.Navigator.ConnectedEmailAccounts.Count > 1;

        var nodes = new List<FolderNode>();

        if (!ShowAggregateSection)
        {
            // Replacing with an empty list clears any nodes left from an earlier multi-account
            // state, so a single account never shows stale combined entries.
            AggregateFolders.ReplaceAll(nodes);
            return;
        }

        // 개수가 로드된 뒤 받은편지함·중요편지함이 비어 있으면 숨긴다.
        bool countsReady = _main.Navigator.IsCountsLoaded;
        // Archive is appended after the default types, so it is always the last combined entry.
        foreach (var inboxType in NavigatorViewModel.DefaultAllMailInboxTypes.Append("Archive"))
        {
            // The total decides whether an entry is hidden; the unread badge comes separately from
            // BadgeCount.
            int total = _main.Navigator.EmailCount(inboxType);
            // The pattern `is "Received" or "Important"` binds before the &&s. Before counts load,
            // every type is shown, so a box whose count is not yet known is never hidden. Once
            // counts are loaded, Received or Important with a total of 0 is skipped, while other
            // types stay even when empty.
            if (countsReady && inboxType is "Received" or "Important" && total == 0) continue;
            // Labels are looked up as "inbox." plus the lowercase type, so Received reads the key
            // "inbox.received".
            nodes.Add(new FolderNode
            {
                InboxType = inboxType,
                Label = SidebarLoc.L($"inbox.{inboxType.ToLowerInvariant()}"),
                IconKey = AccountSectionVM.IconForInboxTypePublic(inboxType),
                UnreadCount = _main.Navigator.BadgeCount(inboxType),
                TotalCount = total
            });
        }

        AggregateFolders.ReplaceAll(nodes);

        // Called after the replacement so the newly built nodes carry the current selection.
        MarkAggregateSelected();
    }

    private void MarkAggregateSelected()
    {
        // An empty or null selected account means the combined view is active. Only then can a
        // combined node be marked selected.
        bool isAggregate = string.IsNullOrEmpty(_main.Navigator.SelectedEmailAccount);
        string selected = _main.Navigator.SelectedInboxType;
        foreach (var node in AggregateFolders)
            node.IsSelected = isAggregate && string.Equals(node.InboxType, selected, System.StringComparison.OrdinalIgnoreCase);
    }

    private void SelectAccount(UserEntity? u)
    {
        // A null parameter from the binding is ignored.
        if (u == null) return;
        SelectedAccount = u;
        // The session user and the navigator's selected account are both set to the clicked
        // account, so the two stay in step.
        _session.SetCurrentUser(u.Email);
        _main.Navigator.SelectedEmailAccount = u.Email;
    }

    /// <summary>로그에는 표시 이름을 태그로만 남긴다.</summary>
    internal static string NameForLog(string name) => LogPrivacy.NameTag(name);
    /// <summary>
    /// Passes null through unchanged so callers can write `?? "-"` in log calls.
    /// </summary>
    private static string? NameForLogOrNull(string? name) => name == null ? null : NameForLog(name);
    internal static string LabelKeyForLog(string key) => LogPrivacy.LabelKey(key);

    /// <summary>사이드바의 한 계정 구간. 라벨/범주 목록은 보기를 펼칠 때(<see cref="RefreshLabelsOnInteraction"/>) 다시 조회한다.</summary>
    public partial class AccountSectionVM : ObservableObject
    {
        /// <summary>
        /// The same navigator instance is shared by every section. Selection marks compare against
        /// its SelectedEmailAccount and SelectedInboxType.
        /// </summary>
        private readonly NavigatorViewModel _nav;
        private readonly GmailLabelApiClient _labels;
        private readonly GraphCategoryApiClient _categories;
        private readonly AccessTokenManager _tokens;
        /// <summary>
        /// May be null when the section is built without it; RefreshUsedHexes then yields an empty
        /// map.
        /// </summary>
        private readonly Func<string, IReadOnlyDictionary<string, string>>? _usedHexesProvider;
        /// <summary>
        /// Invoked after this account's color changes. The parent passes its RefreshUsedHexes, so
        /// every section recomputes which colors the others use.
        /// </summary>
        private readonly Action? _onAccountColorChanged;

        public UserEntity Account { get; }
        /// <summary>
        /// Never null. A null account email becomes the empty string, and the IsNullOrEmpty(Email)
        /// guards then turn color and label actions into no-ops.
        /// </summary>
        public string Email => Account.Email ?? string.Empty;

        /// <summary>
        /// Starts expanded. This state is lost whenever the parent recreates its sections.
        /// </summary>
        [ObservableProperty]
        private bool _isExpanded = true;
        [ObservableProperty]
        private bool _hasCategories;
        /// <summary>계층 폴더 트리가 비었을 때 "폴더" 제목을 숨기는 데 쓴다.</summary>
        [ObservableProperty]
        private bool _hasFolderTree;
        [ObservableProperty]
        private bool _hasLabelTree;
        /// <summary>라벨/범주 색이 바뀔 때 올린다 — 색점이 다시 읽는다.</summary>
        [ObservableProperty]
        private int _colorRevision;
        [ObservableProperty]
        private string _newLabelName = string.Empty;
        [ObservableProperty]
        private bool _isCreateLabelOpen;
        /// <summary>새 라벨의 상위 경로 — null이면 루트 라벨, 값이 있으면 그 폴더 안의 하위 라벨.
        /// Gmail 라벨 이름은 "상위/하위" 경로라서 만드는 쪽에서 상위를 붙인다.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CreateLabelTitle))]
        [NotifyPropertyChangedFor(nameof(CreateParentPathText))]
        [NotifyPropertyChangedFor(nameof(HasCreateParentPath))]
        private string? _createParentPath;
        /// <summary>새 라벨 팝업 머리줄 — 상위를 고르면 "하위 라벨 만들기"로 바뀐다.</summary>
        public string CreateLabelTitle => string.IsNullOrEmpty(CreateParentPath) ? SidebarLoc.L("nav.createLabel") : SidebarLoc.L("nav.addSubLabel");
        /// <summary>
        /// For a parent "Work" this yields "Work/…". With no parent it is empty, and
        /// HasCreateParentPath is false.
        /// </summary>
        public string CreateParentPathText => string.IsNullOrEmpty(CreateParentPath) ? string.Empty : CreateParentPath + "/…";
        public bool HasCreateParentPath => !string.IsNullOrEmpty(CreateParentPath);
        public string LabelNamePlaceholder => SidebarLoc.L("nav.labelName");
        // 라벨/범주 이름 중복 안내 문구(대소문자·앞뒤 공백 무시)
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasLabelNameConflict))]
        private string? _labelNameConflict;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCategoryNameConflict))]
        private string? _categoryNameConflict;
        public bool HasLabelNameConflict => !string.IsNullOrEmpty(LabelNameConflict);
        public bool HasCategoryNameConflict => !string.IsNullOrEmpty(CategoryNameConflict);
        /// <summary>
        /// Editing the name clears the previous conflict message, so the warning only ever refers
        /// to the last name submitted.
        /// </summary>
        partial void OnNewLabelNameChanged(string value) => LabelNameConflict = null;
        partial void OnNewCategoryNameChanged(string value) => CategoryNameConflict = null;
        /// <summary>
        /// Both sides are trimmed and compared without case, so "  work " matches an existing
        /// "Work". A null entry in existing becomes null after `?.Trim()` and never matches a
        /// non-null name.
        /// </summary>
        internal static bool NameTaken(IEnumerable<string> existing, string name)
            => existing.Any(e => string.Equals(e?.Trim(), name.Trim(), System.StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Walks the tree depth-first, listing each parent before its children. A tree Work →
        /// Projects yields "Work" and then "Work/Projects", so the duplicate check also covers
        /// nested labels.
        /// </summary>
        private static IEnumerable<string> FlattenPaths(IEnumerable<NavigatorViewModel.InboxFolderNode> nodes)
            => nodes.SelectMany(n => new[] { n.FullPath }.Concat(FlattenPaths(n.Children)));
        /// <summary>
        /// The message is built from the name as shown to the user.
        /// </summary>
        private static string NameTakenMessage(string name) => SidebarLoc.L("nav.nameAlreadyExists", name);
        /// <summary>Gmail 계정인지.</summary>
        public bool IsGoogleAccount => string.Equals(Account.Provider, "google", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>계정 표식(구글/마이크로소프트) — 이메일 도메인으로 추정한 provider가 계정 provider와 어긋날 때만 보인다.</summary>
        private string? ProviderMark
        {
            // Returns the provider to mark, or null when no mark is needed.
            get
            {
                string? server = MailProviderPolicy.NormalizeToServer(Account.Provider);
                // Only google and microsoft accounts can show a mark, so IMAP accounts never do.
                if (server != "google" && server != "microsoft") return null;
                string? detected = MailProviderPolicy.NormalizeToServer(MailProviderPolicy.DetectProviderFromDomain(Email));
                // Suppose the provider is google. An email whose domain is detected as google
                // returns null, meaning no mark. An email on a domain whose detection does not
                // normalize to google returns "google", and the Google mark is shown.
                return detected == server ? null : server;
            }
        }

        public bool ShowsGoogleMark => ProviderMark == "google";
        public bool ShowsMicrosoftMark => ProviderMark == "microsoft";
        /// <summary>
        /// Empty when no mark is shown.
        /// </summary>
        public string ProviderMarkTip => ProviderMark switch
        {
            "google" => SidebarLoc.L("mainUI.account.providerMarkGoogle"),
            "microsoft" => SidebarLoc.L("mainUI.account.providerMarkMicrosoft"),
            _ => string.Empty
        };

        public uint AccountDotBrush => LanreraColorStore.Shared.UnreadDotColor(Email);

        // 계정 색이 있으면 옅게 칠하고, 없으면 테마 채움색(호버/선택)을 쓴다.
        public uint AccountHoverBrush => TintBrush(0.12, "LanreraFillQuaternaryBrush");
        /// <summary>
        /// The selection tint is stronger than the hover tint: 0.22 against 0.12 for hover.
        /// </summary>
        public uint AccountSelectionBrush => TintBrush(0.22, "LanreraFillTertiaryBrush");

        private uint TintBrush(double opacity, string fallbackKey)
        {
            // Null when the account has no color, which switches to the theme fill.
            uint? fill = LanreraColorStore.Shared.AccountColor(Email);
            // With an account color, its alpha is set from the opacity. Without one, the theme key
            // is resolved, with 0xFFFFFF passed alongside it.
            return fill.HasValue ? ArgbColor.WithAlpha(fill.Value, opacity) : ThemeTokens.Color(fallbackKey, 0xFFFFFF);
        }

        /// <summary>
        /// A palette entry that FromHex cannot parse is shown as 0xFFFFFF.
        /// </summary>
        public IReadOnlyList<ColorSwatch> PaletteSwatches { get; } = LanreraColorStore.Palette
            .Select(h => new ColorSwatch(h, ArgbColor.FromHex(h) ?? 0xFFFFFF)).ToList();
        public IReadOnlyList<ColorMenuItem> ColorMenuItems { get; }

        public IRelayCommand ToggleExpandedCommand { get; }
        public IRelayCommand<string> SetAccountColorCommand { get; }
        public IRelayCommand<string> SelectInboxTypeCommand { get; }
        public IRelayCommand<NavigatorViewModel.InboxFolderNode> SelectFolderPathCommand { get; }

        // 현재 계정 색의 대문자 hex(없으면 null).
        public string? CurrentAccountHex => LanreraColorStore.Shared.AccountColorHex(Email)?.ToUpperInvariant();
        /// <summary>
        /// Stays empty until the parent calls RefreshUsedHexes after creating the sections.
        /// </summary>
        public IReadOnlyDictionary<string, string> UsedHexes { get; private set; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        public bool IsDefaultColor => string.IsNullOrEmpty(CurrentAccountHex);
        public void RefreshUsedHexes()
        {
            // With no provider, an empty map is used, so no palette color is marked as taken.
            UsedHexes = _usedHexesProvider?.Invoke(Email)
                        ?? new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // UsedHexes has a private setter and is not an observable field, so the change is
            // raised by hand for bindings.
            OnPropertyChanged(nameof(UsedHexes));
        }

        public string AccountColorTitle => SidebarLoc.L("mainUI.color.accountColorTitle", Email);
        public string AccountColorHelp => SidebarLoc.L("mainUI.color.accountColorHelp");
        public string DefaultNoColorLabel => SidebarLoc.L("mainUI.color.defaultNoColor");

        /// <summary>
        /// Holds the hierarchical mailbox folders from the navigator. HasFolderTree follows whether
        /// it has any nodes.
        /// </summary>
        public ReplaceableCollection<NavigatorViewModel.InboxFolderNode> FolderTree { get; } = new();
        /// <summary>
        /// Holds Gmail's hierarchical labels for a Google account, and a flat list of label names
        /// for any other account.
        /// </summary>
        public ReplaceableCollection<NavigatorViewModel.InboxFolderNode> LabelTree { get; } = new();
        /// <summary>
        /// Holds the standard boxes, followed by Starred and Archive.
        /// </summary>
        public ReplaceableCollection<FolderNode> Folders { get; } = new();
        /// <summary>
        /// Holds the navigator's category boxes. CreateCategoryAsync checks its labels for
        /// duplicate names.
        /// </summary>
        public ReplaceableCollection<FolderNode> Categories { get; } = new();

        public string LabelsHeader => SidebarLoc.L("nav.labels");
        public string CreateLabelHelp => SidebarLoc.L("nav.createLabel");
        public string NewLabelHint => SidebarLoc.L("nav.newLabelNested");
        public string CreateLabel => SidebarLoc.L("common.create");
        public string CancelLabel => SidebarLoc.L("common.cancel");
        public string NoLabelsLabel => SidebarLoc.L("nav.noLabels");
        public string LabelColorMenu => SidebarLoc.L("nav.labelColor");
        public string FolderColorMenu => SidebarLoc.L("nav.folderColor");
        public string CategoryColorMenu => SidebarLoc.L("nav.categoryColor");
        public string NoColorMenu => SidebarLoc.L("mainUI.color.defaultNoColor");
        public string DeleteLabelMenu => SidebarLoc.L("nav.deleteLabel");
        public string AddSubLabelMenu => SidebarLoc.L("nav.addSubLabel");
        public string CategoriesHeader => SidebarLoc.L("nav.categories");
        public string NoCategoriesLabel => SidebarLoc.L("nav.noCategories");
        public string CreateCategoryHelp => SidebarLoc.L("nav.createCategory");
        public string NewCategoryHint => SidebarLoc.L("nav.categoryName");
        public string CreateCategory => SidebarLoc.L("common.create");
        public string DeleteCategoryMenu => SidebarLoc.L("common.delete");

        public IRelayCommand<string> SetLabelColorCommand { get; }
        public IAsyncRelayCommand CreateLabelCommand { get; }
        public IAsyncRelayCommand<NavigatorViewModel.InboxFolderNode> DeleteLabelCommand { get; }
        public IRelayCommand<NavigatorViewModel.InboxFolderNode> AddSubLabelCommand { get; }
        public IRelayCommand RefreshLabelsOnInteractionCommand { get; }
        public IRelayCommand<NavigatorViewModel.InboxFolderNode> ToggleLabelExpandCommand { get; }
        public IRelayCommand CancelCreateLabelCommand { get; }
        public IRelayCommand CancelCreateCategoryCommand { get; }

        public AccountSectionVM(UserEntity account, NavigatorViewModel nav, GmailLabelApiClient labels, GraphCategoryApiClient categories, AccessTokenManager tokens,
            Func<string, IReadOnlyDictionary<string, string>>? usedHexesProvider = null, Action? onAccountColorChanged = null)
        {
            Account = account;
            _nav = nav;
            _labels = labels;
            _categories = categories;
            _tokens = tokens;
            _usedHexesProvider = usedHexesProvider;
            _onAccountColorChanged = onAccountColorChanged;
            // Menu names are taken by palette index. If the palette is longer than
            // PaletteNameKeys, the extra entries are labelled with their raw hex.
            ColorMenuItems = LanreraColorStore.Palette
                .Select((hex, i) => new ColorMenuItem(
                    i < LanreraColorStore.PaletteNameKeys.Length ? SidebarLoc.L(LanreraColorStore.PaletteNameKeys[i]) : hex,
                    hex, ArgbColor.FromHex(hex) ?? 0xFFFFFF))
                .ToList();

            ToggleExpandedCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
            SetAccountColorCommand = new RelayCommand<string>(SetAccountColor);

            SelectInboxTypeCommand = new RelayCommand<string>(inboxType =>
            {
                if (string.IsNullOrEmpty(inboxType)) return;
                // The selection is scoped to this section's account, which moves the navigator off
                // the combined view.
                _nav.SelectAccountAndInbox(Email, inboxType);
            });

            SelectFolderPathCommand = new RelayCommand<NavigatorViewModel.InboxFolderNode>(node =>
            {
                if (node is null) return;
                // A tree node's FullPath is used as the inbox type, and MarkTreeNode later
                // compares against the same path.
                _nav.SelectAccountAndInbox(Email, node.FullPath);
            });
            CreateLabelCommand = new AsyncRelayCommand(CreateLabelAsync);
            DeleteLabelCommand = new AsyncRelayCommand<NavigatorViewModel.InboxFolderNode>(DeleteLabelAsync);
            AddSubLabelCommand = new RelayCommand<NavigatorViewModel.InboxFolderNode>(node =>
            {
                if (node is null) return;
                // Refetches labels while the popup opens, so the duplicate check in
                // CreateLabelAsync can see labels created elsewhere.
                RefreshLabelsOnInteraction();
                // Setting the parent path makes the popup title and path hint switch to the
                // sub-label form, and CreateLabelAsync prefixes the name with it.
                CreateParentPath = node.FullPath;
                // If the name was not already empty, clearing it also clears any old conflict
                // message through OnNewLabelNameChanged.
                NewLabelName = string.Empty;
                IsCreateLabelOpen = true;
            });
            RefreshLabelsOnInteractionCommand = new RelayCommand(RefreshLabelsOnInteraction);
            ToggleLabelExpandCommand = new RelayCommand<NavigatorViewModel.InboxFolderNode>(node =>
            {
                if (node is null) return;
                // The new expansion is not saved here. RebuildFolders captures it from the nodes
                // at the next rebuild, which the refresh below may trigger.
                node.IsExpanded = !node.IsExpanded;
                RefreshLabelsOnInteraction();
            });

            // These get-only properties are declared further down the class but must still be
            // assigned in the constructor.
            CreateCategoryCommand = new AsyncRelayCommand(CreateCategoryAsync);
            DeleteCategoryCommand = new AsyncRelayCommand<NavigatorViewModel.InboxFolderNode>(DeleteCategoryAsync);
            SetLabelColorCommand = new RelayCommand<string>(SetLabelColor);
            DismissCategoryErrorCommand = new RelayCommand(() => HasCategoryError = false);
            CancelCreateLabelCommand = new RelayCommand(() =>
            {
                NewLabelName = string.Empty;
                LabelNameConflict = null;
                // Resetting the parent means the next popup opened from the header creates a root
                // label again.
                CreateParentPath = null;
                IsCreateLabelOpen = false;
            });
            CancelCreateCategoryCommand = new RelayCommand(() =>
            {
                NewCategoryName = string.Empty;
                IsCreateCategoryOpen = false;
            });

            // Fills the lists at once. Because the trees are still empty, this first pass restores
            // the persisted expansion from SidebarExpandStore.
            RebuildFolders();
        }

        public void RebuildFolders()
        {
            // When the tree already has nodes, the expansion comes from those live nodes. When it
            // is empty, as on the first build, it comes from the persisted store.
            var expandedFolders = FolderTree.Count > 0 ? new HashSet<string>(System.StringComparer.Ordinal) : SidebarExpandStore.Shared.Get(Email, SidebarExpandStore.Kind.Folder);
            var expandedLabels = LabelTree.Count > 0 ? new HashSet<string>(System.StringComparer.Ordinal) : SidebarExpandStore.Shared.Get(Email, SidebarExpandStore.Kind.Label);
            // Records the paths of expanded nodes at every depth before the trees are replaced.
            // With empty trees this loop does nothing and the persisted set is used instead.
            foreach (var t in FolderTree) CaptureExpanded(t, expandedFolders);
            foreach (var t in LabelTree) CaptureExpanded(t, expandedLabels);

            var folders = new List<FolderNode>();
            var categories = new List<FolderNode>();
            var folderTree = new List<NavigatorViewModel.InboxFolderNode>();
            var labelTree = new List<NavigatorViewModel.InboxFolderNode>();

            // Standard boxes come with their roles, display names and per-account counts.
            foreach (var info in _nav.NormalInboxInfos(Email))
            {
                folders.Add(new FolderNode
                {
                    Role = NavigatorViewModel.InboxTypeToFolderRole(info.InboxType),
                    InboxType = info.InboxType,
                    Label = info.DisplayName,
                    IconKey = IconForInboxType(info.InboxType),
                    UnreadCount = _nav.BadgeCount(info.InboxType, Email),
                    TotalCount = _nav.EmailCount(info.InboxType, Email)
                });
            }
            // Starred and Archive are appended after the standard boxes for every account. Their
            // unread figure comes from GetCount rather than BadgeCount.
            folders.Add(new FolderNode { InboxType = "Starred", Label = SidebarLoc.L("inbox.starred"), IconKey = IconForInboxType("starred"), UnreadCount = _nav.GetCount("Starred", Email), TotalCount = _nav.EmailCount("Starred", Email) });
            folders.Add(new FolderNode { InboxType = "Archive", Label = SidebarLoc.L("inbox.archive"), IconKey = IconForInboxType("archive"), UnreadCount = _nav.GetCount("Archive", Email), TotalCount = _nav.EmailCount("Archive", Email) });

            foreach (var info in _nav.CategoryInboxInfos(Email))
            {
                // Every category uses the same folder icon.
                categories.Add(new FolderNode { InboxType = info.InboxType, Label = info.DisplayName, IconKey = "LanreraIcon.Folder", UnreadCount = _nav.GetCount(info.InboxType, Email), TotalCount = _nav.EmailCount(info.InboxType, Email) });
            }

            foreach (var n in _nav.InboxFolderTree(Email))
                folderTree.Add(n);

            // Gmail은 계층 라벨 트리를, 그 밖의 계정은 평면 범주 목록을 담는다.
            if (IsGoogleAccount)
            {
                // The navigator supplies Gmail labels already nested.
                foreach (var n in _nav.CustomLabelTree(Email))
                    labelTree.Add(n);
            }
            else
            {
                // Each name becomes a leaf node with Name and FullPath equal. Selecting by path
                // and MarkTreeNode then work on these entries like on tree nodes.
                foreach (var p in _nav.CustomLabels(Email))
                    labelTree.Add(new NavigatorViewModel.InboxFolderNode { Name = p, FullPath = p });
            }

            // Restoring only sets IsExpanded to true. A node missing from the set keeps the
            // expansion the navigator built it with.
            foreach (var n in folderTree) RestoreExpanded(n, expandedFolders);
            foreach (var n in labelTree) RestoreExpanded(n, expandedLabels);

            Folders.ReplaceAll(folders);
            Categories.ReplaceAll(categories);
            FolderTree.ReplaceAll(folderTree);
            LabelTree.ReplaceAll(labelTree);

            // Expansion is captured again from the new trees and then persisted. Paths that no
            // longer exist drop out: if the store held {"Old", "Work"} and only an expanded Work
            // still exists, {"Work"} is saved.
            var liveFolderPaths = new HashSet<string>(System.StringComparer.Ordinal);
            var liveLabelPaths = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var n in FolderTree) CaptureExpanded(n, liveFolderPaths);
            foreach (var n in LabelTree) CaptureExpanded(n, liveLabelPaths);
            SidebarExpandStore.Shared.Set(Email, SidebarExpandStore.Kind.Folder, liveFolderPaths);
            SidebarExpandStore.Shared.Set(Email, SidebarExpandStore.Kind.Label, liveLabelPaths);

            // The three flags are set after the replacement and drive the visibility of the
            // section headings.
            HasCategories = Categories.Count > 0;
            HasFolderTree = FolderTree.Count > 0;
            HasLabelTree = LabelTree.Count > 0;
            // Runs after persistence, so ancestors it expands for the selected path are saved at
            // the next rebuild rather than this one.
            MarkSelected();
        }

        private static void CaptureExpanded(NavigatorViewModel.InboxFolderNode node, HashSet<string> into)
        {
            if (node.IsExpanded) into.Add(node.FullPath);
            foreach (var c in node.Children) CaptureExpanded(c, into);
        }

        private static void RestoreExpanded(NavigatorViewModel.InboxFolderNode node, HashSet<string> from)
        {
            if (from.Contains(node.FullPath)) node.IsExpanded = true;
            foreach (var c in node.Children) RestoreExpanded(c, from);
        }

        public void MarkSelected()
        {
            string account = _nav.SelectedEmailAccount;
            string selected = _nav.SelectedInboxType;
            // The account comparison ignores case, matching how section emails are compared
            // elsewhere.
            bool isThisAccount = string.Equals(account, Email, System.StringComparison.OrdinalIgnoreCase);

            foreach (var node in Folders)
                node.IsSelected = isThisAccount && string.Equals(node.InboxType, selected, System.StringComparison.OrdinalIgnoreCase);
            foreach (var node in Categories)
                node.IsSelected = isThisAccount && string.Equals(node.InboxType, selected, System.StringComparison.OrdinalIgnoreCase);

            // A null path for any other account clears every tree selection mark in this section
            // while still visiting each node.
            string? selectedTreePath = isThisAccount ? selected : null;
            foreach (var node in FolderTree) MarkTreeNode(node, selectedTreePath);
            foreach (var node in LabelTree) MarkTreeNode(node, selectedTreePath);
        }

        private static void MarkTreeNode(NavigatorViewModel.InboxFolderNode node, string? selectedPath)
        {
            // 경로는 대소문자를 무시하고 비교한다.
            string nodeKey = node.FullPath.ToLowerInvariant();
            // Consider the selected path "Work/Projects/Alpha", lowered to "work/projects/alpha".
            // Node "Work" has children and its key "work" is a prefix when followed by "/", so it
            // is expanded but not selected. A node "Workshop" does not match, because the prefix
            // must end in "/". The leaf "Work/Projects/Alpha" is selected. This method never
            // collapses a node.
            string? selectedKey = selectedPath?.ToLowerInvariant();
            node.IsSelected = selectedKey is not null && selectedKey == nodeKey;
            // 선택된 경로이거나 그 상위 노드면 펼친다.
            if (selectedKey is not null && node.HasChildren && (selectedKey == nodeKey || selectedKey.StartsWith(nodeKey + "/", System.StringComparison.Ordinal))) node.IsExpanded = true;
            // Children get the original path, and every descendant is visited, so stale IsSelected
            // flags deeper down are cleared too.
            foreach (var child in node.Children) MarkTreeNode(child, selectedPath);
        }

        /// <summary>이 계정의 색을 정한다. 빈 값이면 색을 지운다.</summary>
        private void SetAccountColor(string? hex)
        {
            // Without an email there is no account to key the color on, so the request is logged
            // and dropped.
            if (string.IsNullOrEmpty(Email))
            {
                Log.Warning("[사이드바] 계정 색 거절 reason=no_account hex={Hex}", hex ?? "-");
                return;
            }
            // Logs identify the account through ActionLog.Account rather than the raw email.
            string account = ActionLog.Account(Email);
            if (string.IsNullOrEmpty(hex))
            {
                // Passing null clears the stored color. The log shows "-" as the hex and the
                // result as cleared or save_failed.
                bool cleared = LanreraColorStore.Shared.SetAccountColor(null, Email);
                LogAccountColor(account, "-", cleared ? "cleared" : "save_failed");
            }
            else
            {
                uint? parsed = ArgbColor.FromHex(hex);     // 한 번 파싱해 유효 판정과 저장값을 함께 낸다
                try
                {
                    // The outcome is logged as invalid_hex when parsing failed, as ok when the
                    // store saved it, and as save_failed otherwise.
                    bool saved = LanreraColorStore.Shared.SetAccountColor(parsed ?? 0xFFFFFF, Email);
                    LogAccountColor(account, hex, parsed is null ? "invalid_hex" : saved ? "ok" : "save_failed");
                }
                catch (System.Exception ex)
                {
                    Log.Warning(ex, "[사이드바] 계정 색 account={Account} hex={Hex} → failed code={Code}", account, hex, ex.GetType().Name);
                    // The early return skips the notifications and the callback below, so the
                    // brushes and the other sections' used-color maps stay as they were.
                    return;
                }
            }
            // These five properties all derive from the store's account color and are not
            // observable fields, so each is raised by hand after any clear or save.
            OnPropertyChanged(nameof(AccountDotBrush));
            OnPropertyChanged(nameof(CurrentAccountHex));
            OnPropertyChanged(nameof(IsDefaultColor));
            OnPropertyChanged(nameof(AccountHoverBrush));
            OnPropertyChanged(nameof(AccountSelectionBrush));
            // The parent recomputes UsedHexes for every section, including this one.
            _onAccountColorChanged?.Invoke();
        }

        private static void LogAccountColor(string account, string hex, string outcome)
        {
            // Only ok and cleared are logged as information; every other outcome is a warning.
            if (outcome is "ok" or "cleared") Log.Information("[사이드바] 계정 색 account={Account} hex={Hex} → {Outcome}", account, hex, outcome);
            else Log.Warning("[사이드바] 계정 색 account={Account} hex={Hex} → {Outcome}", account, hex, outcome);
        }

        private void SetLabelColor(string? param)
        {
            // param은 "키|hex" 형태다.
            if (string.IsNullOrEmpty(param)) return;
            // LastIndexOf is used because the key itself contains '|' markers.
            // "k|gmaillabel|Work|" followed by a hex splits into key "k|gmaillabel|Work" and that
            // hex. A trailing "|" leaves an empty hex, which means clear.
            int sep = param.LastIndexOf('|');
            // No '|' at all, or a '|' in first position (an empty key), makes the request invalid,
            // and it is ignored.
            if (sep <= 0) return;
            string key = param.Substring(0, sep);
            string hex = param.Substring(sep + 1);
            // Gmail 라벨은 색을 정할 때만, Outlook 범주는 색을 지울 때도 서버에 보낸다.
            bool pushesLabel = IsGoogleAccount && key.Contains("|gmaillabel|", System.StringComparison.Ordinal);
            // The key's marker has to agree with the account type: a "|gmaillabel|" key on a
            // non-Google account, or a "|mscategory|" key on a Google account, stays local only.
            bool pushesCategory = !IsGoogleAccount && key.Contains("|mscategory|", System.StringComparison.Ordinal);
            // Which changes reach a server: a Gmail label push happens only when a color is set,
            // never when it is cleared. An Outlook category push happens for both set and clear.
            // All other keys stay local.
            bool pushesServer = (pushesLabel && !string.IsNullOrEmpty(hex)) || pushesCategory;
            // Clearing passes null to the store, the same way account colors are cleared.
            if (string.IsNullOrEmpty(hex)) LanreraColorStore.Shared.SetLabelColorByUser(null, key, pushesServer);
            else
            {
                // An unparsable hex is passed as 0xFFFFFF. If the store throws, the method returns
                // before bumping the revision or pushing anything.
                try { LanreraColorStore.Shared.SetLabelColorByUser(ArgbColor.FromHex(hex) ?? 0xFFFFFF, key, pushesServer); }
                catch { return; }
            }
            ColorRevision++;    // 라벨 점을 즉시 다시 칠하게 한다.
            Log.Information("[라벨색] 지정 key={Key} hex={Hex} 보내기={Target}", SidebarViewModel.LabelKeyForLog(key), string.IsNullOrEmpty(hex) ? "(해제)" : hex, pushesServer ? (pushesLabel ? "Gmail" : "Outlook") : "없음(로컬 전용)");
            // The push is started without awaiting. Both push methods log failures and swallow
            // them inside their try blocks, so the local color already saved stays.
            if (pushesServer && pushesLabel) _ = PushGmailLabelColorAsync(key, hex);
            else if (pushesServer && pushesCategory) _ = PushOutlookCategoryColorAsync(key, hex);
        }

        /// <summary>라벨 색을 Gmail에 보낸다. 실패해도 로컬 색은 유지한다.</summary>
        private async Task PushGmailLabelColorAsync(string key, string hex)
        {
            // The guards are repeated here, so a call with a mismatched key or an empty hex does
            // nothing.
            if (!IsGoogleAccount || string.IsNullOrEmpty(hex)) return;
            int idx = key.IndexOf("|gmaillabel|", System.StringComparison.Ordinal);
            if (idx < 0) return;
            // The label name is whatever follows the marker, trimmed, so a key ending in
            // "|gmaillabel| Work " resolves to "Work".
            string name = key.Substring(idx + "|gmaillabel|".Length).Trim();
            if (name.Length == 0) return;
            try
            {
                // With no token nothing is sent. The local color was already stored by
                // SetLabelColor.
                string? token = await _tokens.GetAccessTokenAsync(Email);
                if (string.IsNullOrEmpty(token))
                {
                    Log.Warning("[Gmail/라벨색] 토큰 없음 — 보내기 미룸(다음 당겨오기가 다시 보낸다) name={Name}", SidebarViewModel.NameForLog(name));
                    return;
                }
                var labels = await _labels.FetchLabelsAsync(token);
                // Only user labels are considered. Server names are trimmed and compared without
                // case against the key's name.
                var target = labels.FirstOrDefault(l => string.Equals(l.Type, "user", System.StringComparison.OrdinalIgnoreCase)
                                                        && string.Equals(l.Name.Trim(), name, System.StringComparison.OrdinalIgnoreCase));
                if (target is null)
                {
                    Log.Warning("[Gmail/라벨색] 서버에 없는 라벨 — 반영 생략 name={Name}", SidebarViewModel.NameForLog(name));
                    return;
                }
                // The app's hex is converted to the background and text pair Gmail accepts, and
                // the call sends both.
                var (bg, text) = LabelColorMap.ToGmail(hex);
                // A false result records nothing and writes no log.
                if (await _labels.UpdateLabelColorAsync(target.Id, bg, text, token))
                {
                    // The Gmail background that was sent is recorded for the key, not the app's
                    // own hex.
                    LanreraColorStore.Shared.RecordLabelRemote(key, bg);   // 우리가 보낸 서버 색을 기억한다
                    Log.Information("[Gmail/라벨색] 보냄 name={Name} 우리={Hex} → Gmail {Bg}/{Text}", SidebarViewModel.NameForLog(name), hex, bg, text);
                }
            }
            catch (System.Exception ex) { Log.Warning(ex, "[Gmail/라벨색] 반영 실패 name={Name}", SidebarViewModel.NameForLog(name)); }
        }

        /// <summary>Outlook 마스터 범주 색을 서버에 보낸다. 실패해도 로컬 색은 유지한다.</summary>
        private async Task PushOutlookCategoryColorAsync(string key, string hex)
        {
            // Gmail accounts are excluded, since only Outlook master categories are handled here.
            if (IsGoogleAccount) return;
            int idx = key.IndexOf("|mscategory|", System.StringComparison.Ordinal);
            if (idx < 0) return;
            string name = key.Substring(idx + "|mscategory|".Length).Trim();
            if (name.Length == 0) return;
            try
            {
                // Categories use the Graph token, which is fetched separately from the token Gmail
                // calls use.
                string? token = await _tokens.GetGraphAccessTokenAsync(Email);
                if (string.IsNullOrEmpty(token))
                {
                    Log.Warning("[Outlook/범주색] 토큰 없음 — 보내기 미룸(다음 당겨오기가 다시 보낸다) name={Name}", SidebarViewModel.NameForLog(name));
                    return;
                }
                var masters = await _categories.FetchMasterCategoriesAsync(token);   // null=읽기 실패(빈 목록과 구분)
                // A null list from a failed read leaves target null, so it takes the same skip
                // path as a missing category.
                var target = masters?.FirstOrDefault(c => string.Equals(c.DisplayName, name, System.StringComparison.OrdinalIgnoreCase));
                if (target is null)
                {
                    Log.Warning("[Outlook/범주색] 서버에 없는 범주(또는 조회 실패) — 반영 생략 name={Name}", SidebarViewModel.NameForLog(name));
                    return;
                }
                // An empty hex is passed as null, which maps to the preset used for a cleared
                // color.
                string preset = LabelColorMap.ToOutlookPreset(string.IsNullOrEmpty(hex) ? null : hex);
                if (await _categories.UpdateMasterCategoryColorAsync(target.Id, preset, token))
                {
                    // The preset is recorded in canonical form after a successful update.
                    LanreraColorStore.Shared.RecordLabelRemote(key, LabelColorMap.CanonPreset(preset));
                    Log.Information("[Outlook/범주색] 보냄 name={Name} 우리={Hex} → {Preset}", SidebarViewModel.NameForLog(name), string.IsNullOrEmpty(hex) ? "(해제)" : hex, preset);
                }
            }
            catch (System.Exception ex) { Log.Warning(ex, "[Outlook/범주색] 반영 실패 name={Name}", SidebarViewModel.NameForLog(name)); }
        }

        private async Task CreateLabelAsync()
        {
            // A null name is treated as empty, and surrounding spaces are trimmed.
            var trimmed = (NewLabelName ?? string.Empty).Trim();
            // Only Google accounts create labels this way; other accounts use CreateCategoryAsync.
            if (trimmed.Length == 0 || string.IsNullOrEmpty(Email) || !IsGoogleAccount)
            {
                Log.Information("[사이드바/라벨] 생성 무동작 nameLen={Len} account={Account} google={Google}",
                    trimmed.Length, LogPrivacy.MaskEmails(Email ?? "-"), IsGoogleAccount);
                return;
            }

            // 하위 라벨 — 선택한 폴더 경로("상위/하위")를 앞에 붙인다.
            var name = string.IsNullOrEmpty(CreateParentPath) ? trimmed : CreateParentPath + "/" + trimmed;

            // 같은 이름의 라벨이 이미 있으면 만들지 않는다.
            LabelNameConflict = null;
            // The full path is checked against every level of LabelTree. With parent "Work" and
            // name "projects", "Work/projects" matches an existing "Work/Projects", and the
            // message names "projects".
            if (NameTaken(FlattenPaths(LabelTree), name))
            {
                Log.Information("[사이드바/라벨] 생성 건너뜀 reason=name_exists name={Name}", SidebarViewModel.NameForLog(name));
                LabelNameConflict = NameTakenMessage(trimmed);
                return;
            }

            Log.Information("[사이드바/라벨] 생성 요청 name={Name} parent={Parent} account={Account}",
                SidebarViewModel.NameForLog(name), SidebarViewModel.NameForLogOrNull(CreateParentPath) ?? "-", LogPrivacy.MaskEmails(Email));
            // This uses the non-Graph token fetched for Gmail calls.
            string? token = await _tokens.GetAccessTokenAsync(Email);
            if (string.IsNullOrEmpty(token))
            {
                Log.Warning("[사이드바/라벨] 생성 중단 — 토큰 없음 name={Name} account={Account} reauthMarked={Marked}",
                    SidebarViewModel.NameForLog(name), LogPrivacy.MaskEmails(Email), AccountReauthRegistry.Shared.IsMarked(Email));
                // A reauthorization prompt is raised only when the network is reachable and the
                // account is marked for reauth. Otherwise the failure is only logged and the popup
                // stays open.
                if (AppErrorObservability.IsNetworkReachable && AccountReauthRegistry.Shared.IsMarked(Email))
                    PermissionGate.Shared.ReportInteractiveDenial(Email);
                return;
            }

            // 서버에 이미 있으면 이유를 보여 주고 창을 유지한다.
            var outcome = await _labels.CreateLabelAsync(name, token);
            // A name taken on the server is reported the same way as a local clash, and the popup
            // stays open.
            if (outcome == RemoteNameCreateOutcome.AlreadyExists)
            {
                LabelNameConflict = NameTakenMessage(trimmed);
                return;
            }
            if (outcome == RemoteNameCreateOutcome.Created)
            {
                Log.Information("[사이드바/라벨] 생성 완료 name={Name} account={Account}", SidebarViewModel.NameForLog(name), LogPrivacy.MaskEmails(Email));
                // The popup state is reset before the refresh is awaited, so the popup closes
                // without waiting for the network.
                NewLabelName = string.Empty;
                CreateParentPath = null;
                IsCreateLabelOpen = false;
                await _nav.RefreshGmailLabelsAsync(Email, _labels, _tokens);
            }
            else
            {
                // 실패하면 창을 닫지 않는다.
                Log.Warning("[사이드바/라벨] 생성 실패(API false) — 팝업 유지 name={Name} account={Account}", SidebarViewModel.NameForLog(name), LogPrivacy.MaskEmails(Email));
            }
        }

        /// <summary>라벨 보기를 펼칠 때 최신 라벨/범주 목록을 다시 조회한다.</summary>
        public void RefreshLabelsOnInteraction()
        {
            // Without an email there is nothing to refresh.
            if (string.IsNullOrEmpty(Email)) return;
            // Accounts without a google or microsoft source are not refreshed on interaction;
            // their IMAP folders are refetched by the parent's timer pass.
            switch (SidebarViewModel.LabelSourceFor(Account.Provider, Email))
            {
                case "google":    _ = _nav.RefreshGmailLabelsAsync(Email, _labels, _tokens); break;
                case "microsoft": _ = _nav.RefreshOutlookCategoriesAsync(Email, _categories, _tokens); break;
            }
        }

        private async Task DeleteLabelAsync(NavigatorViewModel.InboxFolderNode? node)
        {
            // Only Google labels are deleted here. Outlook categories go through
            // DeleteCategoryAsync.
            if (node is null || string.IsNullOrEmpty(Email) || !IsGoogleAccount)
            {
                Log.Information("[사이드바/라벨] 삭제 무동작 node={Node} account={Account} google={Google}",
                    SidebarViewModel.NameForLogOrNull(node?.FullPath) ?? "-", LogPrivacy.MaskEmails(Email ?? "-"), IsGoogleAccount);
                return;
            }

            // Yielding lets the command's synchronous start finish before the confirmation opens.
            // Ask returns its bool directly, so the method waits there until the user answers.
            await System.Threading.Tasks.Task.Yield();
            // Declining the confirmation ends the method with nothing logged or sent.
            if (!IrreversibleConfirm.Ask("mail.label.delete", SidebarLoc.L("nav.deleteLabel"), SidebarLoc.L("nav.deleteLabelConfirm", node.FullPath), SidebarLoc.L("common.delete")))
                return;

            Log.Information("[사이드바/라벨] 삭제 요청 path={Path} account={Account}", SidebarViewModel.NameForLog(node.FullPath), LogPrivacy.MaskEmails(Email));
            string? token = await _tokens.GetAccessTokenAsync(Email);
            if (string.IsNullOrEmpty(token))
            {
                Log.Warning("[사이드바/라벨] 삭제 중단 — 토큰 없음 path={Path} account={Account} reauthMarked={Marked}",
                    SidebarViewModel.NameForLog(node.FullPath), LogPrivacy.MaskEmails(Email), AccountReauthRegistry.Shared.IsMarked(Email));
                if (AppErrorObservability.IsNetworkReachable && AccountReauthRegistry.Shared.IsMarked(Email))
                    PermissionGate.Shared.ReportInteractiveDenial(Email);
                return;
            }

            var labels = await _labels.FetchLabelsAsync(token);
            // The match uses the node's full path, untrimmed and ignoring case, across all label
            // types. The color push, by contrast, filters to user labels.
            var target = labels.FirstOrDefault(l => string.Equals(l.Name, node.FullPath, System.StringComparison.OrdinalIgnoreCase));
            // A label already gone from the server is only logged, and the list is not refreshed.
            if (target is null)
            {
                Log.Information("[사이드바/라벨] 삭제 생략 — 서버에 없는 라벨 path={Path} 서버라벨={Count}개 account={Account}",
                    SidebarViewModel.NameForLog(node.FullPath), labels.Count, LogPrivacy.MaskEmails(Email));
                return;
            }
            // The server deletes by label id, so the name is resolved to an id first.
            if (await _labels.DeleteLabelAsync(target.Id, token))
            {
                Log.Information("[사이드바/라벨] 삭제 완료 path={Path} id={Id} account={Account}",
                    SidebarViewModel.NameForLog(node.FullPath), target.Id, LogPrivacy.MaskEmails(Email));
                await _nav.RefreshGmailLabelsAsync(Email, _labels, _tokens);
            }
            else
            {
                Log.Warning("[사이드바/라벨] 삭제 실패(API false) path={Path} id={Id} account={Account}",
                    SidebarViewModel.NameForLog(node.FullPath), target.Id, LogPrivacy.MaskEmails(Email));
            }
        }

        // --- Outlook 범주 ---
        public IAsyncRelayCommand CreateCategoryCommand { get; }
        public IAsyncRelayCommand<NavigatorViewModel.InboxFolderNode> DeleteCategoryCommand { get; }
        public IRelayCommand DismissCategoryErrorCommand { get; }
        [ObservableProperty]
        private bool _isCreateCategoryOpen;
        [ObservableProperty]
        private string _newCategoryName = string.Empty;
        /// <summary>
        /// Used as the title of the notification raised in OnHasCategoryErrorChanged.
        /// </summary>
        public string CategoryActionFailed => SidebarLoc.L("nav.categoryActionFailed");
        public string CategoryReauthHint => SidebarLoc.L("nav.categoryReauthHint");
        [ObservableProperty]
        private bool _hasCategoryError;
        // 오류가 켜지면 만들기 창을 닫고 사유 창을 한 번 띄운다.
        partial void OnHasCategoryErrorChanged(bool value)
        {
            // The generated setter raises a change only when the value differs. Each false-to-true
            // change therefore closes the popup and shows one notification.
            if (!value) return;     // 끌 때는 아무것도 하지 않는다

            IsCreateCategoryOpen = false;
            UserPrompt.Notify(CategoryActionFailed, CategoryReauthHint, SidebarLoc.L("common.ok"));
        }

        private async Task CreateCategoryAsync()
        {
            // Cleared first so that a repeated failure flips the flag from false to true again and
            // notifies again.
            HasCategoryError = false;
            var name = (NewCategoryName ?? string.Empty).Trim();
            // Only non-Google accounts create categories here.
            if (name.Length == 0 || string.IsNullOrEmpty(Email) || IsGoogleAccount)
            {
                Log.Information("[사이드바/범주] 생성 무동작 nameLen={Len} account={Account} google={Google}", name.Length, LogPrivacy.MaskEmails(Email ?? "-"), IsGoogleAccount);
                return;
            }

            CategoryNameConflict = null;
            // The duplicate check uses the Categories list built by RebuildFolders, not the flat
            // names in LabelTree.
            if (NameTaken(Categories.Select(c => c.Label), name))
            {
                Log.Information("[사이드바/범주] 생성 건너뜀 reason=name_exists name={Name}", SidebarViewModel.NameForLog(name));
                CategoryNameConflict = NameTakenMessage(name);
                return;
            }

            Log.Information("[사이드바/범주] 생성 요청 name={Name} account={Account}", SidebarViewModel.NameForLog(name), LogPrivacy.MaskEmails(Email));
            // 권한이 거부된 계정이면 여기서 멈춘다.
            if (await PermissionGate.DenyIfUnauthorizedAsync(Email))
            {
                // A permission denial stops here, before any token is requested.
                Log.Information("[사이드바/범주] 생성 거절 reason=permission_denied account={Account}", LogPrivacy.MaskEmails(Email));
                return;
            }
            // A missing Graph token is treated as a failure and shows the notification.
            string? token = await _tokens.GetGraphAccessTokenAsync(Email);
            if (string.IsNullOrEmpty(token))
            {
                Log.Warning("[사이드바/범주] 생성 중단 — Graph 토큰 없음(실패 배너) name={Name} account={Account}", SidebarViewModel.NameForLog(name), LogPrivacy.MaskEmails(Email));
                HasCategoryError = true;
                return;
            }
            // New categories are created with the color preset "preset0".
            var outcome = await _categories.CreateMasterCategoryAsync(name, token, "preset0");
            if (outcome == RemoteNameCreateOutcome.AlreadyExists)
            {
                // A name taken on the server is reported like a local clash. The error flag is not
                // set, so the popup stays open.
                CategoryNameConflict = NameTakenMessage(name);
                return;
            }
            if (outcome == RemoteNameCreateOutcome.Created)
            {
                Log.Information("[사이드바/범주] 생성 완료 name={Name} account={Account}", SidebarViewModel.NameForLog(name), LogPrivacy.MaskEmails(Email));
                // Clearing the name also clears any conflict message before the popup closes and
                // the list refreshes.
                NewCategoryName = string.Empty;
                IsCreateCategoryOpen = false;
                await _nav.RefreshOutlookCategoriesAsync(Email, _categories, _tokens);
            }
            else
            {
                Log.Warning("[사이드바/범주] 생성 실패(API false) — 실패 배너 name={Name} account={Account}", SidebarViewModel.NameForLog(name), LogPrivacy.MaskEmails(Email));
                HasCategoryError = true;
            }
        }

        private async Task DeleteCategoryAsync(NavigatorViewModel.InboxFolderNode? node)
        {
            // Cleared first for the same reason as in CreateCategoryAsync, so every failure shows
            // its own notification.
            HasCategoryError = false;
            if (node is null || string.IsNullOrEmpty(Email) || IsGoogleAccount)
            {
                Log.Information("[사이드바/범주] 삭제 무동작 node={Node} account={Account} google={Google}",
                    SidebarViewModel.NameForLogOrNull(node?.Name) ?? "-", LogPrivacy.MaskEmails(Email ?? "-"), IsGoogleAccount);
                return;
            }

            await System.Threading.Tasks.Task.Yield();
            // Confirmation comes before the permission check and the token request, so a declined
            // dialog makes no calls.
            if (!IrreversibleConfirm.Ask("mail.category.delete", SidebarLoc.L("nav.deleteCategoryTitle"), SidebarLoc.L("nav.deleteCategoryConfirm", node.Name), SidebarLoc.L("common.delete")))
                return;

            Log.Information("[사이드바/범주] 삭제 요청 name={Name} account={Account}", SidebarViewModel.NameForLog(node.Name), LogPrivacy.MaskEmails(Email));
            if (await PermissionGate.DenyIfUnauthorizedAsync(Email))
            {
                Log.Information("[사이드바/범주] 삭제 거절 reason=permission_denied account={Account}", LogPrivacy.MaskEmails(Email));
                return;
            }
            string? token = await _tokens.GetGraphAccessTokenAsync(Email);
            if (string.IsNullOrEmpty(token))
            {
                Log.Warning("[사이드바/범주] 삭제 중단 — Graph 토큰 없음(실패 배너) name={Name} account={Account}", SidebarViewModel.NameForLog(node.Name), LogPrivacy.MaskEmails(Email));
                HasCategoryError = true;
                return;
            }
            // The category is deleted by its name. No server lookup or id is needed, unlike label
            // deletion.
            if (await _categories.DeleteMasterCategoryAsync(node.Name, token))
            {
                Log.Information("[사이드바/범주] 삭제 완료 name={Name} account={Account}", SidebarViewModel.NameForLog(node.Name), LogPrivacy.MaskEmails(Email));
                // The navigator list is refreshed only after a successful delete; a failure sets
                // the error flag instead.
                await _nav.RefreshOutlookCategoriesAsync(Email, _categories, _tokens);
            }
            else
            {
                Log.Warning("[사이드바/범주] 삭제 실패(API false) — 실패 배너 name={Name} account={Account}", SidebarViewModel.NameForLog(node.Name), LogPrivacy.MaskEmails(Email));
                HasCategoryError = true;
            }
        }

        /// <summary>상자 종류에 맞는 아이콘 카탈로그 키.</summary>
        public static string IconForInboxTypePublic(string inboxType) => IconForInboxType(inboxType);

        /// <summary>아이콘 카탈로그 키 — 받은 편지함 Inbox, 중요/별표 Star, 보낸 편지함 Send,
        /// 임시 보관함·스팸 Mail, 휴지통 Trash, 보관 Archive, 그 밖은 Folder.</summary>
        private static string IconForInboxType(string inboxType)
        {
            // The type is lowercased first, so "Received" and "received" give the same icon. "all
            // mail" and "all_mail" resolve to the same folder icon as the default arm.
            return inboxType.ToLowerInvariant() switch
            {
                "received" => "LanreraIcon.Inbox",
                "important" => "LanreraIcon.Star",
                "starred" => "LanreraIcon.Star",
                "sent" => "LanreraIcon.Send",
                "draft" => "LanreraIcon.Mail",
                "spam" => "LanreraIcon.Mail",
                "trash" => "LanreraIcon.Trash",
                "archive" => "LanreraIcon.Archive",
                "all mail" or "all_mail" => "LanreraIcon.Folder",
                _ => "LanreraIcon.Folder"
            };
        }
    }
}
