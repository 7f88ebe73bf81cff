using Lanrera.Windows.Insights;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

/// <summary>
/// Lanrera.Windows 측 <see cref="InsightLocalizer"/> 위임 — Avalonia 에서 단일 source 로 통일.
/// 에러 카드/도구 호출 카드 등 L 함수를 같은 namespace 에서 호출 가능하도록 alias.
/// </summary>
public static class ChatCopy
{
    /// <summary>
    /// Each getter calls InsightLocalizer.L again on every read instead of caching, so a binding
    /// that re-reads it gets the text for the current language.
    /// </summary>
    public static string ErrorOccurred => InsightLocalizer.L("wfc.errorOccurred");
    public static string TryAgain => InsightLocalizer.L("aiOnboard.tryAgain");
    public static string DiagDetails => InsightLocalizer.L("wf.diag.details");
    public static string TurnEnded => InsightLocalizer.L("wf.agent.turnEnded");
    public static string ToolCallReturn => InsightLocalizer.L("wfc.toolCallReturn");
    /// <summary>
    /// These keys are shared with the Windows side, so renaming one here without renaming it there
    /// gives a lookup for a different key.
    /// </summary>
    public static string ToolCallErrorDetail => InsightLocalizer.L("wfc.toolCallErrorDetail");
}
