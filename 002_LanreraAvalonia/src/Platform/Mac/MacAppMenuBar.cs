using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Input;
using Lanrera.Avalonia.Views.Common;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// Mac 의 <b>화면 맨 위 줄</b>(앱 메뉴) — 흔한 메뉴를 붙인다.
/// </summary>
/// <remarks>
/// <list type="number">
/// <item><description>앱 메뉴 — <c>NativeMenu.SetMenu(app, menu)</c>.</description></item>
/// <item><description>창 메뉴 — <c>NativeMenu.SetMenu(mainWindow, menu)</c>.</description></item>
/// </list>
/// 바로가기 키는 Mac 의 Command(<c>KeyModifiers.Meta</c>) 를 쓴다.
/// 붙이기에 실패해도 창은 산다 — Avalonia 가 준비한 기본 메뉴로 그대로 간다.
/// </remarks>
[SupportedOSPlatform("macos")]
public sealed class MacAppMenuBar : IAppMenuBar
{
    /// <summary>
    /// Every Objective-C call in this class goes through the runtime library at this fixed system
    /// path; the declarations below differ only in the managed signature bound to objc_msgSend.
    /// </summary>
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend(nint receiver, nint selector);

    /// <summary>
    /// Same objc_msgSend entry with one pointer argument and no result; the selectors sent here
    /// take a sender, which is passed as zero.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void MsgSendVoid(nint receiver, nint selector, nint arg);

    /// <summary>
    /// Set only after both menus are attached, so a failed attempt can be retried by a later
    /// Install call, while a successful one is never repeated.
    /// </summary>
    private bool _installed;

    public void Install(Window mainWindow, AppMenuActions actions)
    {
        // A second call after success would build and attach duplicate menus, so it returns at
        // once.
        if (_installed) return;

        try
        {
            // Application.Current can be null; in that case only the window menu is attached and
            // the app-name menu is skipped.
            var app = global::Avalonia.Application.Current;
            if (app is not null)
            {
                // 맨 왼쪽 칸(앱 이름) 아래로 붙는 Lanrera 메뉴 — Mac 의 첫 메뉴는 그 이름을 쓴다.
                var lanrera = new NativeMenu();
                // The About panel is the system's standard one, reached by sending a selector to
                // NSApp rather than through an Avalonia window.
                lanrera.Add(Item("menu.about", () => SendToApp("orderFrontStandardAboutPanel:")));
                lanrera.Add(Item("menu.checkForUpdates", actions.CheckForUpdates,
                    new KeyGesture(Key.U, KeyModifiers.Meta | KeyModifiers.Shift)));
                NativeMenu.SetMenu(app, lanrera);
            }

            var menu = new NativeMenu();
            // Command-W closes the main window; whether that quits the app is left to the window's
            // own close handling.
            menu.Add(Sub("menu.file", Item("menu.close", mainWindow.Close, new KeyGesture(Key.W, KeyModifiers.Meta))));

            // 복사·붙이기가 이 칸에 붙지 않으면 텍스트 칸에서 ⌘C 가 먹지 않는다.
            // 메뉴를 붙이기 전에 EditKeyRelay 부터 단다.
            EditKeyRelay.Install();
            // This must come after EditKeyRelay.Install above, because every Edit item forwards to
            // EditKeyRelay.Relay.
            menu.Add(EditMenu());

            menu.Add(Sub("menu.view", Item("menu.enterFullScreen", () => ToggleFullScreen(mainWindow),
                new KeyGesture(Key.F, KeyModifiers.Meta | KeyModifiers.Control))));
            menu.Add(Sub("menu.window",
                Item("menu.minimize", () => mainWindow.WindowState = WindowState.Minimized, new KeyGesture(Key.M, KeyModifiers.Meta)),
                Item("menu.zoom", () => ToggleZoom(mainWindow)),
                new NativeMenuItemSeparator(),
                Item("menu.bringAllToFront", () => SendToApp("arrangeInFront:"))));

            // The window menu is attached last, after every submenu is built; if any step above
            // throws, the window keeps its default menu and _installed stays false.
            NativeMenu.SetMenu(mainWindow, menu);
            _installed = true;
        }
        catch (Exception error)
        {
            Log.Warning("[MacAppMenuBar] 메뉴 막대를 걸지 못함 — Avalonia 기본 메뉴로 계속 · {Error}", error.GetType().Name);
        }
    }

