using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

/// <summary>
/// 빈 채팅 상태 프리셋 한 줄.
/// <list type="bullet">
/// <item>Id — 고정 식별자</item>
/// <item>Symbol — SF Symbol 이름</item>
/// <item>Title / Subtitle — Korean 표시 텍스트</item>
/// <item>Prompt — InputText 로 채워질 실제 프롬프트</item>
/// <item>TintBrush — row bg 틴트</item>
/// <item>BadgeBrush — 심볼 배지 실제 색</item>
/// <item>IdleBorderBrush — Hover 아닌 상태의 stroke</item>
/// <item>HoverBorderBrush — Hover 시 stroke</item>
/// </list>
/// </summary>
public sealed record ChatPresetRow(
    string Id,
    string Symbol,
    string Title,
    string Subtitle,
    string Prompt,
    IBrush TintBrush,
    IBrush BadgeBrush,
    IBrush IdleBorderBrush,
    IBrush HoverBorderBrush);
