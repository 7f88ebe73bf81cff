/*
 * Registers a class-wide key handler on every TopLevel for U with exactly Ctrl+Shift or
 * Meta+Shift.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Serilog;
using System;

namespace Lanrera.Avalonia.Views.Common;

internal static class UpdateShortcut
{
    public static void Install(Func<bool> checkForUpdates)
    {
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>((_, e) =>
        {
            if (e.Handled || !IsShortcut(e.Key, e.KeyModifiers)) return;
            try
            {
                // The key is marked handled only when the callback reports true; otherwise it
                // keeps routing.
                if (!checkForUpdates()) return;
                Log.Information("[UpdateKit] ⌘⇧U/Ctrl+Shift+U — 사용자 수동 업데이트 확인");
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[UpdateKit] 수동 업데이트 확인 단축키 처리 실패");
            }
        }, handledEventsToo: false);
    }

    /// <summary>
    /// Exact equality means extra modifiers, such as Alt, do not match.
    /// </summary>
    internal static bool IsShortcut(Key key, KeyModifiers modifiers)
        => key == Key.U
           && (modifiers == (KeyModifiers.Control | KeyModifiers.Shift) || modifiers == (KeyModifiers.Meta | KeyModifiers.Shift));
}
