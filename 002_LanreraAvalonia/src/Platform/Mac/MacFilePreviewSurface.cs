/*
 * Shows a file preview inside an Avalonia window by hosting QuickLook's QLPreviewView as a native
 * child control. TryCreate checks that the QuickLookUI framework loads and the view class exists,
 * then returns a host control. On any failure it logs and returns null so the caller can use
 * another form. The host builds the view when Avalonia asks for its native control and points it
 * at a file URL made from the path. It closes and releases the view when that control is
 * destroyed.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Platform;
using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// Mac 첨부 미리보기 — QuickLook 의 <c>QLPreviewView</c> 를 창 안에 띄운다.
/// 프레임워크를 못 올리면 <c>null</c> 을 돌려 대체 꼴로 간다.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacFilePreviewSurface : IFilePreviewSurface
{
    private const string QuickLookUi = "/System/Library/Frameworks/Quartz.framework/Frameworks/QuickLookUI.framework/QuickLookUI";
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void objc_autoreleasePoolPop(nint pool);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint self, nint sel);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSendInit(nint self, nint sel, NSRect frame, long style);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSendPtr(nint self, nint sel, nint a);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void MsgSendVoidPtr(nint self, nint sel, nint a);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void MsgSendVoidBool(nint self, nint sel, [MarshalAs(UnmanagedType.I1)] bool a);

    /// <summary>이 칸이 OS 에 보내는 selector 들 — (클래스, selector, 클래스 메서드인지).</summary>
    internal static IReadOnlyList<(string Class, string Selector, bool ClassMethod)> OsSelectors { get; } = new (string, string, bool)[]
    {
        ("QLPreviewView", "initWithFrame:style:", false),
        ("QLPreviewView", "setPreviewItem:", false),
        ("QLPreviewView", "setShouldCloseWithWindow:", false),
        ("QLPreviewView", "setAutostarts:", false),
        ("QLPreviewView", "close", false),
        ("NSURL", "fileURLWithPath:", true),
    };

    /// <summary>
    /// The &amp;&amp; short-circuits, so objc_getClass runs only after the framework that defines
    /// QLPreviewView has loaded. Both checks run again on every call.
    /// </summary>
    internal static bool IsAvailable() =>
        NativeLibrary.TryLoad(QuickLookUi, out _) && objc_getClass("QLPreviewView") != IntPtr.Zero;

    public Control? TryCreate(string path)
    {
        try
        {
            if (!IsAvailable())
            {
                Log.Warning("[첨부미리보기/Mac] QuickLook 을 못 올림 — 대체 꼴로 reason=framework");
                return null;
            }

            // The native view is built later, when Avalonia attaches the host, not inside this try
            // block.
            return new QuickLookHost(path);
        }
        catch (Exception error)
        {
            Log.Warning("[첨부미리보기/Mac] QuickLook 칸을 못 만듦 — 대체 꼴로 reason={Kind}", error.GetType().Name);
            return null;
        }
    }

    private sealed class QuickLookHost : NativeControlHost
    {
        private readonly string _path;

        public QuickLookHost(string path)
        {
            _path = path;
        }

        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
        {
            // The pool drains the autoreleased NSString and NSURL. The view comes from alloc and
            // init, so it is owned and outlives the pool.
            nint pool = objc_autoreleasePoolPush();
            try
            {
                // The initial frame is 800 by 540 at the origin, with style 0.
                nint view = MsgSendInit(objc_msgSend(objc_getClass("QLPreviewView"), sel_registerName("alloc")),
                    sel_registerName("initWithFrame:style:"), new NSRect { W = 800, H = 540 }, 0L);
                if (view == IntPtr.Zero)
                {
                    Log.Warning("[첨부미리보기/Mac] QLPreviewView 를 못 만듦 reason=init");
                    // Falls back to the base class's own native control.
                    return base.CreateNativeControlCore(parent);
                }

                // The path is copied into unmanaged UTF-8 for stringWithUTF8String:, which builds
                // its own NSString, so the buffer can be freed afterward.
                nint utf8 = Marshal.StringToCoTaskMemUTF8(_path);
                try
                {
                    nint text = MsgSendPtr(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), utf8);
                    nint url = MsgSendPtr(objc_getClass("NSURL"), sel_registerName("fileURLWithPath:"), text);
                    // Both options are set before the item is assigned.
                    MsgSendVoidBool(view, sel_registerName("setShouldCloseWithWindow:"), true);
                    MsgSendVoidBool(view, sel_registerName("setAutostarts:"), true);
                    MsgSendVoidPtr(view, sel_registerName("setPreviewItem:"), url);
                }
                finally
                {
                    // Freed in finally, so the buffer is released even if a message send throws.
                    Marshal.FreeCoTaskMem(utf8);
                }

                // DestroyNativeControlCore matches this descriptor. Handles with any other
                // descriptor go to the base class.
                return new PlatformHandle(view, "NSView");
            }
            finally
            {
                objc_autoreleasePoolPop(pool);
            }
        }

        protected override void DestroyNativeControlCore(IPlatformHandle control)
        {
            if (control.HandleDescriptor == "NSView")
            {
                // close stops the preview, and release balances the alloc made in
                // CreateNativeControlCore.
                objc_msgSend(control.Handle, sel_registerName("close"));
                objc_msgSend(control.Handle, sel_registerName("release"));
                return;
            }

            base.DestroyNativeControlCore(control);
        }
    }

    /// <summary>
    /// Fields follow NSRect's origin-then-size order so the struct passes by value to
    /// initWithFrame:style:.
    /// </summary>
    private struct NSRect
    {
        public double X;
        public double Y;
        public double W;
        public double H;
    }
}
