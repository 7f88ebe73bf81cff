/*
 * Asks Finder, through the Objective-C runtime, to open a viewer on the file's parent folder with
 * the file selected, and reports the outcome as a bool. AppKit is loaded lazily once, the NSString
 * and NSWorkspace calls run inside an autorelease pool popped in finally, and any exception
 * becomes a logged false.
 */
using System.Runtime.InteropServices;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// Finder 에서 파일을 보여 줌 — <c>selectFile:inFileViewerRootedAtPath:</c>
/// (Windows 의 <c>explorer.exe /select,</c> 에 대응). NSWorkspace 를 objc_msgSend 로
/// 부른다.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacFileReveal : IFileReveal
{
    /// <summary>objc 메시지 전송은 AppKit 프레임워크가 실체 — 앱이 아직 로드하지 않았으면
    /// dlopen 으로 올린다.</summary>
    private static readonly Lazy<bool> AppKit = new(() =>
        NativeLibrary.TryLoad("/System/Library/Frameworks/AppKit.framework/AppKit", out _));

    public bool Reveal(string path)
    {
        try
        {
            // Reading Value runs TryLoad only once per process, and the result is ignored. A
            // failed load shows up later as zero handles or an exception, not here.
            _ = AppKit.Value;
            // The pool is pushed before creating strings because stringWithUTF8String: returns
            // autoreleased objects that must live until the matching pop.
            var pool = objc_autoreleasePoolPush();
            try
            {
                // When a path has no directory part, GetDirectoryName returns null or an empty
                // string, so the root sent to Finder is empty.
                var dir = Path.GetDirectoryName(path) ?? string.Empty;
                var nsPath = MsgSendUtf8(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), path);
                var nsDir = MsgSendUtf8(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), dir);
                var workspace = MsgSend(objc_getClass("NSWorkspace"), sel_registerName("sharedWorkspace"));
                // A zero handle means the class or the string conversion was unavailable, so the
                // method returns false instead of messaging nil.
                if (nsPath == IntPtr.Zero || nsDir == IntPtr.Zero || workspace == IntPtr.Zero)
                {
                    Log.Information("[보여주기/Mac] Finder 보여 주기 건너뜀 reason=objc_unavailable");
                    return false;
                }
                var selected = MsgSendSelect(
                    workspace,
                    sel_registerName("selectFile:inFileViewerRootedAtPath:"),
                    nsPath,
                    nsDir);
                // A NO from Finder is only logged. The caller still receives false.
                if (!selected)
                {
                    Log.Information("[보여주기/Mac] Finder 가 파일을 고르지 못함 reason=select_false");
                }
                return selected;
            }
            finally
            {
                // The pop also runs on the early return and on exceptions, and it runs before the
                // outer catch logs.
                objc_autoreleasePoolPop(pool);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so the path never reaches the log line.
            Log.Information(
                "[보여주기/Mac] Finder 보여 주기 실패 reason=exception code={Code}",
                ex.GetType().Name);
            return false;
        }
    }

    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC)]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjC)]
    private static extern nint sel_registerName(string name);

    [DllImport(ObjC)]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport(ObjC)]
    private static extern void objc_autoreleasePoolPop(nint pool);

    // objc_msgSend 는 시그니처마다 별도 import 가 필요하다.
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend(nint receiver, nint selector);

    /// <summary>
    /// LPUTF8Str passes a NUL-terminated UTF-8 buffer, which is the form stringWithUTF8String:
    /// expects.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSendUtf8(
        nint receiver,
        nint selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

    /// <summary>
    /// I1 reads the return as a single byte, matching an Objective-C BOOL.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool MsgSendSelect(nint receiver, nint selector, nint file, nint root);
}
