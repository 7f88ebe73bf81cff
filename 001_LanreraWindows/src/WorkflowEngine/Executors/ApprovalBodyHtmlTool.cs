using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

// 선행 본문 → 결재 정본 2다리(plain·html) 순수 변환.
internal static class ApprovalBodyHTMLTool
{
    internal static string PlainText(string? body)
    {
        // HTML 본문은 태그를 걷어 평문화한다.
        var b = body ?? string.Empty;
        // The plain form is always stripped, even when the body is already plain.
        return HTMLTool.Strip(b, HtmlStripOptions.PlainText);
    }

    internal static string HtmlBody(string? body)
    {
        var b = body ?? string.Empty;
        // 본문이 HTML이면 그대로다 — 태그가 있으면 HTML로 판단한다.
        if (b.Contains('<') && b.Contains('>')) return b;
        // 평문은 p/br 로 감싼다.
        return "<p>" + b.Replace("\n", "<br>") + "</p>";
    }

    // 결재 정본의 두 모양 — 평문(Plain)과 HTML(Html).
    internal readonly record struct Normalized(string Plain, string Html);

    internal static Normalized Normalize(string? body) => new(PlainText(body), HtmlBody(body));
}
