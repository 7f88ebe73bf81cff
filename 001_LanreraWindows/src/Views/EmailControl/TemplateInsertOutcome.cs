namespace Lanrera.Windows.Views.EmailControl;

/// <summary>
/// 템플릿을 본문에 넣은 결과: 넣기 전 본문 글자 수와 넣은 방식을 담습니다.
/// </summary>
public readonly record struct TemplateInsertOutcome(int PreviousBodyLength, string Mode);
