using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Serilog;
using System.Diagnostics;

namespace Lanrera.Avalonia.Views.Common;

/// <summary>
/// 창 메뉴의 편집 항목(`EditCommand`)을 받아 대상 창으로 **편집 키 합성**해 보낸다 — 라우팅된 `KeyDownEvent`
/// 하나로 합성 지점 하나·의도 중복 없이 처리한다(보낼 것은 키보드 키다 — 유니코드 텍스트가 아니다).
/// 대상 창을 넘기지 않으면 활성 창 기준 — **타입·버튼 목록은 `EditCommand`가 단일 권위**.
/// </summary>
internal static class EditKeyRelay
{
    /// <summary>같은 합성의 재진입을 막는 짧은 창 — 라우팅 탐색이 핸들러를 재실행해 changes가 2배가 되는 병리 방어.</summary>
    internal static readonly TimeSpan DedupeWindow = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Records only the last handled key press, with a Stopwatch timestamp, across all windows.
    /// </summary>
    private static (Key Key, KeyModifiers Mods, long Ticks)? _lastHandled;
    private static bool _installed;

    /// <summary>시작 1회 — 키 입력이 모든 TopLevel에서 **Handled**됐는지 관찰해 중복 합성 판별의 기준으로 쓴다.
    /// Tunneling+true = 버블 핸들러가 Handled해도 샘, 모든 TopLevel에서 샘.</summary>
    public static void Install()
    {
        if (_installed)
        {
            return;
        }

        _installed = true;
        // A tunnel handler with handledEventsToo sees every key press at each TopLevel, even ones
        // that another handler has already marked handled.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(OnKeyDownSeen, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    internal static void OnKeyDownSeen(TopLevel _, KeyEventArgs e)
    {
        if (e.Handled)
        {
            // Only handled presses are stored, so a key nothing consumed never suppresses a later
            // relay.
            _lastHandled = (e.Key, e.KeyModifiers, Stopwatch.GetTimestamp());
        }
    }

    /// <summary>명령의 key+modifiers를 대상 창에 합성. <paramref name="target"/>가 null이면 지금 활성 창.</summary>
    /// <returns>합성된 키가 소비됐는지 — 보낼 창이 없거나 중복 억제·선택 없는 삭제면 false.</returns>
    public static bool Relay(EditCommand command, TopLevel? target = null)
    {
        var top = target ?? ActiveTopLevel();
        if (top is null)
        {
            // 보낼 창이 없을 때의 건너뜀이 성공으로 읽히지 않도록 로그로 남긴다.
            Log.Information("[EditKeyRelay] 편집 메뉴 — 보낼 창이 없음 · 건너뜀 · {Command}", command);
            // False here means there was no target window, not that the edit failed.
            return false;
        }

        var (key, mods) = GestureOf(command, Application.Current?.PlatformSettings?.HotkeyConfiguration);
        // 네이티브 메뉴가 단축키 경로 + 편집면 라우팅으로 같은 (key,modifiers)를 한 번 더 보내는 misroute 중복 —
        // 합성은 명령당 정확히 1회이므로 같은 합성을 짧은 시간 내 다시 받으면 재진입으로 간주해 건너뛴다.
        if (_lastHandled is { } h && h.Key == key && h.Mods == mods
            && Stopwatch.GetElapsedTime(h.Ticks) < DedupeWindow)
        {
            return false;
        }

        // 합성 대상은 **현재 포커스 요소** — 창 콘텐츠 Control에 주입하면 포커스된 TextBox가 받지 않는다.
        // 선택 없는 TextBox에는 삭제를 보내지 않는다.
        var routeTarget = top.FocusManager?.GetFocusedElement() as Interactive ?? top;
        // An empty selection (start equals end) returns false without raising, so the menu Delete
        // never removes a character.
        if (command == EditCommand.Delete && routeTarget is TextBox box && box.SelectionStart == box.SelectionEnd)
        {
            return false;
        }

        var keyEvent = new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Key = key,
            PhysicalKey = PhysicalOf(key),
            KeyModifiers = mods,
            Source = routeTarget,
        };
        // The raise is synchronous; Handled reflects whatever the route's handlers did.
        routeTarget.RaiseEvent(keyEvent);
        // **소비 여부를 돌려준다** — 「메뉴 선택함/편집 합성됨」을 구분할 수 있게.
        return keyEvent.Handled;
    }

    internal static (Key Key, KeyModifiers Mods) GestureOf(
        EditCommand command, PlatformHotkeyConfiguration? hotkeys)
    {
        // 삭제: 수식키 없는 Delete 키 — 텍스트 박스의 표준 Delete 처리 경로로 보낸다.
        if (command == EditCommand.Delete)
        {
            return (Key.Delete, KeyModifiers.None);
        }

        // 플랫폼 핫키 구성의 첫 제스처를 쓴다.
        var list = hotkeys is null
            ? null
            : command switch
            {
                EditCommand.Undo => hotkeys.Undo,
                EditCommand.Redo => hotkeys.Redo,
                EditCommand.Cut => hotkeys.Cut,
                EditCommand.Copy => hotkeys.Copy,
                EditCommand.Paste => hotkeys.Paste,
                _ => hotkeys.SelectAll,
            };
        // Uses only the first gesture when a platform lists several for one command.
        if (list is { Count: > 0 })
        {
            return (list[0].Key, list[0].KeyModifiers);
        }

        // 플랫폼 핫키 구성이 비어 있는 경우용 폴백 — 메뉴와 같은 단축키 표 모양.
        return command switch
        {
            EditCommand.Undo => (Key.Z, KeyModifiers.Meta),
            EditCommand.Redo => (Key.Z, KeyModifiers.Meta | KeyModifiers.Shift),
            EditCommand.Cut => (Key.X, KeyModifiers.Meta),
            EditCommand.Copy => (Key.C, KeyModifiers.Meta),
            EditCommand.Paste => (Key.V, KeyModifiers.Meta),
            _ => (Key.A, KeyModifiers.Meta),
        };
    }

    /// <summary>target 미지정 시 합성할 창 — IsActive인 첫 창, 없으면 MainWindow.</summary>
    private static TopLevel? ActiveTopLevel()
    {
        // Returns null outside a classic desktop lifetime, and Relay then skips.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime life)
        {
            return null;
        }

        // If no window is active, MainWindow is used, which may itself be null.
        return life.Windows.FirstOrDefault(w => w.IsActive) ?? life.MainWindow;
    }

    /// <summary>합성 키의 물리 키 코드. IME·입력 소스가 physical 키코드로
    /// 문자를 해석하므로 합성 시 억제되지 않도록 명시.</summary>
    private static PhysicalKey PhysicalOf(Key key) => key switch
    {
        Key.Z => PhysicalKey.Z,
        Key.X => PhysicalKey.X,
        Key.C => PhysicalKey.C,
        Key.V => PhysicalKey.V,
        Key.A => PhysicalKey.A,
        Key.Delete => PhysicalKey.Delete,
        _ => PhysicalKey.None,
    };
}
