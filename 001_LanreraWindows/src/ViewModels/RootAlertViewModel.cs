namespace Lanrera.Windows.ViewModels;

/// <summary>창 밖 승격 알림(`0026`, 우하단 토스트)·로컬 경로 점검 안내 한 장입니다. 확인을 눌러야만 사라집니다(봉투 착륙 ARCH §7.7).</summary>
public sealed record RootAlertViewModel(
    Guid Id,
    string Kind,
    string Title,
    string Message,
    string ButtonLabel,
    Action OnAcknowledge);
