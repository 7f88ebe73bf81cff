using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>문서 소스 칩 — 앞부분 축약(`…노드이름`, 웹 grad-image 순서번호 자리 재현): 끝이 식별되도록(CSS text-overflow:ellipsis direction:rtl).
/// TextLeadingPrefixCharacterEllipsis=앞 문자 생략.</summary>
internal sealed class HeadEllipsisTrimming : TextTrimming
{
    /// <summary>
    /// The trimming keeps no state, so a single shared instance is reused everywhere.
    /// </summary>
    public static HeadEllipsisTrimming Instance { get; } = new();

    /// <summary>
    /// Characters are dropped from the start and replaced by "…", so the end of a long name stays
    /// visible.
    /// </summary>
    public override TextCollapsingProperties CreateCollapsingProperties(TextCollapsingCreateInfo createInfo)
        => new TextLeadingPrefixCharacterEllipsis("…", 0,
            createInfo.Width, createInfo.TextRunProperties, createInfo.FlowDirection);
}
