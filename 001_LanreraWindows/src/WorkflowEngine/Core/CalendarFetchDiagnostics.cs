using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 캘린더 조회 결과 + 진단. 설치 진단은 Pre-flight/Finalizer notice 로 표면화하고,
/// 실제 정보는 Bridge read-only 조회(체크된 캘린더 필터)의 **결과**로 보여 준다.
/// </summary>
/// <param name="Events">필터 적용 후(시간 점유 + 체크된 캘린더) 일정. AI 의 시간 분석 입력은
/// 이 목록만 사용한다.</param>
/// <param name="BridgeAvailable">캘린더 브리지가 연결돼 조회를 시도할 수 있었는지.</param>
/// <param name="FailureReason">첫 번째 조회 실패의 예외 타입명. 실패 계정만
/// degrade — 성공 계정의 Events 는 보존된다.</param>
/// <param name="AllCount">필터 적용 전 원시 ScheduleEvent 수 (진단용)</param>
/// <param name="DroppedNoCalendar">시간 점유 일정 중 CalendarId 가 null 이라 드롭된 수.
/// 0 이 아니면 Bridge 측 provider CalendarId 채움 실패 신호.</param>
/// <param name="StoredCalendarIdSample">필터 후 일정이 0건인데 원시 일정은 있을 때, 조회된
/// 일정들의 저장 캘린더 식별값(중복 제거·정렬, null 제외) — checked 목록과 무엇이 다른지
/// 파일 로그로 비교 가능. 그 밖의 경우 빈 목록.</param>
public readonly record struct CalendarFetchDiagnostics(
    System.Collections.Generic.IReadOnlyList<CalendarBridgeEvent> Events,
    bool BridgeAvailable,
    string? FailureReason,
    int AllCount = 0,
    int DroppedNoCalendar = 0,
    System.Collections.Generic.IReadOnlyList<string>? StoredCalendarIdSample = null)
{
    /// <summary>
    /// Mirrors Events after filtering, so a count of zero can still come with a nonzero AllCount;
    /// read AllCount and DroppedNoCalendar to tell "nothing fetched" from "everything filtered
    /// out".
    /// </summary>
    public int Count => Events.Count;
}
