using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>フィルタ後処理ツール。</summary>
/// <remarks>
/// フィルタ判定の不合格／合格時の動作を、後続処理が参照する PhaseData キーへ対応付ける。
/// </remarks>
public static class FilterPostActionTool
{
    /// <summary>「Skip to End」を指示する PhaseData キー。</summary>
    public const string SkipToEndKey = "filter_skip_to_end";

    /// <summary>既読化を指示する PhaseData キー。</summary>
    public const string MarkReadKey = "filter_mark_read";

    /// <summary>アーカイブを指示する PhaseData キー。</summary>
    public const string ArchiveKey = "filter_archive";

    /// <summary>重要マークを指示する PhaseData キー。</summary>
    public const string MarkImportantKey = "filter_mark_important";

    /// <summary>不合格時の<see cref="FilterFailAction"/> → PhaseData キー（Stop・未知の値は null）。</summary>
    public static string? FailFlagKey(FilterFailAction action) => action switch
    {
        FilterFailAction.Stop => null,
        FilterFailAction.SkipToEnd => SkipToEndKey,
        FilterFailAction.MarkRead => MarkReadKey,
        FilterFailAction.Archive => ArchiveKey,
        _ => null
    };

    /// <summary>合格時の<see cref="FilterPassAction"/> → PhaseData キー（ContinueFlow・未知の値は null）。</summary>
    public static string? PassFlagKey(FilterPassAction action) => action switch
    {
        FilterPassAction.ContinueFlow => null,
        FilterPassAction.MarkImportant => MarkImportantKey,
        _ => null
    };

    /// <summary>合格時動作が重要マーク付与か。</summary>
    public static bool RequiresMarkImportant(FilterPassAction action) => action == FilterPassAction.MarkImportant;
}
