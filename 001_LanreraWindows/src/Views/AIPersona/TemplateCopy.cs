using Lanrera.Windows.Manager;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.AIPersona;

/// <summary>문구 모음 도우미.</summary>
public static class TemplateCopy
{
    /// <summary>본문의 치환 칸 개수(같은 낱말은 한 번).</summary>
    public static Int32 PlaceholderCount(String? text) =>
        ReplyTemplateStore.ExtractPlaceholders(text ?? string.Empty).Count;
}