    /// <summary>
    /// 편집 칸 — 텍스트 칸에서 ⌘C/⌘V 가 먹으려면 <b>붙어 있어야 한다</b>.
    /// 실제 동작은 <c>EditKeyRelay</c> 가 맡는다.
    /// </summary>
    private static NativeMenuItem EditMenu()
    {
        // The null second argument goes to Relay as it is; every item here forwards through this
        // one helper.
        Action Send(EditCommand command) => () => EditKeyRelay.Relay(command, null);
        return Sub("menu.edit",
            // 취소·다시 실행은 ⌘Z/⇧⌘Z.
            Item("menu.undo", Send(EditCommand.Undo), new KeyGesture(Key.Z, KeyModifiers.Meta)),
            Item("menu.redo", Send(EditCommand.Redo), new KeyGesture(Key.Z, KeyModifiers.Meta | KeyModifiers.Shift)),
            new NativeMenuItemSeparator(),
            Item("menu.cut", Send(EditCommand.Cut), new KeyGesture(Key.X, KeyModifiers.Meta)),
            Item("menu.copy", Send(EditCommand.Copy), new KeyGesture(Key.C, KeyModifiers.Meta)),
            Item("menu.paste", Send(EditCommand.Paste), new KeyGesture(Key.V, KeyModifiers.Meta)),
            Item("menu.pasteAndMatchStyle", Send(EditCommand.Paste), new KeyGesture(Key.V, KeyModifiers.Meta | KeyModifiers.Shift | KeyModifiers.Alt)),
            Item("menu.delete", Send(EditCommand.Delete)),
            Item("menu.selectAll", Send(EditCommand.SelectAll), new KeyGesture(Key.A, KeyModifiers.Meta)),
            new NativeMenuItemSeparator(),
            Item("menu.emojiSymbols", () => SendToApp("orderFrontCharacterPalette:"), new KeyGesture(Key.Space, KeyModifiers.Meta | KeyModifiers.Control)));
    }

    /// <summary>
    /// Every item wraps its action, so an exception from one click is logged with the item's key
    /// and never reaches the native menu loop.
    /// </summary>
    private static NativeMenuItem Item(string key, Action action, KeyGesture? gesture = null)
    {
        // Labels are looked up through AppCopy.L when the menu is built; a language change after
        // Install does not relabel the items.
        var item = new NativeMenuItem(AppCopy.L(key)) { Gesture = gesture, };
        item.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception error) { Serilog.Log.Warning("[MacAppMenuBar] 메뉴 동작 실패 · {Key} · {Error}", key, error.GetType().Name); }
        };
        return item;
    }

    /// <summary>
    /// Builds a titled submenu that keeps the items in the order given, separators included.
    /// </summary>
    private static NativeMenuItem Sub(string key, params NativeMenuItemBase[] items)
    {
        var sub = new NativeMenu();
        foreach (var item in items) sub.Add(item);
        return new NativeMenuItem(AppCopy.L(key)) { Menu = sub };
    }

    // 전체 화면 — 창이 커지는 게 아니라 <b>아예 다른 상태</b>로 바뀐다.
    private static void ToggleFullScreen(Window window) =>
        window.WindowState = window.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;

    // 확대/축소 — 원 크기와 키운 크기를 오간다.
    private static void ToggleZoom(Window window) =>
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>NSApplication(<c>NSApp</c>) 에 selector 를 보낸다.</summary>
    private static void SendToApp(string selector)
    {
        // The shared NSApplication is looked up again on every send rather than cached; a zero
        // result skips the send and logs a warning.
        var receiver = MsgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
        if (receiver == IntPtr.Zero) { Log.Warning("[MacAppMenuBar] NSApp 없음 — {Selector} 건너뜀", selector); return; }

        // The selector's sender argument is passed as zero.
        MsgSendVoid(receiver, sel_registerName(selector), IntPtr.Zero);
    }
}
