using System.Collections.Generic;

namespace Lanrera.Windows.Views.Workflow.ViewModels
{
    /// <summary>单步工具履历的提交行（供诊断面板 View 用)。</summary>
    public sealed record ChatDiagStepRow(string Tool, string StatusLabel, bool IsOk, string CountsText, string ReasonText);

    /// <summary>诊断气泡的提交行:严重度键 + 理由与建议 + 步骤列表。</summary>
    public sealed record ChatDiagnosisRow(
        string SeverityKey,
        string ReasonText,
        string AdviceText,
        string ProgressLine,
        IReadOnlyList<ChatDiagStepRow> Steps);

    /// <summary>AskUser 选项行(header-ux-redesign)。</summary>
    public sealed record ChatAskChoiceRow(string Id, string Label, string Description, string Icon, bool IsCustomInput);
}
