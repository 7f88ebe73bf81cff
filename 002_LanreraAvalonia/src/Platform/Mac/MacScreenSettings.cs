using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// macOS 화면 설정 — 한 번에 줄 수는 시스템이 따로 내놓는 값이 아니라 Linux/macOS 관례의
/// 3줄. 「동작 줄이기」는 AppKit 의 <c>accessibilityDisplayShouldReduceMotion</c> 이 실체다.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacScreenSettings : Lanrera.Windows.ViewModels.IScreenSettings
{
    /// <summary>objc 메시지 전송은 AppKit 프레임워크가 실체다 — 앱이 아직 로드하지 않았으면
    /// dlopen 으로 올린다.</summary>
    private static readonly Lazy<bool> AppKit = new(() =>
        NativeLibrary.TryLoad("/System/Library/Frameworks/AppKit.framework/AppKit", out _));

    private static int _failureLogged;

    /// <inheritdoc/>
    public int WheelScrollLines => 3;

    /// <inheritdoc/>
    public bool ReduceMotion
    {
        get
        {
            try
            {
                // AppKit has to be loaded for the NSWorkspace class lookup; a missing class is
                // handled below rather than through this result.
                _ = AppKit.Value;
                var workspaceClass = objc_getClass("NSWorkspace");
                if (workspaceClass == IntPtr.Zero)
                {
                    return LogOnce("NSWorkspace class unavailable");
                }
                var workspace = MsgSend(workspaceClass, sel_registerName("sharedWorkspace"));
                if (workspace == IntPtr.Zero)
                {
                    return LogOnce("sharedWorkspace unavailable");
                }
                // The BOOL is marshalled as I1 for the same one-byte reason as in MacFileReveal.
                return MsgSendBool(workspace, sel_registerName("accessibilityDisplayShouldReduceMotion"));
            }
            catch (Exception ex)
            {
                return LogOnce(ex.GetType().Name);
            }
        }
    }

    /// <summary>첫 실패만 남긴다 — 「동작을 줄이지 않음」 폴백이라 값 자체는 그대로다.</summary>
    private static bool LogOnce(string reason)
    {
        // Every failure returns false ("do not reduce motion"); only the first one is logged.
        if (Interlocked.Exchange(ref _failureLogged, 1) == 0)
        {
            Log.Warning("[MacScreenSettings] 「동작 줄이기」 를 읽지 못함 — 꺼짐으로 본다 · {Reason}", reason);
        }
        return false;
    }

    // objc_msgSend 는 시그니처마다 별도 import 가 필요하다(MacFileReveal 과 같은 규약).
    [DllImport(ObjC)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC)]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr MsgSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool MsgSendBool(IntPtr receiver, IntPtr selector);
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
}
