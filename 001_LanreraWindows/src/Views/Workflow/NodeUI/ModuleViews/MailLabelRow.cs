namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// 普通弹窗「标记」Tab 一行：邮箱里的名字（带可选颜色）+ 是否为当前选中。
/// <c>HasSwatch</c> 显式保留——无色的类别不画色块。
/// 抽成可测的值，与 <see cref="MailLabelCatalogAccount" /> 的分组同一模式。
/// </summary>
public sealed record MailLabelRow(
    string Name, uint? ColorArgb, bool HasSwatch, bool IsSelected);
