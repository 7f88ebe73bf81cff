using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

/// <summary>
/// 대상 TextBox 가 포커스된 상태에서 행을 누르면 포커스를 비워, 조합 중인 IME 입력이 확정되게 한다.
/// <c>IsFocused</c> 조건이라 포커스가 없는 TextBox 에는 영향 없음.
/// </summary>
public static class ImeCommit
{
    public static readonly AttachedProperty<TextBox?> TargetTextBoxProperty =
        AvaloniaProperty.RegisterAttached<Control, TextBox?>(
            "TargetTextBox", typeof(ImeCommit), null);

    public static void SetTargetTextBox(Control c, TextBox? v) => c.SetValue(TargetTextBoxProperty, v);
    public static TextBox? GetTargetTextBox(Control c) => c.GetValue(TargetTextBoxProperty);

    static ImeCommit()
    {
        TargetTextBoxProperty.Changed.AddClassHandler<Control>((host, e) =>
        {
            // 값이 다시 설정될 때 중복 등록되지 않도록 먼저 해제 후 다시 건다.
            host.RemoveHandler(InputElement.PointerPressedEvent, OnPressed);
            if (e.NewValue is TextBox)
            {
                // Tunnel routing lets the host see the press before the child controls handle it.
                host.AddHandler(InputElement.PointerPressedEvent, OnPressed,
                    RoutingStrategies.Tunnel, handledEventsToo: false);
            }
        });
    }

    private static void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        var host = sender as Control;
        TextBox? tb;
        if (host == null || (tb = GetTargetTextBox(host)) == null)
        {
            return;
        }

        // Focus is cleared only when the target TextBox holds it, so clicks never steal focus from
        // other controls.
        if (!tb.IsFocused)
        {
            return;
        }

        // Clearing focus ends IME composition, which commits the pending text (Avalonia 12 has no
        // ClearFocus; focusing nothing clears it).
        TopLevel.GetTopLevel(tb)?.FocusManager?.Focus(null);
    }
}
