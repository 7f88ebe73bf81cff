/*
 * Builds a module card's output section: a header row with the spec's type capsule, then one tag
 * per field, all tinted with the accent colour. FillContent appends into a caller's panel;
 * BuildSection wraps a new panel in the padded accent container.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews
{
/// <summary>输出 section 拼装:标题行 / 字段标签 / 容器。
///  Output section helpers: header row, field tags, container.</summary>
internal static class ModuleOutputSection
{
internal static void FillContent(StackPanel target,
ModuleOutputSpec.OutputSectionSpec spec, string accentHex)
{
target.Children.Add(ModuleCardChrome.OutputHeaderRow(accentHex, spec.TypeCapsule, 11d));
var tagWrap = ModuleCardChrome.TagWrap();
// Tags follow the spec's field order; with no fields, an empty wrap is still added.
foreach (var (name, type) in spec.Fields)
tagWrap.Children.Add(ModuleCardChrome.OutputFieldTag(name, type, accentHex));
target.Children.Add(tagWrap);
}

internal static Control BuildSection(ModuleOutputSpec.OutputSectionSpec spec, string accentHex)
{
var inner  = new StackPanel();
FillContent(inner, spec, accentHex);
return ModuleCardChrome.OutputContainer(accentHex, inner, new Thickness(14d, 10d, 14d, 12d));
}
}
}
