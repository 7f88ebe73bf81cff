/*
 * Turns launch at login on or off for the app itself through SMAppService's main app service,
 * called through the Objective-C runtime. TrySet reads the status and returns early when it
 * already matches the request. Otherwise it sends register or unregister, then reads the status
 * again. It reports success only when the call succeeded and the new status matches the request.
 * IsEnabled reads the same status. The ServiceManagement framework is loaded once, lazily, before
 * the class is looked up.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// Mac 자동 시작 — <c>SMAppService.mainAppService</c> 로 로그인 항목을 켜고 끈다.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacAutoLaunch : IAutoLaunch
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// Raw values of the status selector. StatusNotFound also stands in when no service object was
    /// obtained.
    /// </summary>
    internal const long StatusNotRegistered = 0L;
    internal const long StatusEnabled = 1L;
    internal const long StatusRequiresApproval = 2L;
    internal const long StatusNotFound = 3L;

    /// <summary>
    /// Loading the framework is what lets objc_getClass find SMAppService. The result is cached, so
    /// a failed load is never retried.
    /// </summary>
    private static readonly Lazy<bool> ServiceManagement = new(() =>
        NativeLibrary.TryLoad("/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement", out _));

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void objc_autoreleasePoolPop(nint pool);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern long MsgSendLong(nint receiver, nint selector);

    /// <summary>
    /// For selectors that take an NSError out pointer and return a one-byte BOOL, which I1
    /// marshals.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool MsgSendError(nint receiver, nint selector, out nint error);

    /// <summary>
    /// True only for status 1, so status 2, which awaits approval, reads as off.
    /// </summary>
    public bool IsEnabled => StatusOf(MainApp()) == StatusEnabled;

    public bool TrySet(bool enabled)
    {
        string op = enabled ? "켜기" : "끄기";
        nint pool = objc_autoreleasePoolPush();
        try
        {
            nint service = MainApp();
            if (service == IntPtr.Zero)
            {
                Log.Warning("[MacAutoLaunch] SMAppService 를 얻지 못함 — 자동 시작 {Op} 건너뜀", op);
                return false;
            }

            long before = StatusOf(service);
            // Turning off is skipped for any status but enabled. For example, with status 2 and
            // enabled false, TrySet returns true without sending unregister.
            if (enabled && before == StatusEnabled) return true;
            if (!enabled && before != StatusEnabled) return true;

            bool ok = MsgSendError(service,
                sel_registerName(enabled ? "registerAndReturnError:" : "unregisterAndReturnError:"), out nint error);
            long after = StatusOf(service);
            if (!ok)
                Log.Warning("[MacAutoLaunch] 자동 시작 {Op} 실패 — 상태 {Before}→{After} {Error}", op, before, after, ErrorCodeOf(error));
            else if ((after == StatusEnabled) != enabled)
                Log.Information("[MacAutoLaunch] 자동 시작 {Op} 요청됨 — 상태 {After}(2 = 시스템 설정에서 승인 필요)", op, after);

            // For example, register succeeds but the status becomes 2. After is then not Enabled,
            // so TrySet logs the request and returns false.
            return ok && (after == StatusEnabled) == enabled;
        }
        catch (Exception exception)
        {
            Log.Warning("[MacAutoLaunch] 자동 시작 {Op} 예외 — {Error}", op, exception.GetType().Name);
            return false;
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    private static nint MainApp()
    {
        // Returns zero when the framework failed to load, and StatusOf maps zero to
        // StatusNotFound.
        if (!ServiceManagement.Value) return IntPtr.Zero;

        nint serviceClass = objc_getClass("SMAppService");
        return serviceClass != IntPtr.Zero ? MsgSend(serviceClass, sel_registerName("mainAppService")) : IntPtr.Zero;
    }

    internal static long StatusOf(nint svc) =>
        svc != IntPtr.Zero ? MsgSendLong(svc, sel_registerName("status")) : StatusNotFound;

    private static string ErrorCodeOf(nint error)
    {
        // The out pointer stays zero when the call filled in no NSError.
        if (error == IntPtr.Zero) return "(no NSError)";

        nint domain = MsgSend(error, sel_registerName("domain"));
        string name = domain != IntPtr.Zero
            ? Marshal.PtrToStringUTF8(MsgSend(domain, sel_registerName("UTF8String"))) ?? "?"
            : "?";
        // Formats the result as "(domain code)". "?" stands in for an unreadable domain.
        return $"({name} {MsgSendLong(error, sel_registerName("code"))})";
    }
}
