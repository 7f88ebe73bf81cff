using System;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// 노드 편집기 캔버스의 시야 계산 — 화면에 붙이기 없는 순수 산출(테스트가 화면 코드 없이 계약을 박는다).
/// 전체 보기는 본문 영역 내부 여백을 남기고 맞추되, 배율은 가독성 하한(0.5) 아래로 내리지 않는다 —
/// 그래서 아주 긴 흐름에선 일부만 보이는 것이 합법적 동작이다.
/// </summary>
public static class WorkflowCanvasViewport
{
    /// <summary>전체 보기 배율 하한 — 아래면 노드 본문(24px) 글자가 읽히지 않는다.</summary>
    public const double MinFitScale = 0.5;

    /// <summary>전체 보기 여백(경계 너비·ActualWidth 기준).</summary>
    public const double FitMargin = 24.0;

    /// <summary>최초(저장 시야 없음) 시야 — 전체를 맞춰 본다. 반환 (배율, 이동 X, 이동 Y).
    /// <paramref name="minScale"/>은 이 뷰의 하한이다(기본 전역값) — 더 낮은 하한으로 부르면
    /// 긴 흐름도 한 장에 담는다.</summary>
    public static (double Scale, double OffsetX, double OffsetY) Initial(double canvasW, double canvasH,
        double minX, double minY, double maxX, double maxY,
        double leftInset = 0, double rightInset = 0, double minScale = MinFitScale)
    {
        // Example: node bounds 0..1000 by 0..400 give w = 1000 + 140 + 48 = 1188 and h = 400 + 96
        // + 48 = 544; on a 1188 by 544 content area the scale is 1.
        const double vPad = 70, hPad = 48;
        // Insets wider than the canvas would give zero or negative width, so both sizes are
        // floored at 1 to keep the division finite.
        var contentW = Math.Max(1, canvasW - leftInset - rightInset); var contentH = Math.Max(1, canvasH);
        var w = maxX - minX + 2 * vPad + 48; var h = maxY - minY + 2 * hPad + 48; // 48 = 노드 폭 여유
        // The lower bound is the requested minimum, kept between 1e-4 and 1, so a zero or negative
        // minScale still cannot collapse the view, and the scale never exceeds 1.
        var scale = Math.Clamp(Math.Min(contentW / w, contentH / h), Math.Min(Math.Max(minScale, 1e-4), 1), 1);
        var contentCenterX = leftInset + contentW / 2; var contentCenterY = contentH / 2;
        // The offset puts the middle of the node bounds on the centre of the content area at the
        // chosen scale.
        return (scale, contentCenterX - (minX + maxX) / 2 * scale,
            contentCenterY - (minY + maxY) / 2 * scale);
    }

    /// <summary>빈 캔버스 — 본문 영역의 한가운데(배율 1) 오프셋.</summary>
    public static (double OffsetX, double OffsetY) Empty(double canvasW, double canvasH,
        double leftInset = 0, double rightInset = 0)
        => (leftInset + Math.Max(1, canvasW - leftInset - rightInset) / 2, canvasH / 2);
}
