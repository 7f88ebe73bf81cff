/*
 * Moves a file to the macOS Trash by building an NSString, an NSURL and the default NSFileManager
 * through objc_msgSend. The first missing object, or a NO from the move, throws IOException.
 * Foundation is loaded lazily once, and every call runs inside an autorelease pool that is popped
 * in finally. On failure, ErrorCodeOf reduces the NSError to its domain and code.
 */
using System.Runtime.InteropServices;
using Lanrera.Windows.Utilities;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// 휴지통 보내기 — NSFileManager.trashItemAtURL:resultingItemURL:error:. .NET 에는
/// macOS 휴지통 API 가 없다.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacFileTrash : IFileTrash
{
    /// <summary>objc 메시지 전송은 Foundation 프레임워크가 실체 — 앱이 아직 로드하지 않았으면
    /// dlopen 으로 올린다.</summary>
    private static readonly Lazy<bool> Foundation = new(() =>
        NativeLibrary.TryLoad("/System/Library/Frameworks/Foundation.framework/Foundation", out _));

    /// <summary>
    /// Returning normally means the move succeeded. There is no catch, so P/Invoke exceptions reach
    /// the caller unchanged alongside the IOExceptions thrown here.
    /// </summary>
    public void MoveToTrash(string path)
    {
        _ = Foundation.Value;
        // Pushed before any object is created, so the autoreleased string, URL and NSError stay
        // valid until the finally.
        var pool = objc_autoreleasePoolPush();
        try
        {
            var nsPath = MsgSendUtf8(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), path);
            if (nsPath == IntPtr.Zero)
            {
                throw new IOException("trash: NSString unavailable");
            }
            // fileURLWithPath: uses the one-argument MsgSend overload.
            var url = MsgSend(objc_getClass("NSURL"), sel_registerName("fileURLWithPath:"), nsPath);
            if (url == IntPtr.Zero)
            {
                throw new IOException("trash: NSURL unavailable");
            }
            var fileManager = MsgSend(objc_getClass("NSFileManager"), sel_registerName("defaultManager"));
            if (fileManager == IntPtr.Zero)
            {
                throw new IOException("trash: NSFileManager unavailable");
            }
            // Passing zero for resultingItemURL means the item's new location in the Trash is not
            // requested. The error pointer is read only when the call returns NO.
            if (!MsgSendTrash(
                    fileManager,
                    sel_registerName("trashItemAtURL:resultingItemURL:error:"),
                    url,
                    IntPtr.Zero,
                    out var error))
            {
                // The message is built inside the try, before the pool is popped, so the NSError
                // is still alive when read. For example, domain NSCocoaErrorDomain with code 4
                // gives "trashItemAtURL failed (NSCocoaErrorDomain 4)".
                throw new IOException("trashItemAtURL failed " + ErrorCodeOf(error));
            }
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>예외 메시지 조립용 — domain+code 만. localizedDescription 은 사용자 파일명을
    /// 끌고 들어갈 수 있어 로그 라인에 박지 않는다.</summary>
    private static string ErrorCodeOf(nint error)
    {
        // A zero pointer means no NSError came back, so nothing is messaged.
        if (error == IntPtr.Zero)
        {
            return "(no NSError)";
        }
        // "?" replaces the domain when the domain object or its UTF8String pointer is null.
        const string rendered = "?";
        var domainPtr = MsgSend(error, sel_registerName("domain"));
        var domain = domainPtr != IntPtr.Zero
            ? Marshal.PtrToStringUTF8(MsgSend(domainPtr, sel_registerName("UTF8String"))) ?? rendered
            : rendered;
        // NSError code is an NSInteger, so it has its own import that returns long.
        var code = MsgSendLong(error, sel_registerName("code"));
        return $"({domain} {code})";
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

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend(nint receiver, nint selector, nint arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern long MsgSendLong(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSendUtf8(
        nint receiver,
        nint selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

    /// <summary>
    /// The out nint maps to NSError**, and I1 reads the BOOL result as one byte.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool MsgSendTrash(
        nint receiver,
        nint selector,
        nint url,
        nint resultingUrl,
        out nint error);
}
