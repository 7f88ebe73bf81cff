/*
 * Colors the canvas bubbles, keeps the tutorial's phases and demo graph in step with the canvas,
 * and builds the pill, label and organization-card values the panels bind to. Most values here
 * come from the lazily built Workspace model, and creating it also wires the collection and
 * property handlers that raise change notifications for the derived properties below. The tutorial
 * demo swaps the contents of the node and mail collections and later restores them, then reloads
 * the real graph. Localized text goes through LocStr/LocFmt, which fall back to the given English
 * string when no localization manager can supply one.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.NetworkCanvas;

public partial class NetworkCanvasViewModel : ObservableObject, IMailCellHost
{
    // ── 메일 셀 계약 ──

    public IMailRow? OpenedMail => Workspace.OpenedEmail;

    /// <summary>
    /// A row that is not an EmailEntity makes the `as` cast yield null, so passing one clears the
    /// opened mail rather than setting it.
    /// </summary>
    public void OpenMail(IMailRow row) => Workspace.OpenedEmail = row as EmailEntity;

    public void CloseMail() => Workspace.OpenedEmail = null;

    /// <summary>
    /// 캔버스 재진입 — 남은 메일 오버레이 상태를 비운다.
    /// </summary>
    public void ClearOpenedMailOnEnter()
    {
        // Returns early when nothing is open, so the log line below is written only when there is
        // overlay state to clear.
        if (Workspace.OpenedEmail == null)
        {
            return;
        }

        Serilog.Log.Information("[Canvas] 재진입 — 남은 메일 오버레이 상태를 비운다");
        Workspace.OpenedEmail = null;
    }

    // ── 버블 색 ──

    private (uint First, uint Second) ChosenColors(PackedBubble b)
    {
        // Both ends of the bubble get a color; only Account mode can return two different colors,
        // giving the bubble a second tint.
        switch (Workspace.ColorMode)
        {
            // People and Subscriptions share the per-person palette color, so a person keeps the
            // same color in both modes.
            case PeopleColorMode.People:
            case PeopleColorMode.Subscriptions:
                {
                    var color = NetworkWorkspaceTheme.PaletteRgba(PeopleIndexFor(b.Email)).ToArgb();
                    return (color, color);
                }

            case PeopleColorMode.Account:
                {
                    // Ordinal sorting makes the pair stable no matter what order the accounts
                    // arrive in; e.g. {"b@x", "a@x"} becomes a@x first and b@x second.
                    var accounts = b.RelatedAccounts.OrderBy(a => a, StringComparer.Ordinal).ToList();
                    // With no accounts, ElementAtOrDefault yields null, AccountColor returns
                    // Neutral, and both ends end up Neutral.
                    var first = AccountColor(accounts.ElementAtOrDefault(0));
                    // A single account reuses the first color, so the bubble is drawn in one
                    // color.
                    var second = accounts.Count > 1 ? AccountColor(accounts[1]) : first;
                    return (first, second);
                }

            case PeopleColorMode.Organization:
                {
                    // A contact in no organization is drawn Neutral; otherwise the bubble's own
                    // ColorHex is used.
                    var color = (b.OrganizationIds.Count == 0
                        ? NetworkWorkspaceTheme.Neutral
                        : NetworkWorkspaceTheme.HexRgba(b.ColorHex)).ToArgb();
                    return (color, color);
                }

            default:
                // Any mode not listed above gets the same gray on both ends.
                return (NeutralGray, NeutralGray);
        }
    }

    private static uint AccountColor(string? account)
    {
        if (string.IsNullOrEmpty(account))
        {
            return NetworkWorkspaceTheme.Neutral.ToArgb();
        }

        return NetworkWorkspaceTheme.PersonColor(account).ToArgb();
    }

    /// <summary>사람 색 인덱스를 팔레트로 풀어 돌려준다.</summary>
    public uint PersonColorFor(string email) => NetworkWorkspaceTheme.PaletteRgba(PeopleIndexFor(email)).ToArgb();

    /// <summary>팔레트 안 인덱스를 Hex 로 풀어 돌려준다.</summary>
    internal string PersonColorHexFor(string email) => NetworkWorkspaceTheme.PaletteRgba(PeopleIndexFor(email)).ToHex();

    /// <remarks>팔레트 안 인덱스를 돌려준다. 고정된 인덱스가 없으면 이메일에서 계산한다.</remarks>
    private int PeopleIndexFor(string email) =>
        _peopleColorIndex.TryGetValue(email, out var index)
            ? index
            : NetworkWorkspaceTheme.PeopleColorIndex(email);

    /// <summary>
    /// Builds the drag preview: the color and radius of the dragged person's bubble, plus a glyph
    /// that is the dragged count when dragging several, or the name's first letter when dragging
    /// one.
    /// </summary>
    public (uint Argb, double Radius, string Glyph) DragGhost(string email, int count)
    {
        var bubble = default(RenderBubble?);
        foreach (var b in RenderBubbles)
        {
            // Matching ignores case, so the e-mail passed in may differ in casing from the
            // bubble's.
            if (string.Equals(b.Email, email, StringComparison.OrdinalIgnoreCase))
            {
                bubble = b;
                break;
            }
        }

        // For example, count 3 gives "3"; count 1 with the name "alice" gives "A"; when no bubble
        // is found with count 1 the glyph is an empty string.
        var name = count > 1 ? count.ToString(CultureInfo.InvariantCulture) : FirstLetterUpper(bubble?.Name);
        // When no bubble matches, the fixed gray literal and radius 16 are used so the ghost can
        // still be drawn.
        return (bubble?.Argb ?? 0xFF8E8E93u, bubble?.Radius ?? 16.0, name);
    }

    internal static string FirstLetterUpper(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        // GetNextTextElement takes the first whole text element, so a surrogate pair or a letter
        // with combining marks is not split before upper-casing.
        return StringInfo.GetNextTextElement(name).ToUpperInvariant();
    }

    /// <summary>
    /// 캔버스 바탕색 — 테마(라이트/다크)를 따라간다.
    /// 테마가 바뀌면 <c>CanvasPalette</c> 변경 알림을 올린다.
    /// </summary>
    public CanvasPaletteArgb CanvasPalette
    {
        get
        {
            // The theme subscription is attached on the first read, and the flag keeps later reads
            // from adding the same handler again.
            var theme = LanreraThemeManager.Shared;
            if (!_canvasThemeHooked)
            {
                _canvasThemeHooked = true;
                // Raising the change for CanvasPalette makes bindings read the getter again, which
                // picks up the new EffectiveIsDark value.
                theme.ThemeChanged += (_, __) => OnPropertyChanged(nameof(CanvasPalette));
            }

            return NetworkWorkspaceTheme.CanvasPalette(theme.EffectiveIsDark);
        }
    }

    // ── 튜토리얼 데모 세션 ──

    public bool TourDemoActive { get; private set; }

    /// <summary>
    /// The demo session's copy of the related mails, separate from the RelatedEmails collection the
    /// canvas shows.
    /// </summary>
    internal IReadOnlyList<EmailEntity> TourDemoRelatedEmails => _tourDemo.RelatedEmails;

    /// <remarks>
    /// 가짜 관계망을 만들어 띄운다. 이미 활성이면 아무 일도 하지 않는다.<br/>
    /// 교체는 인스턴스를 비우지 않고 컬렉션 내용만 갈아 끼운다.
    /// </remarks>
    public void ActivateTourDemo()
    {
        if (TourDemoActive)
        {
            return;
        }

        // The current collections are copied with ToList before the swap, so the session holds its
        // own lists and not the collections about to be cleared.
        var demo = _tourDemo.MakeDemo(new NetworkTourDemoSession.Graph(
            AllContactNodes.ToList(), ContactNodes.ToList(), OrganizationNodes.ToList(), RelatedEmails.ToList()));
        // The flag is set before the swap, so a second call during or after it returns at the
        // guard above.
        TourDemoActive = true;
        ReplaceGraphCollections(demo);
    }

    /// <remarks>
    /// 백업이 있으면 원본으로 되돌리고, 이어서 관계망을 다시 읽는다.
    /// </remarks>
    public void DeactivateTourDemo()
    {
        if (!TourDemoActive)
        {
            return;
        }

        // The flag is cleared first so a repeated call stops at the guard, even if Restore yields
        // nothing.
        TourDemoActive = false;
        var restored = _tourDemo.Restore();
        if (restored is not null)
        {
            // A null result means there is nothing to put back; the reload below still runs in
            // that case.
            ReplaceGraphCollections(restored);
        }

        // The graph is reloaded whether or not the restore happened.
        LoadDataAsync(true); // 원본 관계망
    }

    private void ReplaceGraphCollections(NetworkTourDemoSession.Graph g)
    {
        // Each collection is cleared and refilled in place rather than replaced, so anything
        // holding or bound to these instances keeps working.
        AllContactNodes.Clear();
        foreach (var n in g.All)
        {
            AllContactNodes.Add(n);
        }

        ContactNodes.Clear();
        foreach (var n in g.Contacts)
        {
            ContactNodes.Add(n);
        }

        OrganizationNodes.Clear();
        foreach (var o in g.Orgs)
        {
            OrganizationNodes.Add(o);
        }

        RelatedEmails.ReplaceAll(g.Related);
        // One graph-changed signal is raised after all four collections are refilled, not after
        // each one.
        RaiseGraphChanged();
    }

    // ── 튜토리얼 단계 머신 ──

    /// <summary>단계가 바뀔 때 올라온다.</summary>
    public event System.Action? TutorialPhaseChanged;

    public void SubscribeTutorial()
    {
        // Removing before adding keeps repeated calls to a single subscription; removing a handler
        // that is not attached does nothing in C#.
        _tutorial.PhaseChanged -= OnTutorialPhaseChanged;
        _tutorial.PhaseChanged += OnTutorialPhaseChanged;
    }

    public void UnsubscribeTutorial() => _tutorial.PhaseChanged -= OnTutorialPhaseChanged;

    /// <summary>
    /// The phase value is dropped; listeners re-read the phase properties below.
    /// </summary>
    private void OnTutorialPhaseChanged(CanvasTutorialPhase _) => TutorialPhaseChanged?.Invoke();

    public bool ShowTutorialIntro => _tutorial.Phase == CanvasTutorialPhase.NetworkIntro;

    public bool ShowNextTutorialButton => _tutorial.Phase == CanvasTutorialPhase.CanvasExplore;

    /// <remarks>캔버스 탐색과 AI 조직 구성 단계에서는 나가기 전에 확인을 띄운다.</remarks>
    public bool KeepsExitPrompt
    {
        get
        {
            var phase = _tutorial.Phase;
            // Only these two phases ask before leaving; NetworkIntro counts as active but does not
            // prompt.
            return phase is CanvasTutorialPhase.CanvasExplore or CanvasTutorialPhase.AiOrgProposal;
        }
    }

    /// <summary>튜토리얼이 진행 중인가.</summary>
    public bool IsTutorialActive
    {
        get
        {
            var phase = _tutorial.Phase;
            return phase is CanvasTutorialPhase.NetworkIntro or CanvasTutorialPhase.CanvasExplore or CanvasTutorialPhase.AiOrgProposal;
        }
    }

    /// <summary>AI 조직 구성 단계에 들어섰고 아직 요청하지 않았을 때 자동 요청해야 하는가.</summary>
    public bool NeedsOrgSuggestionAutoRequest =>
        _tutorial.Phase == CanvasTutorialPhase.AiOrgProposal && !_tutorial.HasRequestedOrgSuggestion;

    /// <summary>요청을 보냈지만 돌아온 제안이 없고 응답을 기다리지도 않는다.</summary>
    public bool IsStuckAfterOrgSuggestion =>
        _tutorial.Phase == CanvasTutorialPhase.AiOrgProposal && _tutorial.HasRequestedOrgSuggestion &&
        Workspace.Suggestions.Count == 0 && !Workspace.IsRequestingSuggestions;

    /// <summary>튜토리얼 조직 제안 요청 — 조직 탭을 띄우고 요청을 표시한 뒤 보낸다.</summary>
    public void RequestTutorialOrgSuggestions()
    {
        // The organization tab is shown so the incoming suggestions are visible.
        RightTabOrganization = true;
        // Marking before sending makes NeedsOrgSuggestionAutoRequest false at once, so a second
        // automatic request is not sent while this one is in flight.
        _tutorial.MarkOrgSuggestionRequested();
        // The task is discarded, so this returns without waiting for the suggestions.
        _ = Workspace.RequestSuggestionsAsync(RecommendationMode.Tutorial); // AI 조직 튜토리얼 모드
    }

    public void StartTutorial()
    {
        // The intro is recorded as shown before the dismiss notification is sent.
        _tutorial.MarkNetworkIntroShown();
        _tutorial.NotifyDismissNetworkIntro();
    }

    public void GoNextTutorial() => _tutorial.NotifyChooseNextTutorial();

    public void StayOnCanvas() => _tutorial.NotifyChooseStayCanvas();

    /// <summary>나가기 확인 선택지(다음으로 가기·캔버스 더 살펴보기·취소).</summary>
    public IReadOnlyList<PromptChoice> ExitPromptChoices => new[]
    {
        new PromptChoice(L("network.moveToNext"), PromptRole.Prominent),
        new PromptChoice(L("network.exploreCanvasMore"), PromptRole.Normal),
        new PromptChoice(L("common.cancel"), PromptRole.Cancel),
    };

    /// <summary>
    /// 현재 튜토리얼 단계가 나가기 확인을 요구하는 단계면 확인을 띄운다.
    /// </summary>
    public void PresentExitPromptIfKept()
    {
        if (!KeepsExitPrompt)
        {
            return;
        }

        PresentExitPrompt();
    }

    public void PresentExitPrompt()
    {
        // This flag guards against showing a second prompt while one is already open.
        if (_exitPromptOpen)
        {
            Serilog.Log.Information("[Network/Tutorial] 종료 안내 → skipped(already_open)");
            return; // 이미 뜬 확인 창이 있으면 이중으로 띄우지 않는다
        }

        _exitPromptOpen = true;
        int choice;
        try
        {
            choice = UserPrompt.Ask(
                L("network.aiOrgDone"),
                L("network.exitPromptMessage"),
                ExitPromptChoices);
        }
        finally
        {
            // Because the flag is reset in finally, a prompt that throws does not leave later
            // prompts blocked.
            _exitPromptOpen = false; // 항상 해제된다(예외까지)
        }

        // -1 is logged as no_choice; any value other than 0, 1 or -1 is logged as cancel. Neither
        // leads to any action below.
        var choiceName = choice switch { 0 => "next", 1 => "stay", -1 => "no_choice", _ => "cancel" };
        Serilog.Log.Information("[Network/Tutorial] 종료 안내 → {Choice}", choiceName);
        if (choice == 0)
        {
            GoNextTutorial();
            return;
        }

        if (choice == 1)
        {
            StayOnCanvas();
        }
    }

    /// <summary>
    /// The model is built on the first read, so the handlers in CreateWorkspace are attached once
    /// per view model.
    /// </summary>
    public NetworkWorkspaceModel Workspace => _workspace ??= CreateWorkspace();

    private NetworkWorkspaceModel CreateWorkspace()
    {
        var ws = new NetworkWorkspaceModel(this);
        ws.PropertyChanged += OnWorkspaceModelPropertyChanged;
        // These handlers refresh the selection and mail facades whenever the workspace's selection
        // sets change.
        ws.SelectedContactEmails.CollectionChanged += delegate { RefreshSelectionFacade(); };
        ws.SelectedMailIds.CollectionChanged += delegate { RefreshMailSelectionFacade(); };
        // Suggestion changes affect the suggestion cards, the no-organizations flag and the
        // dashboard empty state, so all three are announced together.
        ws.Suggestions.CollectionChanged += delegate
        {
            OnPropertyChanged(nameof(SuggestionCards));
            OnPropertyChanged(nameof(HasNoOrganizations));
            OnPropertyChanged(nameof(ShowDashboardEmptyState));
        };
        // The mail-list and loading hooks below are attached only when Workspace is first read,
        // not when the view model is constructed.
        RelatedEmails.CollectionChanged += delegate { RefreshMailListFacade(); };
        RecentEmails.CollectionChanged += delegate { RefreshMailListFacade(); };
        // The view model's own loading flags feed the mail loading and empty-state properties, so
        // changes to them are passed on here.
        PropertyChanged += delegate(object? _, PropertyChangedEventArgs e)
        {
            // 메일 로딩 — ShowMailLoading/ShowMailEmptyState 를 함께 갱신한다.
            if (e.PropertyName == nameof(IsLoadingRecent) || e.PropertyName == nameof(IsRelatedEmailsLoading))
            {
                OnPropertyChanged(nameof(ShowMailLoading));
                OnPropertyChanged(nameof(ShowMailEmptyState));
            }
        };
        // The org detail hooks and mail-cell color hooks come last, after the workspace handlers
        // are in place.
        HookOrgDetailFacade(ws);
        SubscribeOrgDetailWorkspace(ws);
        HookMailCellColors();
        return ws;
    }

    /// <summary>컬러 모드 알약.</summary>
    public IReadOnlyList<CanvasPillItem> ColorModePills => _colorModePills ??=
        Enum.GetValues<PeopleColorMode>().Select(mode => new CanvasPillItem(
            ColorModeTitle(mode),
            null,
            () => Workspace.ColorMode == mode,
            () => Workspace.ColorMode = mode)).ToList();

    /// <summary>오른쪽 패널 탭.</summary>
    public IReadOnlyList<CanvasPillItem> RightTabPills => _rightTabPills ??=
        Enum.GetValues<RightPaneTab>().Select(tab => new CanvasPillItem(
            RightTabTitle(tab),
            RightTabIconKey(tab),
            () => Workspace.RightTab == tab,
            () => Workspace.RightTab = tab)).ToList();

    /// <summary>
    /// Modes without a fixed key build their key from the enum name; e.g. Subscriptions looks up
    /// "network.subscriptions" and falls back to "Subscriptions".
    /// </summary>
    private static string ColorModeTitle(PeopleColorMode mode) => mode switch
    {
        PeopleColorMode.People => LocStr("network.people", "People"),
        PeopleColorMode.Account => LocStr("network.colorModeAccount", "By Account"),
        PeopleColorMode.Organization => LocStr("network.organization", "Organization"),
        _ => LocStr(FallbackModeKey(mode), mode.ToString()),
    };

    /// <remarks>모드 이름의 첫 글자를 소문자로 바꿔 <c>network.</c> 키를 만든다.</remarks>
    private static string FallbackModeKey(PeopleColorMode mode)
    {
        var leaf = mode.ToString();
        // Only the first character is lower-cased and the rest stays as it is, so "OrgTree" would
        // give "network.orgTree".
        return $"network.{char.ToLowerInvariant(leaf[0])}{leaf[1..]}";
    }

    /// <summary>
    /// Every tab other than Mail gets the Organization title.
    /// </summary>
    private static string RightTabTitle(RightPaneTab tab) => tab switch
    {
        RightPaneTab.Mail => LocStr("network.mail", "Mail"),
        _ => LocStr("network.organization", "Organization"),
    };

    /// <summary>
    /// 조직 제안 요청 — 워크스페이스에 위임한다.
    /// </summary>
    public Task RequestSuggestionsAsync(bool byMailType, bool allScope, string? note)
        => Workspace.RequestSuggestionsAsync(
            byMailType ? RecommendationGranularity.ByMailType : RecommendationGranularity.ByOrganization,
            allScope ? RecommendationScope.AllEmails : RecommendationScope.SelectedOnly,
            note);

    /// <summary>
    /// Every tab other than Mail gets the stack icon.
    /// </summary>
    private static string RightTabIconKey(RightPaneTab tab) => tab switch
    {
        RightPaneTab.Mail => "LanreraIcon.TrayFull",
        _ => "LanreraIcon.RectangleStack",
    };

    /// <summary>
    /// This and the following toggles work like radio buttons: setting true switches the mode, and
    /// setting false is ignored, because another toggle turning on already changes the mode.
    /// </summary>
    public bool ColorModePeople { get => Workspace.ColorMode == PeopleColorMode.People; set { if (value) { Workspace.ColorMode = PeopleColorMode.People; } } }

    public bool ColorModeAccount { get => Workspace.ColorMode == PeopleColorMode.Account; set { if (value) { Workspace.ColorMode = PeopleColorMode.Account; } } }

    public bool ColorModeOrganization { get => Workspace.ColorMode == PeopleColorMode.Organization; set { if (value) { Workspace.ColorMode = PeopleColorMode.Organization; } } }

    public bool RightTabOrganization { get => Workspace.RightTab == RightPaneTab.Organization; set { if (value) { Workspace.RightTab = RightPaneTab.Organization; } } }

    public bool RightTabMail { get => Workspace.RightTab == RightPaneTab.Mail; set { if (value) { Workspace.RightTab = RightPaneTab.Mail; } } }

    public bool IsOrganizationScope => Workspace.Scope.ScopeKind == NetworkScope.Kind.Organization;

    // ── 선택 UI 파사드 ──

    public bool HasSelection => Workspace.SelectedContactEmails.Count > 0;

    /// <summary>
    /// While subscriptions are still loading this stays false, so an empty-state message does not
    /// show before the data arrives.
    /// </summary>
    public bool HasNoContacts => !IsLoadingSubscriptions && Workspace.Contacts(Workspace.Scope).Count == 0;

    /// <summary>
    /// The count is passed both as the format argument and inside the English fallback.
    /// </summary>
    public string SelectionLabel => LocStr("network.selectedCount", Workspace.SelectedContactEmails.Count, $"{Workspace.SelectedContactEmails.Count} selected");

    /// <remarks>좌측 선택 패널 헤더의 "<c>N selected</c>".</remarks>
    public string SelectedPeopleLabel => LocStr("network.selectedPeopleCount", Workspace.SelectedContactEmails.Count, $"{Workspace.SelectedContactEmails.Count} selected");

    /// <remarks>좌측 목록이 비었을 때의 문구 — 조직 선택 중에는 조직 전용 문구를 낸다.</remarks>
    public string EmptyPeopleText => IsOrganizationScope ? LocStr("network.orgNoPeople", "No people in this organization") : LocStr("network.noPeople", "No people to show");

    /// <summary>
    /// True when at least one selected person belongs to any organization.
    /// </summary>
    public bool CanRemoveFromOrganization => Workspace.SelectedContactEmails.Any(e => OrgIdsOf(e).Count > 0);

    private IReadOnlyList<string> OrgIdsOf(string email)
    {
        // Both sides are normalized and then compared without case, so two spellings of the same
        // address match; a person who is not found gives an empty list.
        var contact = AllContactNodes.FirstOrDefault(c =>
            string.Equals(NetworkCanvasStore.NormalizeEmail(c.Email), NetworkCanvasStore.NormalizeEmail(email), StringComparison.OrdinalIgnoreCase));
        // A copy of the ids is returned, not the node's own collection.
        return contact?.OrganizationIds.ToList() ?? new List<string>();
    }

    public string CanvasSummary
    {
        get
        {
            var contacts = Workspace.Contacts(Workspace.Scope);
            // Accounts are counted once across all contacts; e.g. A with {acc1, acc2} and B with
            // {acc2} gives 2 contacts and 2 accounts. Distinct uses the default comparer here, so
            // it is case-sensitive.
            var accountCount = contacts.SelectMany(c => c.RelatedAccounts).Distinct().Count();
            return LocStr("network.bubbleSummary", contacts.Count, accountCount, $"Total {contacts.Count} · {accountCount} accounts");
        }
    }

    // ── Organization side ──

    public IReadOnlyList<OrganizationCardItem> OrganizationCards => OrganizationNodes.Select(o => new OrganizationCardItem(o, this)).ToList();

    public IReadOnlyList<SuggestionCardItem> SuggestionCards
    {
        get
        {
            // The cache is keyed by suggestion Id, so the same suggestion keeps the same card
            // object across reads.
            var list = Workspace.Suggestions.ToList();
            var liveIds = list.Select(s => s.Id).ToHashSet();
            // Entries whose Id no longer appears are dropped first; e.g. live {1,2} with cache
            // {1,3} removes 3, reuses 1 and creates 2.
            foreach (var stale in _suggestionItemCache.Keys.Where(k => !liveIds.Contains(k)).ToList())
            {
                _suggestionItemCache.Remove(stale);
            }

            return list.Select(s =>
            {
                if (!_suggestionItemCache.TryGetValue(s.Id, out var item))
                {
                    item = new SuggestionCardItem(s, Workspace);
                    _suggestionItemCache[s.Id] = item;
                }

                return item;
            }).ToList();
        }
    }

    /// <summary>
    /// Counts as empty only when there are no saved organizations and no pending suggestions.
    /// </summary>
    public bool HasNoOrganizations => OrganizationNodes.Count == 0 && Workspace.Suggestions.Count == 0;

    /// <summary>
    /// The count is formatted with the current culture.
    /// </summary>
    public string OrganizationCountText => OrganizationNodes.Count.ToString();

    public bool CanDeleteAllOrgs => OrganizationNodes.Count > 0;

    public string AiSummaryLabel => LocStr("network.aiSummary", "AI Summary");

    public string AiSummaryEmptyText => LocStr("network.aiSummaryEmpty", "No AI summary yet.");

    public string EditNameColorTip => LocStr("network.editNameColor", "Edit name & color");

    private static string LocStr(string key, string fallback)
    {
        try
        {
            // The fallback is used when the manager is missing, when it returns null, or when the
            // lookup throws.
            return AppServices.Get<LocalizationManager>()?.L(key) ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private static string LocStr(string key, object arg, string fallback) => LocFmt(key, fallback, arg);

    private static string LocStr(string key, object arg1, object arg2, string fallback) => LocFmt(key, fallback, arg1, arg2);

    /// <summary>
    /// Unlike the plain LocStr, this only falls back when the manager is missing or the lookup
    /// throws; failures are logged at debug level.
    /// </summary>
    private static string LocFmt(string key, string fallback, params object[] args)
    {
        try
        {
            var loc = AppServices.Get<LocalizationManager>();
            if (loc != null)
            {
                return loc.L(key, args);
            }
        }
        catch (Exception ex)
        {
            // 로컬라이저 해석 실패는 영어 폴백으로 넘어간다.
            Serilog.Log.Debug(ex, "[NetworkCanvas] 현지화 해석 실패 key={Key} — 영어 폴백", key);
        }

        return fallback;
    }

    // ── AI suggestions ──

    public IAsyncRelayCommand RequestAiSuggestionsCommand => _requestAi ??= new AsyncRelayCommand(
        () =>
        {
            // The command cannot run while a request is already in progress, as set by the
            // can-execute predicate below.
            Serilog.Log.Information("[NetworkCanvas] AI 조직 제안 요청 mode=full 조직 {Orgs}개", OrganizationNodes.Count);
            return Workspace.RequestSuggestionsAsync(RecommendationMode.Full);
        },
        () => !Workspace.IsRequestingSuggestions);

    /// <summary>
    /// 새 조직 편집 카드 — 카드가 닫히면 null 이다.
    /// </summary>
    public OrgEditorCardModel? OrgEditor
    {
        get => _orgEditor;
        private set
        {
            // Setting the same instance again raises no notifications.
            if (ReferenceEquals(_orgEditor, value))
            {
                return;
            }

            _orgEditor = value;
            OnPropertyChanged(nameof(OrgEditor));
            // The dashboard empty state and the open command's availability both depend on whether
            // an editor exists, so both are refreshed here.
            OnPropertyChanged(nameof(ShowDashboardEmptyState));
            _openOrgEditor?.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The empty dashboard is hidden while the new-organization editor is open, even if there are
    /// no organizations.
    /// </summary>
    public bool ShowDashboardEmptyState => HasNoOrganizations && OrgEditor == null;

    public IRelayCommand OpenOrgEditorCommand => _openOrgEditor ??= new RelayCommand(
        () =>
        {
            // Closes any existing org edit card before opening the new-organization editor.
            OrgEditCard = null;
            // The cancel callback sets OrgEditor back to null, which re-enables this command
            // through the setter.
            OrgEditor = new OrgEditorCardModel(CommitNewOrgEditorAsync, () => OrgEditor = null,
                null, "", "",
                LocStr("network.newOrgNamePlaceholder", "New organization name"),
                LocStr("network.create", "Create"), LocStr("common.cancel", "Cancel"));
        },
        () => OrgEditor == null);
}
