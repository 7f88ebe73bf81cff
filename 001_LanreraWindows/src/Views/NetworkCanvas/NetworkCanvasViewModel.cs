/*
 * Builds the contact network canvas for the connected mail accounts and creates organizations on
 * it. A load resolves the account list and syncs contacts. It then relinks pending organization
 * members and builds a snapshot. The snapshot merges contacts across accounts, attaches
 * organization membership and colour, and computes account, user and connection data. The snapshot
 * replaces the observable collections, and the layout positions gathered in _contactPositionsCache
 * are saved under the first account. Loading and applying both stop while the tour demo is active.
 * Organization creation picks its account through StoreAccountAsync: the session user, or else the
 * first connected account.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.NetworkCanvas;

public partial class NetworkCanvasViewModel(
    SessionManager session,
    NetworkCanvasStore store,
    GraphLayoutEngine layout,
    NetworkContactSync sync,
    IEmailRepository emails,
    ApiClient api,
    WebSocketManager ws,
    OrgProposalService orgProposal,
    Imap.MailBackendResolver backends,
    Imap.MailArchiveService mailArchive
) : ObservableObject, IMailCellHost
{
    private readonly SessionManager _session = session;
    private readonly NetworkCanvasStore _store = store;
    private readonly GraphLayoutEngine _layout = layout;
    private readonly NetworkContactSync _sync = sync;
    private readonly IEmailRepository _emails = emails;
    private readonly ApiClient _api = api;
    private readonly WebSocketManager _ws = ws;
    private readonly OrgProposalService _orgProposal = orgProposal;
    private readonly Imap.MailBackendResolver _backends = backends;
    private readonly Imap.MailArchiveService _mailArchiveService = mailArchive;
    /// <summary>
    /// Horizontal gap between account hub nodes in MakeAccountNodes; three accounts sit at x =
    /// -360, 0 and 360.
    /// </summary>
    private const double AccountHubSpacing = 360;
    
    // 기본 설정
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isRelatedEmailsLoading;
    [ObservableProperty] private bool _isLoadingRecent;
    /// <summary>Canvas zoom factor (1 = 100%); the view changes it with the mouse wheel within 0.2–3.0.</summary>
    [ObservableProperty] private double _zoom = 1.0;
    [ObservableProperty] private bool _isLoadingSubscriptions;

    internal const int MaxRecommendContacts = 2000;
    internal const int MaxRecommendDismissedSets = 2000;
    internal const int MaxSummaryMembers = 500;

    private const string ServerEmptyNote = "서버 빈 값 — 원인은 같은 요청의 서버 행(LLM 실패도 빈 값으로 올 수 있다)";
    internal const int MaxServerFailureBodyBytes = 4096;

    private int _mailCellSelectionRevision;
    private int _mailCellColorsRevision;
    private bool _mailCellColorsHooked;

    private OrgDetailModel? _orgDetailModel;
    private bool _orgDetailEmailRefreshQueued;
    private const uint NeutralGray = 0xFF808080;
    private const uint DragGhostFallbackArgb = 0xFF8E8E93;
    private bool _canvasThemeHooked;
    private bool _exitPromptOpen;
    private NetworkWorkspaceModel? _workspace;
    private IReadOnlyList<CanvasPillItem>? _colorModePills;
    private IReadOnlyList<CanvasPillItem>? _rightTabPills;
    private IAsyncRelayCommand? _requestAi;
    private OrgEditorCardModel? _orgEditor;
    private IRelayCommand? _openOrgEditor;
    private OrgEditorCardModel? _orgEditCard;
    private IRelayCommand<string>? _beginEditOrg;
    private const int DupPromptAnotherName = 0;
    private const int DupPromptCancel = 1;
    private List<object>? _mailRowsCache;
    private IAsyncRelayCommand? _mailDelete;
    private IAsyncRelayCommand? _mailArchive;
    private IAsyncRelayCommand? _mailSeen;
    private IRelayCommand? _clearMailSel;
    private IRelayCommand? _mailShare;
    private IRelayCommand? _mailRemind;
    private IRelayCommand? _mailLabel;
    private IRelayCommand? _mailShareTargets;
    private IRelayCommand? _mailRemindTargets;
    private IRelayCommand? _mailLabelTargets;
    private IAsyncRelayCommand? _unsubscribe;
    private IAsyncRelayCommand? _removeFromOrg;
    private bool _creatingOrgFromSelection;
    private IRelayCommand? _beginNewOrgFromSel;
    private IAsyncRelayCommand? _commitNewOrgFromSel;
    private IRelayCommand? _cancelNewOrgFromSel;
    private IAsyncRelayCommand<string>? _assignTo;
    private IRelayCommand? _closeOrg;
    private IAsyncRelayCommand? _rebuild;
    private IRelayCommand? _clearSel;
    private IAsyncRelayCommand? _newOrg;

    public CapsuleNode? UserNode { get; private set; }
    public ObservableCollection<CapsuleNode> AllContactNodes { get; } = [];
    public ObservableCollection<CapsuleNode> ContactNodes { get; } = [];
    public ObservableCollection<OrganizationNode> OrganizationNodes { get; } = [];
    public ObservableCollection<CanvasConnection> Connections { get; } = [];
    public ObservableCollection<CapsuleNode> AccountNodes { get; } = [];

    public ReplaceableCollection<EmailEntity> RelatedEmails { get; } = [];
    public ReplaceableCollection<EmailEntity> RecentEmails { get; } = [];

    [ObservableProperty] private NetworkTimeRange _selectedTimeRange = NetworkTimeRange.All;
    [ObservableProperty] private OrgRecommendationStage _recommendationStage = OrgRecommendationStage.Idle;

    /// <summary>
    /// Layout positions keyed by node id, ignoring case. BuildSnapshotAsync writes the layout
    /// engine's results here, overwriting any earlier entry for the same id, and LoadDataAsync then
    /// saves the whole dictionary.
    /// </summary>
    private readonly Dictionary<string, PointD> _contactPositionsCache = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<RenderBubble> RenderBubbles { get; private set; } = [];
    private HashSet<string> _subscriptionSenders = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<PackedBubble> _packed = [];
    private RectD _packBounds = RectD.Empty;
    private string _packSignature = "";
    private IReadOnlyDictionary<string, int> _peopleColorIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private readonly NetworkTourDemoSession _tourDemo = new();
    private readonly CanvasTutorialStateManager _tutorial = CanvasTutorialStateManager.Shared;
    private readonly Dictionary<string, SuggestionCardItem> _suggestionItemCache = new();
    private string _newOrgFromSelectionName = string.Empty;

    private static LocalizationManager? TryLocalization()
    {
        // Any exception from the service lookup becomes null, so both L overloads fall back to
        // returning the key.
        try { return AppServices.Get<LocalizationManager>(); }
        catch { return null; }
    }

    /// <summary>UI 표시 문자열 조회(없으면 키 자체 반환).</summary>
    public string L(string key) => TryLocalization()?.L(key) ?? key;
    /// <summary>{0}, {1} 서식 인자 조회(없으면 키 그대로, 인자는 .NET 서식 규칙).</summary>
    public string L(string key, params object[] args) => TryLocalization()?.L(key, args) ?? key;

    /// <summary>
    /// Delegates to the sync service; LoadDataAsync and StoreAccountAsync both take their account
    /// list from here, so they agree on which account comes first.
    /// </summary>
    private Task<IReadOnlyList<string>> ResolveAccountEmailsAsync(CancellationToken ct)
        => _sync.ResolveAccountEmailsAsync(ct);

    // 세션 사용자 계정, 없으면 캔버스가 읽는 첫 연결 계정
    private async Task<string?> StoreAccountAsync([CallerMemberName] string caller = "")
    {
        // Trimming makes a whitespace-only session email count as empty, so it falls through to
        // the connected accounts.
        var current = _session.CurrentUserEmail?.Trim();
        if (!string.IsNullOrEmpty(current)) return current;

        // No token is passed in from callers, so the lookup runs uncancellable.
        var fallback = (await ResolveAccountEmailsAsync(CancellationToken.None)).FirstOrDefault();
        if (fallback == null)
            Log.Warning("[NetworkCanvas] {Caller} — 쓸 계정이 없어 건너뜀(세션 사용자 · 연결 계정 모두 없음)", caller);
        else
            Log.Warning("[NetworkCanvas] {Caller} — 세션 사용자가 비어 있어 캔버스가 읽는 계정({Account})을 쓴다",
                caller, MaskForLog(fallback));
        // Null only when there is neither a session user nor any resolved account;
        // CreateOrganizationAsync treats that as "skip".
        return fallback;
    }

    // 최초 로딩 뷰모델
    public async System.Threading.Tasks.Task LoadDataAsync(bool forceRebuild = false, CancellationToken ct = default)
    {
        // While the demo is active, real data must not replace the demo collections; ApplySnapshot
        // repeats the same check.
        if (TourDemoActive) return;
        var accountEmails = await ResolveAccountEmailsAsync(ct);
        // With no accounts the method returns before IsLoading is set, so the existing canvas is
        // left as it is.
        if (accountEmails.Count == 0) return;
        // The first account is the key for organizations, memberships, saved positions and the
        // saved layout.
        string primary = accountEmails[0];

        IsLoading = true;

        try
        {
            // Sync runs first, so the store reads below see the refreshed contacts.
            await _sync.SyncAsync(accountEmails, forceRebuild, ct);

            // A relink failure is only logged; the snapshot is still built from whatever
            // memberships exist.
            try { await _store.RelinkPendingMembersAsync(primary, ct); }
            catch (Exception ex) { Log.Warning(ex, "[NetworkCanvas] 조직 멤버 재연결 실패 — 캔버스 로드는 계속"); }

            var snapshot = await BuildSnapshotAsync(accountEmails, ct);
            ApplySnapshot(snapshot);
            // Saving comes after ApplySnapshot, so the positions the layout just computed for this
            // load are what get persisted.
            await _store.SaveLayoutAsync(primary, _contactPositionsCache, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("[NetworkCanvas] 데이터 로드 실패 — {Kind} 계정 {Accounts}개",
                ex.GetType().Name, accountEmails.Count);
            AppStatus.Sensors.CanvasSensor.Failed("CanvasViewModel", "loadData");
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the loading indicator cannot
            // stick.
            IsLoading = false;
        }
    }
    
    // 이메일 필터 변경 시 재로딩
    public System.Threading.Tasks.Task ReloadDataWithTimeRangeAsync(CancellationToken ct = default)
    {
        // Always a plain, non-forced reload through the same path as the first load.
        return LoadDataAsync(false, ct);
    }

    // 스냅샷 빌드
    private async Task<CanvasSnapshot> BuildSnapshotAsync(
        IReadOnlyList<string> accountEmails,
        CancellationToken ct)
    {
        // Assumes at least one account; LoadDataAsync returns earlier when the list is empty.
        string primaryAccount = accountEmails[0];

        var memberships = await _store.ListMembershipsAsync(primaryAccount, ct);
        var orgEntities = await _store.ListOrganizationsAsync(primaryAccount, ct);
        // ToDictionary throws on a repeated meta id, which ends the load in LoadDataAsync's catch.
        var orgMeta = (await _store.LoadOrganizationMetaAsync(primaryAccount, ct))
            .ToDictionary(m => m.Id);
        // Saved positions are looked up by normalized email when the contact nodes are built
        // below.
        var savedPositions = await _store.LoadContactPositionsAsync(primaryAccount, ct);

        // 모든 계정 수신자 병합 (이메일주소 중복제거)
        var merged = new Dictionary<string, MergedContact>(StringComparer.OrdinalIgnoreCase);
        // Each contact is merged under its normalized email. The first contact seen supplies the
        // node id, counts are summed, and the first non-empty display name is kept. For example,
        // a@x with 5 mails under account A and 3 under account B becomes one entry with EmailCount
        // 8 and RelatedAccounts {A, B}.
        foreach (var account in accountEmails)
        {
            string normalizedAccount = NetworkCanvasStore.NormalizeEmail(account);
            var accountContacts = await _store.ListContactsAsync(account, ct);
            foreach (var c in accountContacts)
            {
                var email = NetworkCanvasStore.NormalizeEmail(c.PrimaryEmail);
                if (string.IsNullOrEmpty(email)) continue;

                // Only the metric with period "all" counts; a contact without one adds 0.
                var metric = c.Metrics.FirstOrDefault(m => m.PeriodType == "all");
                var count = metric == null ? 0 : metric.SentCount + metric.ReceivedCount;

                if (!merged.TryGetValue(email, out var entry))
                {
                    entry = new MergedContact(email, c.Id.ToString());
                    merged[email] = entry;
                }

                entry.RelatedAccounts.Add(normalizedAccount);
                // AccountEmails is a list, so it needs an explicit duplicate check;
                // RelatedAccounts is a set and needs none.
                if (!entry.AccountEmails.Contains(normalizedAccount))
                    entry.AccountEmails.Add(normalizedAccount);
                entry.EmailCount += count;
                if (string.IsNullOrEmpty(entry.DisplayName) &&
                    !string.IsNullOrEmpty(c.DisplayName))
                    entry.DisplayName = c.DisplayName;
            }
        }

        // 연락처별 소속 조직 (저장 순서 보존)
        var memberOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var orgsByEmail = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in memberships)
        {
            // Membership rows missing their organization, their contact or an email are skipped.
            if (m.Organization == null || m.Contact == null) continue;
            var orgId = m.Organization.Id.ToString();
            var email = NetworkCanvasStore.NormalizeEmail(m.Contact.PrimaryEmail);
            if (email.Length == 0) continue;
            if (!memberOf.TryGetValue(orgId, out var list))
            {
                list = [];
                memberOf[orgId] = list;
            }
            if (!list.Contains(email)) list.Add(email);

            if (!orgsByEmail.TryGetValue(email, out var ids))
            {
                ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                orgsByEmail[email] = ids;
            }
            ids.Add(orgId);
        }

        // 조직 노드
        var organizationNodes = new List<OrganizationNode>();
        // An org without meta sits at the origin with width 220 and a height sized for its member
        // count.
        foreach (var entity in orgEntities)
        {
            string id = entity.Id.ToString();
            orgMeta.TryGetValue(id, out var meta);
            var members = memberOf.TryGetValue(id, out var ml) ? ml : [];
            var bubble = new OrganizationNode
            {
                Id = id,
                Name = entity.Name,
                Position = meta == null ? new PointD(0, 0) : new PointD(meta.PositionX ?? 0, meta.PositionY ?? 0),
                Size = meta == null ? new SizeD(220, OrganizationCardLayout.RequiredHeight(members.Count)) : new SizeD(meta.Width ?? 220, meta.Height ?? OrganizationCardLayout.RequiredHeight(members.Count)),
                MemberEmails = members,
                ColorHex = meta?.ColorHex,
                DescriptionText = meta?.DescriptionText,
                CategorizationReason = meta?.CategorizationReason,
            };
            organizationNodes.Add(bubble);
        }
        // Also throws on a repeated org id, ending the load like the meta lookup above.
        var orgColor = organizationNodes.ToDictionary(o => o.Id, o => o.ColorHex);

        // 연락처 노드
        var contactNodes = new List<CapsuleNode>();
        // Sorting by email with ordinal comparison gives the layout the same node order on every
        // load.
        foreach (var m in merged.Values.OrderBy(m => m.Email, StringComparer.Ordinal))
        {
            // 주조직은 조직 멤버십에서 정한다(최소 ID 조직).
            var orgIds = orgsByEmail.TryGetValue(m.Email, out var ids)
                ? new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The smallest id in ordinal string order wins, so "10" comes before "9". The contact
            // gets that org's colour, or null if it has no orgs, the org is not among the listed
            // organizations, or the org has no colour.
            var primaryOrgId = orgIds.Count == 0
                ? null
                : orgIds.OrderBy(id => id, StringComparer.Ordinal).First();
            string? color = primaryOrgId is null
                ? null
                : orgColor.GetValueOrDefault(primaryOrgId);
            var node = new CapsuleNode
            {
                Id = m.NodeId,
                Email = m.Email,
                DisplayName = string.IsNullOrEmpty(m.DisplayName) ? null : m.DisplayName,
                IsUser = false,
                IsAccount = false,
                EmailCount = m.EmailCount,
                RelatedAccounts = m.RelatedAccounts,
                AccountEmails = m.AccountEmails,
                OrganizationIds = orgIds,
                ColorHex = color,
                Position = savedPositions.TryGetValue(m.Email, out var pos) ? pos : new PointD(0, 0),
            };
            contactNodes.Add(node);
        }

        var accountNodes = MakeAccountNodes(accountEmails);
        var userNode = MakeUserNode(accountEmails);

        var contactList = contactNodes.ToList();
        // Layout results go into the cache only; any node id that is absent keeps its earlier
        // cached value.
        foreach (var (nodeId, pos) in GraphLayoutEngine.ArrangeContacts(contactList, organizationNodes))
            _contactPositionsCache[nodeId] = pos;

        var connections = GraphLayoutEngine.MakeConnections(
            accountNodes,
            contactList,
            organizationNodes);

        return new CanvasSnapshot(
            contactList,
            organizationNodes,
            connections,
            accountNodes,
            userNode);
    }

    // 계정 허브 노드 만들기(원점 기준 좌우 대칭 가로 배치)
    private static List<CapsuleNode> MakeAccountNodes(IReadOnlyList<string> accountEmails)
    {
        // Hubs are centred on x = 0 using x = (i - (count-1)/2) * 360; two accounts land at -180
        // and 180.
        var nodes = new List<CapsuleNode>(accountEmails.Count);
        int count = accountEmails.Count;
        for (int i = 0; i < count; i++)
        {
            string email = NetworkCanvasStore.NormalizeEmail(accountEmails[i]);
            // An account that normalizes to empty is skipped, but its slot still counts in the
            // centring, leaving a gap.
            if (email.Length == 0) continue;
            double x = (i - (count - 1) / 2d) * AccountHubSpacing;
            nodes.Add(new CapsuleNode
            {
                Id = "account_" + email,
                Email = email,
                DisplayName = email,
                IsUser = true,
                IsAccount = true,
                Position = new PointD(x, 0),
                RelatedAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { email },
                EmailCount = 0,
                AccountEmails = [email],
            });
        }
        return nodes;
    }

    private static CapsuleNode? MakeUserNode(IReadOnlyList<string> accountEmails)
    {
        // The user node uses the first non-empty normalized account as its email and relates to
        // all of them. It is null when none remain.
        var normalized = accountEmails
            .Select(NetworkCanvasStore.NormalizeEmail)
            .Where(e => e.Length > 0)
            .ToList();
        if (normalized.Count == 0) return null;

        return new CapsuleNode
        {
            Id = "user",
            Email = normalized[0],
            DisplayName = "Me",
            IsUser = true,
            IsAccount = false,
            Position = new PointD(0, 0),
            RelatedAccounts = new HashSet<string>(normalized, StringComparer.OrdinalIgnoreCase),
            EmailCount = 0,
            AccountEmails = normalized,
        };
    }

    private void ApplySnapshot(CanvasSnapshot snapshot)
    {
        if (TourDemoActive) return;
        // AllContactNodes and ContactNodes are filled with the same node instances from the
        // snapshot. Clearing and re-adding raises a change per item, and RaiseGraphChanged is
        // raised once after every collection is replaced.
        AllContactNodes.Clear();
        foreach (var n in snapshot.AllContactNodes) AllContactNodes.Add(n);
        ContactNodes.Clear();
        foreach (var n in snapshot.AllContactNodes) ContactNodes.Add(n);
        OrganizationNodes.Clear();
        foreach (var n in snapshot.OrganizationNodes) OrganizationNodes.Add(n);
        AccountNodes.Clear();
        foreach (var n in snapshot.AccountNodes) AccountNodes.Add(n);
        UserNode = snapshot.UserNode;
        Connections.Clear();
        foreach (var c in snapshot.Connections) Connections.Add(c);
        RaiseGraphChanged();
    }

    // 조직 만들기 — 저장소에 조직을 만들고 결과를 돌려준다(쓸 계정이 없으면 null)
    public async Task<NetworkCanvasStore.CreatedOrganization?> CreateOrganizationAsync(
        string name,
        IReadOnlyList<string> memberEmails,
        string? descriptionText = null,
        string? categorizationReason = null,
        string? colorHex = null,
        string origin = "manual")
    {
        // Without a usable account the store is never called and null is returned.
        var email = await StoreAccountAsync();
        if (string.IsNullOrEmpty(email)) return null;

        Log.Information("[NetworkCanvas] 조직 만들기 — name={Name} 멤버 {N}명 color={Color} origin={Origin}",
            OrgNameForLog(name), CountForLog(memberEmails), colorHex ?? "(자동)", origin);

        var result = await _store.CreateOrganizationAsync(
            email, name, memberEmails, descriptionText, categorizationReason, colorHex, default, origin);
        // A null store result is logged and passed back unchanged to the caller.
        if (result is null)
            Log.Warning("[NetworkCanvas] 조직 만들기 결과 없음(null) — name={Name} account={Account}",
                OrgNameForLog(name), MaskForLog(email));
        else
            Log.Information("[NetworkCanvas] 조직 만들기 완료 — org={Org} name={Name} 멤버 {N}명",
                result.Id, OrgNameForLog(result.Name), CountForLog(result.MemberEmails));
        return result;
    }
}
