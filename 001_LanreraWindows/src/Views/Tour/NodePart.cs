namespace Lanrera.Windows.Views.Tour;

/// <summary>
/// 튜토리얼의 노드 파트 한 개 — 노드 단위 학습 화면의 목차 단위다.
/// 파트 키는 화면의 데이터 키(<c>wfPart.&lt;kind&gt;.&lt;이름&gt;</c> · <c>calSort.&lt;이름&gt;</c> ·
/// <c>calDate.&lt;이름&gt;</c>)와 같은 값을 쓴다.
/// </summary>
/// <param name="Part">파트 키</param>
/// <param name="TitleKey">파트 이름</param>
/// <param name="BodyKey">파트 설명</param>
/// <param name="Page">(폐기) 자료의 쪽 — 호환으로 유지</param>
public sealed record NodePart(string Part, string TitleKey, string BodyKey, string? Page = null);
