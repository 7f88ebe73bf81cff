using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews
{
/// <summary>
/// Host element for one module. The edit scope gets a rebuild callback, so node changes
/// rebuild the inner body; selection changes are applied to the current body.
/// 模块容器:编辑作用域持有重建回调,节点变化时重建 body;选中状态变化作用于当前 body。
/// </summary>
internal static class ModuleHost
{
public static Control Create(
string nodeId,
WorkflowEditorViewModel vm,
bool isSelected,
Func<ModuleEditScope, bool, Control> builder)
{
var host = new Border { Width = 320d, VerticalAlignment = VerticalAlignment.Top };

void Build()
{
var node = vm.NodeFor(nodeId);
// A missing node clears the card's body instead of keeping a stale one.
if (node is null) { host.Child = null; return; }
// Each rebuild hands the new scope a callback to Build itself, so every later node change rebuilds
// the body again rather than only once.
var scope = new ModuleEditScope(node, vm, () => Build());
host.Child = builder(scope, isSelected);
}

Build();
ModuleCardChrome.RegisterSelectionApplier(host, v =>
{
// Unchanged selection is skipped; the captured flag is updated so later rebuilds pass the current
// state to the builder.
if (v == isSelected) return;
isSelected = v;
ModuleCardChrome.ApplySelected(host.Child, v);
});
return host;
}
}
}
