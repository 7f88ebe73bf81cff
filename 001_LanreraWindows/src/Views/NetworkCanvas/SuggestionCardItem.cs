using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// 캔버스의 조직 제안 한 장 — "Network Intelligence Rail"의 수락 카드(규격 §19).
/// 조직명은 제안의 산출물이므로 수정할 수 있다 — 이름 아래에 "⊛ from: …" 줄로 근거를 밝힌다.
/// 멤버 뺌 편집 + 뺌은 초안 안에서만(SuggestionReviewItem 선례).
/// </summary>
public sealed partial class SuggestionCardItem : ObservableObject
{
    private readonly NetworkWorkspaceModel _workspace;
    public OrganizationSuggestion Suggestion { get; }
    public ObservableCollection<SuggestionMemberItem> Members { get; } = new();

    [ObservableProperty] private string _editedName;
    [ObservableProperty] private bool _expanded;

    public SuggestionCardItem(OrganizationSuggestion suggestion, NetworkWorkspaceModel workspace)
    {
        Suggestion = suggestion;
        _workspace = workspace;
        _editedName = suggestion.Name;
        foreach (var email in suggestion.MemberEmails)
        {
            var m = new SuggestionMemberItem(email);
            // Any member's property change, not only Included, refreshes the count, badge, accept
            // state and edit label; each member keeps its handler for the card's lifetime.
            m.PropertyChanged += (_, _) => OnMembersChanged();
            Members.Add(m);
        }
        // CanAccept is read on each query, but the button only re-queries when OnMembersChanged
        // raises NotifyCanExecuteChanged.
        AcceptCommand = new AsyncRelayCommand(AcceptAsync, () => CanAccept);
        DismissCommand = new RelayCommand(() => _workspace.DismissSuggestion(Suggestion));
    }

    // 근거 줄 — "⊛ from:…" 근거 있음 / "⊛ coordination mail detected" 근거 없음(표시 문구는 규격 §19 범위 밖).
    public string NamingEvidenceLabel => Suggestion.NamingEvidenceLabel;
    public string KindLabel => Suggestion.KindLabel;
    public IReadOnlyList<string> BrandChips => Suggestion.BrandChips;
    public bool IsAddition => Suggestion.IsAddition;

    public int IncludedCount => Members.Count(m => m.Included);

    // 편집 서식 배지 — 조직 신규는 "7 members"/"7개 멤버", 멤버 추가는 "+3" — 뺌하면 OnMembersChanged로 갱신된다.
    public string IncludedCountText => IsAddition
        ? TryLoc()?.L("network.addMembersCount", IncludedCount) ?? $"+{IncludedCount}"
        : TryLoc()?.L("network.membersCount", IncludedCount) ?? $"{IncludedCount} members";
    /// <summary>
    /// With every member unchecked the command is disabled; AcceptAsync still re-checks the count
    /// because a queued execute can slip past.
    /// </summary>
    public bool CanAccept => IncludedCount > 0;

    // 멤버 편집 토글 레이블 — 뺌 수에 따라 " · N 뺌".
    public string MemberEditLabel
    {
        get
        {
            // Excluded count is derived rather than stored, e.g. 7 members with 2 unchecked gives
            // 7 - 5 = 2 and " · 2 excluded".
            int excluded = Members.Count - IncludedCount;
            var loc = TryLoc();
            string label = loc?.L("network.memberEdit") ?? "Edit members";
            return excluded == 0 ? label : label + (loc?.L("network.excludedSuffix", excluded) ?? $" · {excluded} excluded");
        }
    }

    /// <summary>XAML 라벨용 LocalizationManager 해석. 화면 뷰모델이 아닌 곳(시연 작업실 등)에서는 예외 없이 null
    /// (호출 측 ?? 폴백).</summary>
    private static LocalizationManager? TryLoc()
    {
        // Any failure to resolve the service, including an unregistered type, becomes null so the
        // labels use their English fallbacks instead of throwing from a binding.
        try { return AppServices.Get<LocalizationManager>(); } catch { return null; }
    }

