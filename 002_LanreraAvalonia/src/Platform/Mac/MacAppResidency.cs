/*
 * Keeps a Mac app reachable after its window is closed by hooking Avalonia's activation lifetime:
 * a Dock icon click runs the reopen callback, and a URL handed over by the OS goes to the openUri
 * callback. Attaching also queues a UI-thread step that sets a packaged PNG as the Dock image
 * through the Objective-C runtime, but only when the process is not running from an .app bundle.
 * Each native call in that step runs inside an autorelease pool that is popped in finally.
 * Failures in either path are logged and not thrown.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// Mac 상주 칸. 창 ✕ 가 앱을 끝내지 않는 쪽에서 OS 가 보내는 사건 두 가지를 듣는다:
/// Dock 아이콘을 다시 누름 · OS 가 주소를 넘김.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacAppResidency : IAppResidency
{
    /// <summary>
    /// Set only after the Activated handler is hooked, so a repeat call adds no second handler.
    /// When the lifetime is missing, the flag stays false, and a later call tries again and also
    /// queues the Dock icon step again.
    /// </summary>
    private bool _attached;

    /// <summary>.app 밖에서 실행될 때 Dock 에 넣을 그림.</summary>
    private const string DockIconAsset = "avares://Lanrera/Assets/LanreraDock.png";

    public bool UsesTrayIcon => false;

    public string CloseMessageKey => "app.closeBehavior.messageDock";

    public void AttachActivation(Action reopen, Action<string> openUri)
    {
        if (_attached) return;

        // Posted rather than run inline, so the icon work happens on the UI thread after this call
        // returns. It is queued before the lifetime check, so it runs even when activation signals
        // cannot be attached.
        Dispatcher.UIThread.Post(ApplyDockIconOutsideBundle);

        // Yields null both when the lifetime offers no such feature and when the feature is not an
        // IActivatableLifetime.
        var lifetime = Application.Current?.TryGetFeature(typeof(IActivatableLifetime)) as IActivatableLifetime;
        if (lifetime is null)
        {
            Serilog.Log.Warning("[MacAppResidency] 앱 활성화 신호를 붙이지 못함 — Dock 클릭 · URL 열기를 받지 못한다(IActivatableLifetime 없음)");
            return;
        }

        // Route ignores every event kind other than OpenUri and Reopen.
        lifetime.Activated += (_, e) => Route(e, reopen, openUri);
        _attached = true;
    }

    /// <summary>가른다 — 창 되사기와 OS 가 연 URL 을 따로.</summary>
    internal static void Route(ActivatedEventArgs e, Action reopen, Action<string> openUri)
    {
        // Exceptions thrown by either callback are caught here and logged with the event kind, so
        // they do not escape into the lifetime's event raise.
        try
        {
            // All three conditions must hold: the OpenUri kind, protocol args, and a non-null Uri.
            // If any one fails, the event falls to the Reopen check, which an OpenUri event also
            // fails, so it is dropped. OriginalString passes the URL as received.
            if (e.Kind == ActivationKind.OpenUri && e is ProtocolActivatedEventArgs p && p.Uri is { } uri)
            {
                Serilog.Log.Information("[MacAppResidency] OS 가 URL 을 열었다 — 스킴 {Scheme} → 딥링크 수신", uri.Scheme);
                openUri(uri.OriginalString);
                return;
            }

            if (e.Kind == ActivationKind.Reopen)
            {
                Serilog.Log.Information("[MacAppResidency] Dock 아이콘 클릭 — 창을 앞으로(정본 applicationShouldHandleReopen)");
                reopen();
            }
        }
        catch (Exception error)
        {
            Serilog.Log.Warning("[MacAppResidency] 활성화 신호 처리 실패 — 종류 {Kind} · {Error}", e.Kind, error.GetType().Name);
        }
    }

    /// <summary>
    /// .app 밖에서만 Dock 그림을 넣는다. .app 안에서는 번들의 그림을 건드리지 않는다.
    /// </summary>
    private static void ApplyDockIconOutsideBundle()
    {
        // Objects returned autoreleased here (bundle path string, NSData) are drained when the
        // pool is popped in finally.
        nint pool = objc_autoreleasePoolPush();
        try
        {
            // Each step yields zero when the step before it did, so a missing bundle leaves path
            // null and the icon is still applied. A path ending in ".app" or ".APP" returns early,
            // because the comparison ignores case.
            nint bundle = MsgSend(objc_getClass("NSBundle"), sel_registerName("mainBundle"));
            nint bundlePathObject = bundle == IntPtr.Zero ? IntPtr.Zero : MsgSend(bundle, sel_registerName("bundlePath"));
            nint bundlePath = bundlePathObject == IntPtr.Zero ? IntPtr.Zero : MsgSend(bundlePathObject, sel_registerName("UTF8String"));
            string? path = bundlePath == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(bundlePath);
            if (path is not null && path.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                return;

            // The asset is copied into a byte array so its length can be passed to NSData.
            byte[] bytes;
            using (Stream stream = AssetLoader.Open(new Uri(DockIconAsset)))
            using (MemoryStream buffer = new())
            {
                stream.CopyTo(buffer);
                bytes = buffer.ToArray();
            }

            nint data = MsgSendBytes(objc_getClass("NSData"), sel_registerName("dataWithBytes:length:"),
                bytes, (nuint)bytes.Length);
            // alloc plus initWithData: gives an image owned by this code. The result is zero when
            // the bytes cannot be read as an image.
            nint image = data == IntPtr.Zero ? IntPtr.Zero
                : MsgSendArg(MsgSend(objc_getClass("NSImage"), sel_registerName("alloc")),
                    sel_registerName("initWithData:"), data);
            if (image == IntPtr.Zero)
            {
                Serilog.Log.Warning("[MacAppResidency] 독 아이콘 그림을 못 읽음 — 기본 실행 파일 그림 그대로 bytes={Bytes}", bytes.Length);
                return;
            }

            nint app = MsgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            MsgSendArg(app, sel_registerName("setApplicationIconImage:"), image);
            // This releases the reference from alloc once the app holds the image as its icon.
            MsgSend(image, sel_registerName("release"));
            // The icon is read back only to log its size. A missing icon logs as 0x0.
            nint heldImage = MsgSend(app, sel_registerName("applicationIconImage"));
            NSSize held = heldImage == IntPtr.Zero ? default
                : MsgSendSize(heldImage, sel_registerName("size"));
            Serilog.Log.Information("[MacAppResidency] .app 밖 실행 — 독 아이콘을 앱 그림으로 넣음 held={Width}x{Height} bytes={Bytes}",
                held.Width, held.Height, bytes.Length);
        }
        catch (Exception error)
        {
            Serilog.Log.Warning("[MacAppResidency] 독 아이콘 넣기 실패 — 기본 실행 파일 그림 그대로 · {Error}", error.GetType().Name);
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// Two doubles in Cocoa's NSSize order, so MsgSendSize can return the struct by value.
    /// </summary>
    private readonly struct NSSize
    {
        public readonly double Width;
        public readonly double Height;
    }

    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern nint objc_autoreleasePoolPush();
    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void objc_autoreleasePoolPop(nint pool);

    /// <summary>
    /// objc_msgSend is bound once per argument and return shape used in this class.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSend(nint self, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendArg(nint self, nint sel, nint a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendBytes(nint self, nint sel, byte[] bytes, nuint length);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern NSSize MsgSendSize(nint self, nint sel);
}
