using System;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>채팅 모드 선택 카드 한 장의 화면 약속(수집기, 노드 흐름도와 별개: 카드는 일반 요소라 그 규칙을 따르지 않는다).</summary>
/// <param name="Apply">카드를 누르면 모드를 고르는 동작(=Picker의 반환) — 선택 화면이 이 동작을 꽂은 작성 화면에서만 가치.</param>
public sealed record ChatModeChoice(string Label, string Description, string Icon,
    string ColorKey, bool IsSelected, Action Apply);
