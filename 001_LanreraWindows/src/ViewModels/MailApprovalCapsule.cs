using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 승인 캡슐 — 결재 대기 메일을 보여 주는 표면들이 공유하는 단일 상태.
/// 캡슐을 보일지는 모두 같은 판정(<see cref="ShowsCapsule"/>)으로 정한다.
/// </summary>
public sealed partial class MailApprovalCapsule : ObservableObject
{
    /// <summary>투어용 표본 메일의 Id 접두어 — 표본은 키보드 판단의 대상이 아니다.</summary>
    private const string TourDemoIdPrefix = "tour-demo-";

    /// <summary>
    /// 표시 갱신 카운터 — 판정에 걸린 상태가 바뀔 때 올려 표면이 다시 읽게 한다.
    /// </summary>
    [ObservableProperty] private int _revision;

    /// <summary>캡슐의 팝오버가 하나라도 열려 있는지.</summary>
    [ObservableProperty] private bool _isPopoverOpen;

    /// <summary>이 세션에 주인이 결재를 고른 실행 Id.</summary>
    private readonly System.Collections.Generic.HashSet<string> _resolvedRunIds = new(System.StringComparer.Ordinal);

    /// <summary><see cref="_resolvedRunIds"/>를 여러 스레드에서 읽고 쓰므로 잠금으로 묶는다.</summary>
    private readonly object _lock = new();

    /// <summary>열려 있는 팝오버 수 — 열림은 겹쳐 올 수 있다.</summary>
    private int _openPopovers;

    /// <summary>
    /// The constructor is private so that Shared is the only instance; ShowsCapsule reads
    /// resolution state from Shared alone.
    /// </summary>
    private MailApprovalCapsule() { }

    /// <summary>세션 단일 인스턴스.</summary>
    public static MailApprovalCapsule Shared { get; } = new();

    /// <summary>
    /// 키보드 판단 명령의 대상 — 키보드가 가리키는 메일이 판단을 받을 수 있을 때만 돌려준다.
    /// </summary>
    public static IMailRow? KeyboardTarget(MainUIViewModel? vm)
    {
        // A null view-model or no keyboard target both give null, so the caller never needs its
        // own null check.
        if (vm?.KeyboardActionTarget is not { } mail) return null;
        return IsKeyboardTarget(mail) ? mail : null;
    }

    /// <summary>
    /// 키보드 판단 명령이 건드려도 되는 메일인가 — 표본이 아니고 캡슐이 서 있는 메일.
    /// </summary>
    public static bool IsKeyboardTarget(IMailRow row) =>
        row != null && !IsTourDemo(row) && ShowsCapsule(row);

    /// <summary>투어용 표본 메일인가.</summary>
    private static bool IsTourDemo(IMailRow row) =>
        row.Id?.StartsWith(TourDemoIdPrefix, System.StringComparison.Ordinal) == true;

    /// <summary>
    /// 결재 대기 중이고, 이 세션에서 아직 해결되지 않은 대기 기록이 하나라도 있으면 캡슐을 보인다.
    /// </summary>
    public static bool ShowsCapsule(IMailRow row)
    {
        var p = MailActions.Of(row);
        if (p is null || !p.IsApprovalPending) return false;
        // Only the approval-pending flag is not enough: at least one pending record whose run is
        // unresolved in this session must remain. For example, two pending records with one run
        // resolved still show the capsule.
        return p.Records.Any(r => r.IsPending && !Shared.IsResolved(r.RunId));
    }

    /// <summary>
    /// 주인이 고른 결재가 반영됐다 — 이 세션에서 그 실행은 더는 캡슐을 세우지 않는다.
    /// </summary>
    public void MarkResolved(string runId)
    {
        if (string.IsNullOrEmpty(runId)) return;
        bool added;
        // Only the set access is locked; Revision is raised outside the lock and posted to the UI
        // thread, so observers never run while the lock is held.
        lock (_lock) { added = _resolvedRunIds.Add(runId); }
        // A duplicate mark returns false from Add and bumps nothing, so repeated calls cause no
        // extra redraws.
        if (added) UiThread.RunOrPost(() => Revision++);
    }

    /// <summary>
    /// 해결 표시를 되돌린다 — 그 실행이 다시 캡슐을 세울 수 있다.
    /// </summary>
    public void Unresolve(string runId)
    {
        if (string.IsNullOrEmpty(runId)) return;
        bool removed;
        lock (_lock) { removed = _resolvedRunIds.Remove(runId); }
        if (removed) UiThread.RunOrPost(() => Revision++);
    }

    /// <summary>
    /// 이 세션에서 해결된 실행인가.
    /// </summary>
    public bool IsResolved(string runId)
    {
        // Null or empty run Ids are never stored, so they always count as unresolved.
        if (string.IsNullOrEmpty(runId)) return false;
        lock (_lock) { return _resolvedRunIds.Contains(runId); }
    }

    /// <summary>팝오버가 열림.</summary>
    public void NotePopoverOpened()
    {
        // These counters are not locked, so open and close notes are expected on one thread.
        _openPopovers++;
        IsPopoverOpen = true;
    }

    /// <summary>팝오버가 닫힘 — 마지막 하나가 닫힌 때에만 내린다.</summary>
    public void NotePopoverClosed()
    {
        // A close with no matching open leaves the count at zero instead of going negative.
        if (_openPopovers > 0) _openPopovers--;
        IsPopoverOpen = _openPopovers > 0;
    }

    /// <summary>
    /// 열린 팝오버를 닫으라고 알린다.
    /// 닫을 것이 있었으면 참 — 호출부는 참일 때에만 ESC를 삼킨다.
    /// </summary>
    public bool RequestClosePopover()
    {
        if (!IsPopoverOpen) return false;
        // The event only asks for a close; IsPopoverOpen drops later, when the popovers report
        // back through NotePopoverClosed.
        PopoverCloseRequested?.Invoke();
        return true;
    }

    /// <summary>열린 팝오버더러 닫히라는 신호.</summary>
    public event System.Action? PopoverCloseRequested;
}
