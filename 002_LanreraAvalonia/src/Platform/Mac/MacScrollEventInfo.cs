/*
 * Reads the precision flag and the horizontal and vertical scroll amounts from the event AppKit is
 * currently handling, by sending Objective-C messages through libobjc. Current finds the
 * application object through AppKit's exported NSApp variable and asks it for currentEvent. It
 * then passes that event to Read, which returns null for anything but a scroll-wheel event.
 * Selectors and the NSApp address are resolved once and reused. Any exception becomes a null
 * result and at most one warning per process.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// macOS 의 지금 스크롤 이벤트에서 정밀 여부와 스크롤 양을 읽는다.
/// AppKit 에 Obj-C 메시지를 직접 보내 읽는다.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacScrollEventInfo : IScrollEventInfo
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string AppKitPath = "/System/Library/Frameworks/AppKit.framework/AppKit";

    /// <summary>
    /// Shared by all instances: it is 0 until the first failure is logged, then 1.
    /// </summary>
    private static int _failureLogged;

    /// <summary>
    /// This resolves to the address of the NSApp global, or 0 when AppKit cannot be loaded or lacks
    /// the export. A 0 result is cached, so Current then returns null every time without retrying.
    /// </summary>
    private static readonly Lazy<nint> NsAppSlot = new(() =>
        NativeLibrary.TryLoad(AppKitPath, out nint handle) && NativeLibrary.TryGetExport(handle, "NSApp", out nint slot) ? slot : 0);

    private static readonly Lazy<nint> SelCurrentEvent = new(() => sel_registerName("currentEvent"));
    private static readonly Lazy<nint> SelType = new(() => sel_registerName("type"));
    private static readonly Lazy<nint> SelPrecise = new(() => sel_registerName("hasPreciseScrollingDeltas"));
    private static readonly Lazy<nint> SelDeltaX = new(() => sel_registerName("scrollingDeltaX"));
    private static readonly Lazy<nint> SelDeltaY = new(() => sel_registerName("scrollingDeltaY"));

    // NSEventTypeScrollWheel
    private const long ScrollWheelType = 22;

    public OsScrollSample? Current
    {
        get
        {
            try
            {
                nint slot = NsAppSlot.Value;
                if (slot == 0) return null;

                // NSApp 내보내기는 전역 변수의 주소 — 읽어야 앱 객체가 나온다
                nint app = Marshal.ReadIntPtr(slot);
                if (app == 0) return null;

                nint current = MsgSend(app, SelCurrentEvent.Value);
                return current == 0 ? null : Read(current);
            }
            catch (Exception e)
            {
                LogOnce(e.GetType().Name);
                return null;
            }
        }
    }

    /// <summary>스크롤 이벤트 한 개에서 읽는다 — 휠 스크롤 이벤트가 아니면 null.</summary>
    internal static OsScrollSample? Read(nint nsEvent)
    {
        if (nsEvent == 0) return null;
        // Non-scroll events are rejected here, before any scroll-only selector is sent to them.
        if (MsgSendLong(nsEvent, SelType.Value) != ScrollWheelType) return null;

        bool precise = MsgSendBool(nsEvent, SelPrecise.Value);
        double dx = MsgSendDouble(nsEvent, SelDeltaX.Value);
        double dy = MsgSendDouble(nsEvent, SelDeltaY.Value);
        return new OsScrollSample(precise, dx, dy);
    }

    private static void LogOnce(string reason)
    {
        // Exchange sets the flag and returns its old value, so only the first failing caller on
        // any thread sees 0 and logs.
        if (Interlocked.Exchange(ref _failureLogged, 1) == 0)
            Log.Warning("[MacScrollEventInfo] 지금 스크롤 이벤트를 읽지 못함 — 정밀 여부 모름(종전 휠 양) · {Reason}", reason);
    }

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// objc_msgSend has no fixed signature, so it is declared once per return type. Each
    /// declaration must match the real return type of the selector it is sent with.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern long MsgSendLong(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool MsgSendBool(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern double MsgSendDouble(nint receiver, nint selector);
}
