namespace Lanrera.Windows.ViewModels;

/// <summary>앱을 조작할 수 없게 막는 차단 모달 한 장입니다(데코 §15.1 — 앱당 동시에 하나, 백드롭 클릭으로 닫히지 않음, `0026`).</summary>
public sealed record BlockingModalViewModel(Guid Id, string Title, string Message, string CloseLabel);
