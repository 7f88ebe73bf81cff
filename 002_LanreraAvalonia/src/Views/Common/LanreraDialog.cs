using System;
namespace Lanrera.Avalonia.Views.Common;

/// <summary>선택지 버튼 하나(라벨 + 역할).</summary>
public sealed record LanreraChoiceOption(
    string Label,
    LanreraChoiceRole Role = LanreraChoiceRole.Normal);

/// <summary>인라인 텍스트 입력 UI 명세(Avalonia 구현은 `LanreraDialogWindow.cs`).</summary>
public sealed class LanreraInputSpec
{
    /// <summary>
    /// Defaults to empty, never null, so the text box always starts with a string.
    /// </summary>
    public string Prefill { get; init; } = "";
    public string? Placeholder { get; init; }
    public double Width { get; init; }
    public bool SelectAllOnFocus { get; init; }

    // 편집 규칙 — 비면 무검증:
    /// <summary>제출값 검증(true면 닫기). 실패분은 <see cref="InvalidMessage"/>를 인라인으로 보인다.</summary>
    public Func<string, bool>? Validate { get; init; }
    public string? InvalidMessage { get; init; }
    /// <summary>Enter 누를 때 클릭할 버튼 인덱스.</summary>
    public int SubmitIndex { get; init; }
    /// <summary>입력+선택지 창이 닫힌 시점의 텍스트(선택지 자체 입력칸 값 회수) — 닫힌 창의 값은 접근 불가라 평가 때 꺼낸다.</summary>
    public string Value { get; internal set; } = "";
}

/// <summary>
/// 선택지 창의 결과: 고른 선택지 인덱스와 억제 여부.
/// </summary>
public readonly record struct LanreraChoiceOutcome(int Index, bool Suppressed);
