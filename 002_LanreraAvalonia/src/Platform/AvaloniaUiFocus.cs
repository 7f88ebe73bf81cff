using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>Avalonia 로 입력칸의 보류 편집을 여는 IUiFocus — 포커스를 비워, LostFocus 로 TextBox 가 제 글을 바인딩에 적게 한다.</summary>
public sealed class AvaloniaUiFocus : IUiFocus
{
    /// <summary>
    /// Only a focused TextBox is unfocused; other focused controls are left alone. Any failure is
    /// swallowed, so a caller can flush without guarding.
    /// </summary>
    public void FlushPendingEdits()
    {
        try
        {
            var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            // Falls back to the first open window when MainWindow is not set.
            var window = lifetime?.MainWindow ?? lifetime?.Windows?.FirstOrDefault();
            var fm = window?.FocusManager;
            if (fm is null)
            {
                return;
            }
            if (fm.GetFocusedElement() is not TextBox focused)
            {
                return;
            }
            fm.Focus(null); // 입력칸이 포커스를 잃으며 제 글을 바인딩에 내보낸다
        }
        catch
        {
        }
    }
}
