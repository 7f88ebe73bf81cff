/*
 * Holds the state behind an organization detail panel, built from the canvas view model and one
 * organization id. The constructor wires the commands, then fills the fields from the graph, the
 * related emails, the relation flow, the narrative and the loading flag. Graph-based fields are
 * recomputed by RefreshFromGraph, and email-based fields by RefreshEmailsDerived. The inline and
 * the prompt rename paths both end in ApplyRenameAsync. Color editing creates a picker whose
 * Picked event saves through PickColorAsync. The loading, empty and timeline flags are always set
 * together by RefreshFlowStates, so exactly one of them is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.ColorPicker;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// 조직 상세(centerColumn)의 상태 모델 — 이름/색/멤버 수, 멤버 행, 이름 인라인 편집,
/// 조직 삭제.
/// </summary>
public sealed class OrgDetailModel : ObservableObject
{
    /// <summary>
    /// Source of organization and contact nodes, workspace state, localized strings and every save
    /// call; no field here is persisted except through it.
    /// </summary>
    private readonly NetworkCanvasViewModel _vm;
    private bool _hasRelationFlow;
    private double _inboundRatio;
    private string? _flowNarrative;
    /// <summary>
    /// Last value passed to UpdateLoading; RefreshFlowStates combines it with the MonthlyFlow
    /// count.
    /// </summary>
    private bool _isFlowLoading;
    private bool _showFlowLoading;
    private bool _showFlowEmpty;
    private bool _showFlowTimeline;
    private bool _showMembersEmpty;

    public string OrgId { get; }

    private string _name = string.Empty;
    public string Name { get => _name; private set => SetProperty(ref _name, value); }

    /// <summary>
    /// Same gray that OrgArgb falls back to when the organization has no usable color.
    /// </summary>
    private uint _colorArgb = 0xFF808080u;
    public uint ColorArgb { get => _colorArgb; private set => SetProperty(ref _colorArgb, value); }

    private string _memberCountText = "0";
    public string MemberCountText { get => _memberCountText; private set => SetProperty(ref _memberCountText, value); }

    private string _totalMailText = "0";
    public string TotalMailText { get => _totalMailText; private set => SetProperty(ref _totalMailText, value); }

    /// <summary>
    /// Placeholder kept when no related email carries a timestamp.
    /// </summary>
    private string _lastActivityText = "—";
    public string LastActivityText { get => _lastActivityText; private set => SetProperty(ref _lastActivityText, value); }

    public bool HasRelationFlow
    {
        get => _hasRelationFlow;
        private set => SetProperty(ref _hasRelationFlow, value);
    }

    private string _flowCountsText = string.Empty;
    public string FlowCountsText { get => _flowCountsText; private set => SetProperty(ref _flowCountsText, value); }

    private string _directionLabel = string.Empty;
    public string DirectionLabel { get => _directionLabel; private set => SetProperty(ref _directionLabel, value); }

    public double InboundRatio
    {
        get => _inboundRatio;
        private set => SetProperty(ref _inboundRatio, value);
    }

    public string? FlowNarrative
    {
        get => _flowNarrative;
        private set => SetProperty(ref _flowNarrative, value);
    }

    public bool ShowFlowLoading { get => _showFlowLoading; private set => SetProperty(ref _showFlowLoading, value); }
    public bool ShowFlowEmpty { get => _showFlowEmpty; private set => SetProperty(ref _showFlowEmpty, value); }
    public bool ShowFlowTimeline { get => _showFlowTimeline; private set => SetProperty(ref _showFlowTimeline, value); }

    /// <summary>
    /// Built by RefreshEmailsDerived, with the newest month first.
    /// </summary>
    private IReadOnlyList<OrgFlowEntryItem> _monthlyFlow =
        Array.Empty<OrgFlowEntryItem>();

    public IReadOnlyList<OrgFlowEntryItem> MonthlyFlow
    {
        get => _monthlyFlow;
        private set => SetProperty(ref _monthlyFlow, value);
    }

    private IReadOnlyList<OrgMemberRowItem> _members =
        Array.Empty<OrgMemberRowItem>();

    public IReadOnlyList<OrgMemberRowItem> Members
    {
        get => _members;
        private set => SetProperty(ref _members, value);
    }

    public bool ShowMembersEmpty { get => _showMembersEmpty; private set => SetProperty(ref _showMembersEmpty, value); }

    private bool _isRenaming;
    public bool IsRenaming { get => _isRenaming; private set => SetProperty(ref _isRenaming, value); }

    private string _renameText = string.Empty;
    /// <summary>
    /// Public setter so the inline editor can write it; it is only read when the rename is
    /// committed.
    /// </summary>
    public string RenameText { get => _renameText; set => SetProperty(ref _renameText, value); }

    public IRelayCommand CloseCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IRelayCommand BeginRenameCommand { get; }
    public IRelayCommand CancelRenameCommand { get; }
    public IAsyncRelayCommand CommitRenameCommand { get; }

    /// <summary>더블클릭 경로 — 왼쪽 목록과 같은 텍스트 입력창에서 이름을 바꾼다.</summary>
    public IAsyncRelayCommand RenameCommand { get; }

    private bool _isEditingColor;
    public bool IsEditingColor { get => _isEditingColor; private set => SetProperty(ref _isEditingColor, value); }

    private ColorPickerViewModel? _colorPicker;
    public ColorPickerViewModel? ColorPicker { get => _colorPicker; private set => SetProperty(ref _colorPicker, value); }

    public IRelayCommand BeginColorEditCommand { get; }
    public IRelayCommand CancelColorEditCommand { get; }

    /// <summary>상세 헤더 점 → 팔레트 편집을 연다</summary>
    private void BeginColorEdit()
    {
        // The picker starts from the current canonical hex, which is null when the node is gone or
        // its color does not canonicalize.
        var vm = new ColorPickerViewModel(CurrentColorHex());
        // The returned task is discarded, so the event returns at once while the save continues on
        // its own.
        vm.Picked += hex => _ = PickColorAsync(hex);
        // Dismissing the palette closes it without saving anything.
        vm.Dismissed += CloseColorEdit;
        ColorPicker = vm;
        IsEditingColor = true;
    }

    private void CloseColorEdit()
    {
        IsEditingColor = false;
        ColorPicker = null;
    }

    private string? CurrentColorHex() =>
        LanreraPalette.Canonical(_vm.OrganizationNodes
            .FirstOrDefault(o => o.Id == OrgId)?.ColorHex);

    private async Task PickColorAsync(string? hex)
    {
        var canonical = LanreraPalette.Canonical(hex);
        // An invalid or unchanged color only closes the editor and makes no server call.
        if (canonical is null || canonical == CurrentColorHex())
        {
            Log.Debug("[NetworkCanvas] 조직 색 변경 생략 — {Reason} org={Org}",
                canonical is null ? "invalid_hex" : "same_color", OrgId);
            CloseColorEdit();
            return;
        }
        // The editor is closed before the save is awaited, so the palette disappears immediately.
        CloseColorEdit();
        await _vm.UpdateOrganizationColorAsync(OrgId, canonical);
        _vm.RememberRecentColor(canonical);
        // After the save, local fields are recomputed and the graph change is raised so other
        // views redraw with the new color.
        RefreshFromGraph();
        _vm.RaiseGraphChanged();
    }

    public OrgDetailModel(NetworkCanvasViewModel vm, string orgId)
    {
        _vm = vm;
        OrgId = orgId;
        // Closing goes through the workspace rather than through this model.
        CloseCommand = new RelayCommand(() => _vm.Workspace.CloseOrganization());
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        BeginRenameCommand = new RelayCommand(() =>
        {
            RenameText = Name; // 현재 이름으로 시작 — 수정 가능한 편집 대상
            IsRenaming = true;
        });
        // Cancel only hides the editor; RenameText is overwritten with Name on the next begin.
        CancelRenameCommand = new RelayCommand(() => IsRenaming = false);
        CommitRenameCommand = new AsyncRelayCommand(CommitRenameAsync);
        RenameCommand = new AsyncRelayCommand(RenameViaPromptAsync);
        BeginColorEditCommand = new RelayCommand(BeginColorEdit);
        CancelColorEditCommand = new RelayCommand(CloseColorEdit);
        // Order matters: graph fields first, then email statistics (whose flow flags use the
        // default false loading value), and UpdateLoading last applies the real loading state.
        RefreshFromGraph();
        RefreshEmailsDerived();
        UpdateRelationFlow(_vm.Workspace.ActiveOrgRelationFlow);
        UpdateNarrative(_vm.Workspace.ActiveOrgFlowNarrative);
        UpdateLoading(_vm.IsRelatedEmailsLoading);
    }

    private async Task DeleteAsync()
    {
        var picked = UserPrompt.Ask(
            _vm.L("network.deleteOrg"),
            _vm.L("network.deleteOrgConfirm", Name),
            new[]
            {
                new PromptChoice(_vm.L("network.deleteOrg"), PromptRole.Destructive),
                new PromptChoice(_vm.L("common.cancel"), PromptRole.Cancel),
            },
            defaultIndex: 1);
        // Index 0 is the destructive choice; any other result aborts without touching the
        // organization.
        if (picked != 0)
        {
            Log.Information("[NetworkCanvas] 조직 삭제 취소 org={Org} picked={Picked}", OrgId, picked);
            return;
        }
        // A non-empty warning means the server did not apply the delete; the panel is closed
        // either way.
        var warning = await _vm.DeleteOrganizationAsync(OrgId);
        if (!string.IsNullOrEmpty(warning))
        {
            // 서버가 그 조직을 삭제하지 못했다 — 사용자가 볼 수 있게 알린다.
            Log.Warning("[NetworkCanvas] 조직 삭제 — 서버 미반영 안내를 띄운다 org={Org} (재시도는 대기열)", OrgId);
        }
        // The panel closes before the notice is shown, so the notice appears over the map without
        // the detail.
        _vm.Workspace.CloseOrganization();
        if (!string.IsNullOrEmpty(warning))
            UserPrompt.Notify(_vm.L("network.deleteOrg"), warning, _vm.L("common.confirm"));
    }

    /// <summary>인라인 편집 확정 — <see cref="ApplyRenameAsync"/>에 위임</summary>
    private async Task CommitRenameAsync()
    {
        // The editor is hidden while the save runs and reopened only on a duplicate name, with
        // RenameText left as the user typed it.
        IsRenaming = false;
        // 같은 이름이 있으면 되돌리지 않고 다시 편집으로 — 고친 흔적을 잃지 않는다.
        if (await ApplyRenameAsync(RenameText) is NetworkCanvasStore.OrgRenameResult.DuplicateName)
        {
            // 값(이름)은 로그에 남기지 않는다 — 사용자 데이터.
            Log.Debug("[NetworkCanvas] 조직 이름 변경 — 같은 이름이 있어 편집을 다시 연다 org={Org}", OrgId);
            IsRenaming = true;
        }
    }

    /// <summary>
    /// 더블클릭 이름 변경 — 왼쪽 목록과 같은 텍스트 입력창(선택을 잡아야 하므로 인라인이
    /// 아니다). 확정 로직은 <see cref="ApplyRenameAsync"/>가 한 곳에서 한다.
    /// </summary>
    internal async Task RenameViaPromptAsync()
    {
        // This organization's own name is excluded so that keeping it does not count as a
        // duplicate.
        var others = _vm.OrganizationNodes.Where(o => o.Id != OrgId).Select(o => o.Name).ToList();
        var answer = UserPrompt.AskText(
            _vm.L("network.rename"), message: null,
            new TextPromptField(Name, _vm.L("network.orgName")),
            validate: v => NetworkCanvasViewModel.DuplicateOrgName(v ?? string.Empty, others) is null,
            invalidMessage: _vm.L("network.orgDupMessage"),
            okLabel: _vm.L("network.change"),
            cancelLabel: _vm.L("common.cancel"));
        // A null answer means the prompt was cancelled.
        if (answer is null) { Log.Debug("[NetworkCanvas] 조직 이름 변경 취소(창) org={Org}", OrgId); return; }
        // The result is not inspected here; anything other than Ok simply leaves the fields
        // unrefreshed.
        await ApplyRenameAsync(answer);
    }

    /// <summary>
    /// 확정된 조직 이름을 서버에 써서 지도에 반영 — 인라인/창 경로가 같이 탄다.
    /// 빈 이름·같은 이름은 조용히 무시하고 <c>null</c>, 서버가 매긴 결과(성공/중복)를
    /// 돌려준다 — 호출부가 중복을 되돌릴지 편집으로 다시 열지 정한다.
    /// </summary>
    private async Task<NetworkCanvasStore.OrgRenameResult?> ApplyRenameAsync(string? text)
    {
        // For example, "  Sales " trims to "Sales"; if Name is already "Sales", the method returns
        // null and makes no server call.
        var name = (text ?? string.Empty).Trim();
        if (name.Length == 0 || name == Name)
        {
            Log.Debug("[NetworkCanvas] 조직 이름 변경 생략 — {Reason} org={Org}",
                name.Length == 0 ? "empty_name" : "same_name", OrgId);
            return null;
        }
        // 저장이 끝난 뒤 성공했을 때만 화면을 갱신한다.
        var result = await _vm.RenameOrganizationAsync(OrgId, name);
        // A DuplicateName result, or any other non-Ok result, leaves every field as it was.
        if (result == NetworkCanvasStore.OrgRenameResult.Ok)
        {
            RefreshFromGraph();
            _vm.RaiseGraphChanged();
        }
        return result;
    }

    /// <summary>그래프(조직/멤버) 기반 필드 재계산 — 상세 열림/그래프 변경/이름·색 변경에 호출</summary>
    internal void RefreshFromGraph()
    {
        var org = _vm.OrganizationNodes.FirstOrDefault(o => o.Id == OrgId);
        // When the organization is missing, for example after deletion, all fields keep their
        // previous values.
        if (org is null) return;

        Name = org.Name;
        ColorArgb = OrgArgb(org.ColorHex);
        MemberCountText = org.MemberEmails.Count.ToString();

        // 멤버 행 — 같은 이메일의 연락처가 여럿이면 처음 것을 쓴다.
        var byEmail = new Dictionary<string, CapsuleNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in _vm.AllContactNodes)
            if (!byEmail.ContainsKey(c.Email)) byEmail[c.Email] = c;
        // Rows sort by mail count, highest first, and members without a contact count as 0 and
        // show their email as the name. OrderByDescending is stable, so ties keep MemberEmails
        // order.
        var members = org.MemberEmails
            .Select(email => new { Email = email, Contact = byEmail.GetValueOrDefault(email) })
            .OrderByDescending(r => r.Contact?.EmailCount ?? 0)
            .Select(r => new OrgMemberRowItem(
                MemberInitial(r.Contact?.DisplayName, r.Email),
                PersonColorHex(r.Email),
                string.IsNullOrEmpty(r.Contact?.DisplayName) ? r.Email : r.Contact!.DisplayName!,
                r.Email,
                MailCountText(r.Contact?.EmailCount ?? 0)))
            .ToList();
        Members = members;
        ShowMembersEmpty = members.Count == 0;

        // 총 메일 수
        var memberSet = org.MemberEmails.ToHashSet(StringComparer.OrdinalIgnoreCase);
        TotalMailText = _vm.AllContactNodes.Where(c => memberSet.Contains(c.Email))
            .Sum(c => c.EmailCount).ToString();
    }

    /// <summary>RelatedEmails에서 파생되는 통계 — 로딩이 끝날 때만 갱신</summary>
    internal void RefreshEmailsDerived()
    {
        var emails = _vm.RelatedEmails.ToList();
        // DefaultIfEmpty yields DateTime.MinValue when no email has a timestamp, and that value
        // displays as "—".
        var maxTs = emails.Where(e => e.Timestamp.HasValue).Select(e => e.Timestamp!.Value).DefaultIfEmpty(default).Max();
        LastActivityText = maxTs == default ? "—" : RelativeTime(maxTs);

        // Emails are grouped by local year and month, and undated emails share the "—" key. Under
        // descending ordinal order "2024.05" comes before "2024.03", and "—" (U+2014, above the
        // digits) comes before both.
        MonthlyFlow = emails
            .GroupBy(e => e.Timestamp.HasValue ? ToLocal(e.Timestamp.Value).ToString("yyyy.MM") : "—")
            .Select(g => new OrgFlowEntryItem(
                g.Key,
                MailCountText(g.Count()),
                g.Select(e => e.Subject).Where(s => s is not null).Select(s => "· " + s!.Replace("**", string.Empty)).Take(2).ToList()))
            .OrderByDescending(x => x.Month, StringComparer.Ordinal)
            .ToList();
        RefreshFlowStates();
    }

    internal void UpdateRelationFlow(OrgRelationFlow? flow)
    {
        // A null flow or a zero total only hides the section; the other flow fields keep their old
        // values.
        if (flow is not null && flow.Total > 0)
        {
            var loc = TryLoc();
            FlowCountsText = loc?.L("network.inboundOutbound", flow.TotalInbound, flow.TotalOutbound)
                ?? $"Received {flow.TotalInbound} · Sent {flow.TotalOutbound}";
            // Thresholds on OutboundRatio: 0.5 gives two-way, 0.2 mostly receiving, 0.1 receiving
            // only. English text is used when localization cannot be resolved.
            DirectionLabel = flow.OutboundRatio >= 0.4
                ? (loc?.L("network.relBidirectional") ?? "Two-way relationship")
                : (flow.OutboundRatio >= 0.15 ? (loc?.L("network.relMostlyInbound") ?? "Mostly receiving") : (loc?.L("network.relInboundOnly") ?? "Mostly receiving only"));
            InboundRatio = flow.InboundRatio;
            HasRelationFlow = true;
        }
        else
        {
            HasRelationFlow = false;
        }
    }

    internal void UpdateNarrative(string? narrative) => FlowNarrative = narrative;

    internal void UpdateLoading(bool isLoading)
    {
        _isFlowLoading = isLoading;
        RefreshFlowStates();
    }

    private void RefreshFlowStates()
    {
        // Loading wins; otherwise the month count chooses between the empty state and the
        // timeline.
        ShowFlowLoading = _isFlowLoading;
        ShowFlowEmpty = !_isFlowLoading && MonthlyFlow.Count == 0;
        ShowFlowTimeline = !_isFlowLoading && MonthlyFlow.Count > 0;
    }

    private static string MemberInitial(string? displayName, string email)
    {
        var source = string.IsNullOrEmpty(displayName)
            ? (email.Split('@').FirstOrDefault() is { Length: > 0 } local ? local : email)
            : displayName;
        // "?" only appears when both the display name and the email are empty.
        return source.Length > 0 ? char.ToUpperInvariant(source[0]).ToString() : "?";
    }

    /// <summary>멤버 행 점 — 이메일 단위 팔레트 색</summary>
    private string PersonColorHex(string email) => _vm.PersonColorHexFor(email);

    /// <summary>명시 색 → 기본 회색</summary>
    private static uint OrgArgb(string? hex) => (hex is null ? null : ColorHex.FromHex(hex)) ?? 0xFF808080u;

    /// <summary>
    /// Only Utc values are converted; Local and Unspecified values are treated as already local.
    /// </summary>
    private static DateTime ToLocal(DateTime ts) =>
        ts.Kind == DateTimeKind.Utc ? ts.ToLocalTime() : ts;

    /// <summary>현지화 조회 폴백 — 해석할 수 없으면 영어</summary>
    private static LocalizationManager? TryLoc()
    {
        // Resolution failure is logged and turned into null, so every caller falls back to its
        // English text.
        try { return AppServices.Get<LocalizationManager>(); }
        catch (Exception ex)
        {
            Log.Debug(ex, "[NetworkCanvas] 현지화 해석 실패 — 영어 폴백");
            return null;
        }
    }

    private static string RelativeTime(DateTime ts)
    {
        var diff = DateTime.Now - ToLocal(ts);
        // Future timestamps clamp to zero and read as "Just now".
        if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;
        if (diff.TotalMinutes < 1) return TryLoc()?.L("wf.workflowDocument.justNow") ?? "Just now";
        if (diff.TotalMinutes < 60) return TryLoc()?.L("crew.time.minutesAgo", (int)diff.TotalMinutes) ?? $"{(int)diff.TotalMinutes} min ago";
        if (diff.TotalHours < 24) return TryLoc()?.L("crew.time.hoursAgo", (int)diff.TotalHours) ?? $"{(int)diff.TotalHours} hr ago";
        if (diff.TotalDays < 7) return TryLoc()?.L("crew.time.daysAgo", (int)diff.TotalDays) ?? $"{(int)diff.TotalDays} days ago";
        // Each band uses whole units: 10 days gives 10/7 = 1 week, and 45 days passes this check
        // and gives 45/30 = 1 month.
        if (diff.TotalDays < 30) return TryLoc()?.L("crew.time.weeksAgo", (int)(diff.TotalDays / 7)) ?? $"{(int)(diff.TotalDays / 7)} weeks ago";
        if (diff.TotalDays < 365) return TryLoc()?.L("crew.time.monthsAgo", (int)(diff.TotalDays / 30)) ?? $"{(int)(diff.TotalDays / 30)} months ago";
        return TryLoc()?.L("crew.time.yearsAgo", (int)(diff.TotalDays / 365)) ?? $"{(int)(diff.TotalDays / 365)} years ago";
    }

    /// <summary>
    /// The count is passed to the localized template, with an English fallback such as "3 emails".
    /// </summary>
    private static string MailCountText(int count) => TryLoc()?.L("network.mailCount", count) ?? $"{count} emails";
}
