/*
 * Manages the network canvas's selection actions and keeps its bindings current. Creating an
 * organization from the selected contacts runs in three steps: Begin opens a name entry, Commit
 * trims the name and rejects duplicates after normalizing it, then asks the workspace to create
 * the organization. The selection can also be assigned to an existing organization. The
 * workspace's mail action sheet, labels and error message are passed through to the mail cell
 * host. The Refresh methods and RaiseGraphChanged re-raise property notifications for derived
 * properties whenever the workspace, selection, mail list or graph changes.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>고급(네트워크) 뷰 바인딩 재료.</summary>
public partial class NetworkCanvasViewModel : ObservableObject, IMailCellHost
{
    /// <summary>
    /// Clears the name before opening the entry, so text from an earlier attempt never reappears.
    /// </summary>
    public IRelayCommand BeginNewOrgFromSelectionCommand =>
        _beginNewOrgFromSel ??= new RelayCommand(() =>
        {
            NewOrgFromSelectionName = string.Empty;
            IsCreatingOrgFromSelection = true;
        });

    /// <summary>
    /// The command is built once and cached in the field; whether it can run comes from
    /// CanCommitNewOrgFromSelection.
    /// </summary>
    public IAsyncRelayCommand CommitNewOrgFromSelectionCommand =>
        _commitNewOrgFromSel ??= new AsyncRelayCommand(CommitNewOrgFromSelectionAsync, () => CanCommitNewOrgFromSelection);

    public IRelayCommand CancelNewOrgFromSelectionCommand =>
        _cancelNewOrgFromSel ??= new RelayCommand(CancelNewOrgFromSelection);

    private void CancelNewOrgFromSelection()
    {
        IsCreatingOrgFromSelection = false;
        NewOrgFromSelectionName = string.Empty;
    }

    /// <summary>
    /// Reads the backing field directly. A blank or whitespace-only name returns without closing
    /// the entry, so the user can keep typing.
    /// </summary>
    internal async Task CommitNewOrgFromSelectionAsync()
    {
        if (!IsCreatingOrgFromSelection)
        {
            return;
        }

        string name = _newOrgFromSelectionName.Trim();
        if (name.Length == 0)
        {
            return;
        }

        int selectedCount = Workspace.SelectedContactEmails.Count;
        // Compares against every organization node, including ones with blank names, which
        // normalize to empty and never match.
        string? duplicate = DuplicateOrgName(name, OrganizationNodes.Select(o => o.Name));
        if (duplicate != null)
        {
            // A choice of 0 means rename and keeps the entry open with its text. A choice of 1
            // (cancel) or any other value (dialog closed) closes the entry.
            int choice = AskDuplicateOrgName(duplicate);
            bool rename = choice == 0;
            Log.Information("[NetworkCanvas] 선택으로 새 조직 보류 reason=duplicate_name 선택 {N}명 → {Choice}",
                selectedCount, rename ? "다른 이름" : choice == 1 ? "취소" : "닫음");
            if (!rename)
            {
                CancelNewOrgFromSelection();
            }
            return;
        }

        // Closes the entry before the await, so the input is already hidden while the workspace
        // creates the organization.
        CancelNewOrgFromSelection();
        Log.Information("[NetworkCanvas] 선택으로 새 조직(이름 입력) 선택 {N}명", selectedCount);
        await Workspace.CreateOrganizationFromSelectionAsync(name);
    }

    /// <summary>
    /// Null becomes empty; the result is trimmed, lower-cased invariantly, and has ordinary spaces
    /// removed, so " Product Team " becomes "productteam". Tabs inside the name are kept.
    /// </summary>
    internal static string NormalizedOrgName(string? name) =>
        (name ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Returns the first existing name, as spelled in the list, whose normalized form equals the
    /// candidate's. For example, "sales ops" matches an existing "Sales Ops". Returns null when
    /// there is no match or the candidate normalizes to empty.
    /// </summary>
    internal static string? DuplicateOrgName(string name, IEnumerable<string> existingNames)
    {
        string normalized = NormalizedOrgName(name);
        if (normalized.Length == 0)
        {
            return null;
        }

        foreach (string existing in existingNames)
        {
            if (NormalizedOrgName(existing) == normalized)
            {
                return existing;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the full target list on each read just to test its size.
    /// </summary>
    public bool HasAssignTargets => AssignTargets.Count > 0;

    /// <summary>
    /// Builds a new list on every read, drops nodes with blank names and sorts by the current
    /// culture. RaiseGraphChanged notifies on this property so bound menus pick up the rebuilt
    /// list.
    /// </summary>
    public IReadOnlyList<OrgAssignTarget> AssignTargets =>
        OrganizationNodes
            .Where(o => !string.IsNullOrWhiteSpace(o.Name))
            .OrderBy(o => o.Name, StringComparer.CurrentCulture)
            .Select(o => new OrgAssignTarget(o.Id, o.Name))
            .ToList();

    /// <summary>
    /// An empty organization id is logged and ignored. The selection is cleared only after the
    /// assignment completes; if the assignment throws, ClearSelection is skipped and the selection
    /// stays.
    /// </summary>
    public IAsyncRelayCommand<string> AssignToOrgCommand =>
        _assignTo ??= new AsyncRelayCommand<string>(async orgId =>
        {
            if (string.IsNullOrWhiteSpace(orgId))
            {
                Log.Debug("[NetworkCanvas] 조직에 추가 무시 — 조직 id 없음");
                return;
            }

            Log.Information("[NetworkCanvas] 조직에 추가 org={Org} 선택 {N}명", orgId, Workspace.SelectedContactEmails.Count);
            await Workspace.AssignSelectionToOrganizationAsync(orgId);
            Workspace.ClearSelection();
        });

    /// <summary>
    /// Every workspace property change triggers the full facade refresh first. The two names
    /// compared here are strings and must match the workspace's own property names, or the sheet
    /// and error bindings will not update.
    /// </summary>
    private void OnWorkspaceModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshWorkspaceFacade();
        if (e.PropertyName == "ActionSheet")
        {
            OnPropertyChanged(nameof(ActiveMailActionSheet));
            return;
        }
        if (e.PropertyName == "ActionErrorMessage")
        {
            OnPropertyChanged(nameof(MailActionErrorMessage));
        }
    }

    public MailActionSheet? ActiveMailActionSheet => Workspace.ActionSheet;

    /// <summary>
    /// Maps the sheet kind to "share" or "remind". Every other kind, including Label, becomes
    /// "label". The row is the sheet's single Email.
    /// </summary>
    public (string, IMailRow)? ActiveMailActionSheetRow
    {
        get
        {
            MailActionSheet? sheet = Workspace.ActionSheet;
            if (sheet == null)
            {
                return null;
            }

            string kind = sheet.Kind switch
            {
                MailActionSheetKind.Share => "share",
                MailActionSheetKind.Remind => "remind",
                _ => "label",
            };
            return (kind, sheet.Email);
        }
    }

    /// <summary>
    /// Same kind mapping as the single-row property, but copies the sheet's Emails into a new list
    /// typed as IMailRow.
    /// </summary>
    public (string, IReadOnlyList<IMailRow>)? ActiveMailActionSheetRows
    {
        get
        {
            MailActionSheet? sheet = Workspace.ActionSheet;
            if (sheet == null)
            {
                return null;
            }

            string kind = sheet.Kind switch
            {
                MailActionSheetKind.Share => "share",
                MailActionSheetKind.Remind => "remind",
                _ => "label",
            };
            IReadOnlyList<IMailRow> rows = sheet.Emails.Cast<IMailRow>().ToList();
            return (kind, rows);
        }
    }

    /// <summary>
    /// Yields null when there is no sheet, the sheet is not a Label sheet, or no main UI is
    /// available. Otherwise the main UI builds the panel for the sheet's emails.
    /// </summary>
    public Task<MailLabelPanel?> BuildMailLabelPanelAsync()
    {
        MailActionSheet? sheet = Workspace.ActionSheet;
        if (sheet == null || sheet.Kind != MailActionSheetKind.Label || TryMainUI() is not { } mainUI)
        {
            return Task.FromResult<MailLabelPanel?>(null);
        }
        return mainUI.BuildLabelPanelAsync(sheet.Emails.Cast<IMailRow>().ToList());
    }

    /// <summary>
    /// Only EmailEntity rows have account labels; any other row gets an empty list.
    /// </summary>
    public Task<IReadOnlyList<string>> LabelsForRowAsync(IMailRow row)
    {
        if (row is not EmailEntity email)
        {
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }
        return Workspace.LabelsForAccountAsync(email);
    }

    /// <summary>
    /// Rows that are not EmailEntity are ignored and complete immediately.
    /// </summary>
    public Task SetLabelForRowAsync(IMailRow row, string label, bool add)
    {
        if (row is not EmailEntity email)
        {
            return Task.CompletedTask;
        }
        return Workspace.SetLabelAsync(email, label, add);
    }

    public bool ScopeIsOrganization => Workspace.Scope.ScopeKind == NetworkScope.Kind.Organization;

    public IReadOnlyList<CapsuleNode> AllContacts => Workspace.Contacts(NetworkScope.All);

    /// <summary>
    /// Fixed person and organization identifiers the tour points at.
    /// </summary>
    public string TourDemoPersonEmail => "demo.person@tour.example";

    public string TourDemoOrgId => "tour-demo-org-product";

    public string? MailActionErrorMessage => Workspace.ActionErrorMessage;

    /// <summary>
    /// Clearing the workspace's sheet closes it; bindings update only through the workspace's own
    /// change notification.
    /// </summary>
    public void CloseMailActionSheet()
    {
        Workspace.ActionSheet = null;
    }

    /// <summary>
    /// Clears the error after it has been shown, so the same message is not shown again.
    /// </summary>
    public void ConsumeMailActionError()
    {
        Workspace.ActionErrorMessage = null;
    }

    /// <summary>
    /// Besides raising the listed properties, refreshes each colour-mode and right-tab pill and
    /// re-checks whether the AI suggestion command can run.
    /// </summary>
    private void RefreshWorkspaceFacade()
    {
        OnPropertyChanged(nameof(ColorModePeople));
        OnPropertyChanged(nameof(ColorModeAccount));
        OnPropertyChanged(nameof(ColorModeOrganization));
        OnPropertyChanged(nameof(RightTabOrganization));
        OnPropertyChanged(nameof(RightTabMail));
        foreach (CanvasPillItem pill in ColorModePills)
        {
            pill.Refresh();
        }
        foreach (CanvasPillItem pill in RightTabPills)
        {
            pill.Refresh();
        }
        OnPropertyChanged(nameof(IsOrganizationScope));
        OnPropertyChanged(nameof(EmptyPeopleText));
        OnPropertyChanged(nameof(HasNoContacts));
        OnPropertyChanged(nameof(CanvasSummary));
        OnPropertyChanged(nameof(MailList));
        OnPropertyChanged(nameof(MailRows));
        OnPropertyChanged(nameof(ShowMailActionRow));
        OnPropertyChanged(nameof(ShowMailEmptyState));
        OnPropertyChanged(nameof(ShowMailLoading));
        OnPropertyChanged(nameof(HasMailSelection));
        RefreshUnsubscribeFacade();
        RequestAiSuggestionsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// When the selection becomes empty, a pending new-organization entry is cancelled, since there
    /// is nothing left to group.
    /// </summary>
    private void RefreshSelectionFacade()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionLabel));
        OnPropertyChanged(nameof(SelectedPeopleLabel));
        if (Workspace.SelectedContactEmails.Count == 0)
        {
            CancelNewOrgFromSelection();
        }
        OnPropertyChanged(nameof(CanRemoveFromOrganization));
        OnPropertyChanged(nameof(HasAssignTargets));
        OnPropertyChanged(nameof(MailList));
        OnPropertyChanged(nameof(MailRows));
        OnPropertyChanged(nameof(ShowMailActionRow));
        OnPropertyChanged(nameof(ShowMailEmptyState));
        OnPropertyChanged(nameof(ShowMailLoading));
        RefreshUnsubscribeFacade();
    }

    /// <summary>
    /// Covers only mail-list-derived state; unlike the selection refresh, it also raises
    /// SingleMailSelected.
    /// </summary>
    private void RefreshMailListFacade()
    {
        OnPropertyChanged(nameof(MailList));
        OnPropertyChanged(nameof(MailRows));
        OnPropertyChanged(nameof(ShowMailActionRow));
        OnPropertyChanged(nameof(ShowMailEmptyState));
        OnPropertyChanged(nameof(ShowMailLoading));
        OnPropertyChanged(nameof(HasMailSelection));
        OnPropertyChanged(nameof(SingleMailSelected));
        RefreshUnsubscribeFacade();
    }

    /// <summary>
    /// If the organization being edited no longer exists among the nodes, its edit card is closed
    /// first. That way the notifications and the GraphChanged event never point at a missing
    /// organization.
    /// </summary>
    internal void RaiseGraphChanged()
    {
        if (_orgEditCard?.OrgId is { } editingId && OrganizationNodes.All(o => o.Id != editingId))
        {
            Log.Debug("[NetworkCanvas] 조직 편집 카드 닫음 — 그 조직이 그래프에서 사라졌다 org={Org}", editingId);
            OrgEditCard = null;
        }

        OnPropertyChanged(nameof(OrganizationCards));
        OnPropertyChanged(nameof(DashboardOrgCards));
        OnPropertyChanged(nameof(HasNoContacts));
        OnPropertyChanged(nameof(CanvasSummary));
        OnPropertyChanged(nameof(MailList));
        OnPropertyChanged(nameof(MailRows));
        OnPropertyChanged(nameof(ShowMailActionRow));
        OnPropertyChanged(nameof(ShowMailEmptyState));
        OnPropertyChanged(nameof(ShowMailLoading));
        OnPropertyChanged(nameof(HasNoOrganizations));
        OnPropertyChanged(nameof(ShowDashboardEmptyState));
        OnPropertyChanged(nameof(OrganizationCountText));
        OnPropertyChanged(nameof(CanDeleteAllOrgs));
        OnPropertyChanged(nameof(AssignTargets));
        OnPropertyChanged(nameof(HasAssignTargets));
        RefreshOrgDetailFacade();
        // Raised last, so handlers read values that have already been announced.
        GraphChanged?.Invoke();
    }

    public event Action? GraphChanged;

    /// <summary>
    /// Hook called when IsLoadingSubscriptions changes; the empty-contacts state also depends on
    /// whether subscriptions are still loading.
    /// </summary>
    partial void OnIsLoadingSubscriptionsChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoContacts));
    }

    // 무엇을: 제외 역할(서버 반환 역할 중 폴더 보관함이 아닌 것) — draft=작성 중 초안, spam/junk=스팸, trash/deleted=휴지통
    private static readonly string[] CanvasExcludedFolderRoles = { "draft", "spam", "trash", "junk", "deleted" };
    // 무엇을: 서버가 돌려줄 수 있는 handledOutcome 모양 — `ai.<...>` 또는 `sys.<...>`, 점으로 이어진 조각 1~3개.
    private static readonly Regex ServerOutcomeShape = new(@"^(?:ai|sys)(?:\.[a-z0-9_]+){1,3}\z", RegexOptions.CultureInvariant);

    /// <summary>서버가 거부/실패를 알린 결과.</summary>
    internal readonly record struct ServerFailure(string? Outcome, bool FromServer);

    /// <summary>
    /// A single shared command that does nothing.
    /// </summary>
    private static readonly CommunityToolkit.Mvvm.Input.IRelayCommand MailCellNoOp = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { });

    /// <summary>한 주소 기준으로 합쳐진 연락처.</summary>
    private sealed class MergedContact
    {
        /// <summary>
        /// Email and NodeId are fixed at construction; the other members are filled in as contacts
        /// are merged.
        /// </summary>
        public MergedContact(string email, string nodeId) { Email = email; NodeId = nodeId; }

        public string Email { get; }
        public string NodeId { get; }
        public string? DisplayName { get; set; }
        public int EmailCount { get; set; }
        /// <summary>
        /// Case-insensitive, so account addresses that differ only in letter case count once.
        /// </summary>
        public HashSet<string> RelatedAccounts { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A plain list that keeps insertion order and duplicates, unlike RelatedAccounts.
        /// </summary>
        public List<string> AccountEmails { get; } = new();
    }

    private sealed partial record RecommendRequest(
        [property: JsonPropertyName("request_id")] string RequestId,
        [property: JsonPropertyName("user_prompt")] string UserPrompt,
        [property: JsonPropertyName("lang")] string Lang,
        [property: JsonPropertyName("client_datetime")] string ClientDatetime,
        [property: JsonPropertyName("contacts")] IReadOnlyList<ContactPayload> Contacts,
        [property: JsonPropertyName("granularity")] string Granularity,
        [property: JsonPropertyName("scope")] string Scope,
        [property: JsonPropertyName("dismissed_member_sets")] IReadOnlyList<IReadOnlyList<string>> DismissedMemberSets);
}
