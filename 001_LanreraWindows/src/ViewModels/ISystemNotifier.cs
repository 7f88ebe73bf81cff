namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 시스템 알림 출력 슬롯 — 셸이 구현을 넣고, 테스트는 가짜를 넣는다
/// </summary>
public interface ISystemNotifier
{
    /// <summary>
    /// 일반 알림 한 건
    /// </summary>
    void Show(string title, string body);

    /// <summary>
    /// 승인 요청 알림
    /// 기본 구현은 일반 알림으로 낮춘다
    /// </summary>
    void ShowApproval(string title, string body, string runId, string approveLabel, string rejectLabel)
    {
        // Approve and reject buttons are lost in this fallback, so ApprovalDecided never fires
        // from it.
        Show(title, body);
    }

    /// <summary>
    /// 새 메일 알림 — 기본 구현은 일반 알림으로 낮춘다
    /// </summary>
    void ShowMail(string title, string body, string mailId, string account)
    {
        Show(title, body);
    }

    /// <summary>
    /// 정해진 시각의 알림을 예약한다 — 같은 id 는 갱신이다
    /// </summary>
    void ScheduleAt(string id, string title, string body, DateTimeOffset at) { }

    /// <summary>
    /// 예약 알림 하나 취소
    /// </summary>
    void CancelScheduled(string id) { }

    /// <summary>
    /// 예약 알림 전부 취소
    /// </summary>
    void CancelAllScheduled() { }

    /// <summary>
    /// 예약 시각이 지난 알림 — 기본 구현은 일반 알림으로 낮춘다
    /// </summary>
    void ShowDue(string id, string title, string body)
    {
        Show(title, body);
    }

    /// <summary>
    /// 알림의 승인·거절 버튼이 눌렸다
    /// </summary>
    event Action<string, bool> ApprovalDecided
    {
        // Default add and remove discard handlers, so subscribing to an implementation without
        // buttons is harmless and never invoked.
        add { }
        remove { }
    }

    /// <summary>
    /// 새 메일 알림을 눌렀다
    /// </summary>
    event Action<string, string> MailTapped
    {
        add { }
        remove { }
    }
}
