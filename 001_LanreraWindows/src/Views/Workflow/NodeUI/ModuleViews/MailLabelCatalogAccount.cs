namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// 普通弹窗「设置」Tab 的纯分组——一个邮箱账户及其名字，<c>IsCategory</c>
/// 标记分类层级。按账户分组且只呈现此处名字，不让别的账户的同名类别混进来。
/// 把分组从 VM 剥出去，是为了让这条规则无服务依赖地可测。
/// </summary>
public sealed record MailLabelCatalogAccount(
    string Account, bool IsCategory, IReadOnlyList<string> Names);

/// <summary>
/// 邮箱标记目录的一颗小圆点：名字 + 可选背景色 ARGB。<c>null</c> 的颜色有意保留（不静默改写）。
/// </summary>
public sealed record MailLabelChip(string Name, uint? ColorArgb);
