using System.Net;

namespace Lanrera.Windows.EmailLogic;

/// <summary>원격 이름(Gmail 라벨·Outlook 범주) 생성 실패 상태의 판정.</summary>
public static class RemoteNameCreate
{
    /// <summary>409(이미 있음)는 AlreadyExists, 그 밖의 실패 상태는 Failed.</summary>
    public static RemoteNameCreateOutcome OutcomeOf(HttpStatusCode status)
        => status == HttpStatusCode.Conflict ? RemoteNameCreateOutcome.AlreadyExists : RemoteNameCreateOutcome.Failed;
}