    public IAsyncRelayCommand AcceptCommand { get; }
    public IRelayCommand DismissCommand { get; }

    private void OnMembersChanged()
    {
        OnPropertyChanged(nameof(IncludedCount));
        OnPropertyChanged(nameof(IncludedCountText));
        OnPropertyChanged(nameof(CanAccept));
        OnPropertyChanged(nameof(MemberEditLabel));
        AcceptCommand.NotifyCanExecuteChanged();
    }

    private async Task AcceptAsync()
    {
        // A whitespace-only or null edit counts as empty and falls back to the suggested name.
        var name = (EditedName ?? string.Empty).Trim();
        // 멤버 추가 제안은 기존 조직 이름을 덮어쓰면 안 된다.
        var finalName = IsAddition || name.Length == 0 ? Suggestion.Name : name;
        var emails = Members.Where(m => m.Included).Select(m => m.Email).ToList();
        if (emails.Count == 0) { Log.Debug("[NetworkCanvas] 제안 수락 무시 — 포함 멤버 0"); return; }
        // The accepted copy is built with a record "with" expression, so the Suggestion held by
        // this card keeps its original name and member list.
        var accepted = Suggestion with { Name = finalName, MemberEmails = emails };
        // 원본 제안 대비 멤버 뺌·이름 바꿈을 반응 줄로 남긴다.
        LogAcceptReaction(Suggestion, finalName, emails.Count);
        await _workspace.AcceptSuggestionAsync(accepted);
    }

    /// <summary>AI 제안 수락을 반응 줄로 남긴다. 비율 = 뺀 멤버 비율(이름을 바꿨으면 최소 0.5).
    /// 코드가 짜 낸 배치 제안(IsAiDecision 아님)은 AI 판단이 아니므로 AI 반응을 남기지 않고 정보 로그만 쓴다.</summary>
    private static void LogAcceptReaction(OrganizationSuggestion original, string finalName, int includedCount)
    {
        try
        {
            var total = original.MemberEmails.Count;
            // Clamped at zero so a larger included count than the original list never yields a
            // negative exclusion.
            var excluded = Math.Max(0, total - includedCount);
            // Additions never count as renamed because AcceptAsync keeps the original name for
            // them; comparison is ordinal, so a case-only change counts as a rename.
            var renamed = !original.IsAddition && !string.Equals(finalName, original.Name, StringComparison.Ordinal);
            // Only the first 8 characters of the id go into the log; shorter ids are used whole.
            var id = original.Id.Length > 8 ? original.Id[..8] : original.Id;
            if (!original.IsAiDecision)
            {
                Log.Information("[NetworkCanvas] 코드 배치 제안 수락 — AI 판단 아님(근거 {Basis}) suggestion={Id} 뺌 {Excluded}/{Total}",
                    original.PlacementBasis, id, excluded, total);
                return;
            }
            // Example: 2 of 8 excluded gives 0.25, raised to 0.5 if renamed; 6 of 8 stays 0.75. An
            // empty original list gives 0 unless renamed.
            var fraction = Math.Max(total > 0 ? (double)excluded / total : 0, renamed ? 0.5 : 0);
            var area = original.IsAddition ? "org_place" : "org_group";
            AiObservation.Reaction(area, "approved", fraction,
                note: $"suggestion={id} renamed={(renamed ? 1 : 0)} 뺌 {excluded}/{total} basis={original.PlacementBasis ?? "ai"}");
        }
        catch (Exception ex) { Log.Debug("[NetworkCanvas] 제안 수락 반응 줄 실패 — {Error}", ex.GetType().Name); }
    }
}

/// <summary>제안 멤버 한 명 — 체크로 이번 조직에 포함할지(초안 안에서만 — 원본 제안·규칙 불변).</summary>
public sealed partial class SuggestionMemberItem : ObservableObject
{
    public string Email { get; }
    /// <summary>
    /// Every member starts included; unchecking affects only this draft.
    /// </summary>
    [ObservableProperty] private bool _included = true;

    public SuggestionMemberItem(string email) => Email = email;
}
