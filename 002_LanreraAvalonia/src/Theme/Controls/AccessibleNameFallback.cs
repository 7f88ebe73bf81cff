using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Theme.Controls;

/// <summary>
/// 접근성 이름이 비어 있는 단추·목록 항목에 이름을 채운다 — 글 내용이 있으면 그 글, 없으면 도움말 글.
/// App.axaml 의 스타일이 Button 과 ListBoxItem 에 건다.
/// </summary>
public static class AccessibleNameFallback
{
    public static readonly AttachedProperty<bool> ApplyProperty =
        AvaloniaProperty.RegisterAttached<ContentControl, bool>("Apply", typeof(AccessibleNameFallback));

    static AccessibleNameFallback()
    {
        ApplyProperty.Changed.AddClassHandler<ContentControl>((control, e) =>
        {
            if (e.NewValue is true)
            {
                control.AttachedToVisualTree += (_, _) => Fill(control);
            }
        });
    }

    public static bool GetApply(ContentControl control) => control.GetValue(ApplyProperty);

    public static void SetApply(ContentControl control, bool value) => control.SetValue(ApplyProperty, value);

    /// <summary>이미 이름이 있으면 손대지 않는다.</summary>
    private static void Fill(ContentControl control)
    {
        if (!string.IsNullOrWhiteSpace(AutomationProperties.GetName(control))) return;
        var name = control.Content switch
        {
            string text => text,
            TextBlock block => block.Text,
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(name)) name = ToolTip.GetTip(control) as string;
        if (!string.IsNullOrWhiteSpace(name)) AutomationProperties.SetName(control, name);
    }
}
