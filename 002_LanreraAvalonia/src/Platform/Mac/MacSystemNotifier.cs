/*
 * Connects the app's notifier interface to the macOS UserNotifications framework by calling the
 * Objective‑C runtime directly through P/Invoke. Create checks for a .app bundle and the
 * framework, then Start fetches the notification center, attaches one process-wide delegate class
 * built at runtime, and asks for permission. Show, ShowApproval, ShowMail and ScheduleAt each ask
 * for authorization again, and only build and add a UNNotificationRequest inside that answer's
 * callback. Completion handlers are hand-built global blocks whose invoke pointer runs a stored
 * managed callback at most once. Taps come back through static delegate methods, go to the static
 * _current instance, and are queued under a lock until an event subscriber attaches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// Mac의 운영체제 알림 창구(ISystemNotifier 구현).
/// 운영체제 알림은 애플리케이션 묶음(.app) 안에서 실행될 때만 쓰고, 번들 밖 실행이나
/// 프레임워크·권한이 없을 때는 앱 안 배너로 대체한다.
/// 승인 알림에는 승인/거부 단추를 달고, 누름은 ApprovalDecided로 알린다.
/// 메일 알림을 누르면 MailTapped로 메일 id와 계정을 알린다.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacSystemNotifier : ISystemNotifier
{
    /// <summary>
    /// Loaded explicitly in Create. If this path fails to load, no instance is started and the
    /// fallback notifier is returned instead.
    /// </summary>
    private const string UserNotificationsPath =
        "/System/Library/Frameworks/UserNotifications.framework/UserNotifications";
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// Loaded only to look up the _NSConcreteGlobalBlock export, which becomes the isa of every
    /// block that OnceBlock builds.
    /// </summary>
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";

    /// <summary>
    /// Name of the NSObject subclass registered at runtime. EnsureDelegateClass reuses an existing
    /// class of this name, so the class is only defined once per process.
    /// </summary>
    private const string DelegateClass = "LanreraNotificationDelegate";
    /// <summary>
    /// Shared by RegisterCategory and ShowApproval. The buttons appear on a notification only when
    /// its category id matches the registered category's id.
    /// </summary>
    internal const string ApprovalCategory = "WORKFLOW_APPROVAL";
    /// <summary>
    /// The action ids are compared against the response's actionIdentifier by RouteResponse and
    /// RouteMailTap. Changing the value here without changing that matching breaks routing.
    /// </summary>
    internal const string ApproveAction = "WF_APPROVE";
    internal const string RejectAction = "WF_REJECT";
    /// <summary>
    /// userInfo keys written by BuildRequest and read back by OnDidReceive. A present run id marks
    /// an approval, so the mail keys are only consulted when it is absent.
    /// </summary>
    internal const string RunIdKey = "approval_run_id";
    internal const string MailIdKey = "mail_id";
    internal const string MailAccountKey = "account_email";
    /// <summary>
    /// The framework reports this identifier when the user dismisses a notification. RouteMailTap
    /// excludes it, so closing a mail notification is not treated as opening it.
    /// </summary>
    private const string DismissAction = "com.apple.UNNotificationDismissActionIdentifier";

    // UNNotificationPresentationOptions: 소리(2)+목록(8)+배너(16) — 앱이 전경에 있어도 알림을 띄운다.
    internal const long PresentOptions = 26;

    // UNAuthorizationOptions: 배지(1)+소리(2)+알림(4)
    private const long AuthOptions = 7;

    /// <summary>
    /// UNNotificationActionOptions flags. The approve button requires the device to be unlocked,
    /// and the reject button is shown as destructive.
    /// </summary>
    private const long ActionAuthRequired = 1;
    private const long ActionDestructive = 2;
    private const long TimeSensitiveLevel = 2;  // UNNotificationInterruptionLevel.timeSensitive
    /// <summary>
    /// Written into each block's flags word, so the runtime treats the block as global and copying
    /// it yields the same block.
    /// </summary>
    private const int BlockIsGlobal = 268435456;  // BLOCK_IS_GLOBAL
    private readonly ISystemNotifier _fallback;
    /// <summary>
    /// Retained UNUserNotificationCenter handle, set in Start. The later methods send messages to
    /// it, so they depend on Start having succeeded.
    /// </summary>
    private nint _center;
    /// <summary>
    /// Static because the delegate class and its callbacks are static. It is created once per
    /// process and reused if Start runs again.
    /// </summary>
    private static nint _delegate;
    /// <summary>
    /// Assigned only when Create returns a started instance. While it is null, the delegate
    /// callbacks drop taps.
    /// </summary>
    private static MacSystemNotifier? _current;  // 대리자가 누름을 넘겨 줄 인스턴스

    // 구독자가 붙기 전에 온 누름은 버리지 않고 모아 두었다가 구독 때 넘긴다.
    private readonly object _gate = new();
    /// <summary>
    /// Backing store for ApprovalDecided; it is read and changed only under _gate.
    /// </summary>
    private event Action<string, bool>? _decided;
    /// <summary>
    /// Approval decisions that arrived while there was no subscriber. The next subscriber receives
    /// them in arrival order.
    /// </summary>
    private readonly List<(string RunId, bool Ok)> _early = new();
    private event Action<string, string>? _mailTapped;
    private readonly List<(string MailId, string Account)> _earlyMail = new();

    // ── Objective‑C 런타임 입구 ──
    [DllImport(ObjC)] private static extern nint objc_getClass(string name);
    [DllImport(ObjC)] private static extern nint sel_registerName(string name);
    /// <summary>
    /// Push and pop bracket each native call sequence, so autoreleased Foundation objects made
    /// there are released when the method returns.
    /// </summary>
    [DllImport(ObjC)] private static extern nint objc_autoreleasePoolPush();
    [DllImport(ObjC)] private static extern void objc_autoreleasePoolPop(nint pool);
    /// <summary>
    /// Used by EnsureDelegateClass in the required order: allocate the class, add its methods, then
    /// register it.
    /// </summary>
    [DllImport(ObjC)] private static extern nint objc_allocateClassPair(nint superclass, string name, nint extra);
    [DllImport(ObjC)] private static extern void objc_registerClassPair(nint cls);
    /// <summary>
    /// Returns false if the class already has a method for that selector.
    /// </summary>
    [DllImport(ObjC, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addMethod(nint cls, nint sel, nint imp, string types);

    /// <summary>
    /// objc_msgSend is declared once per argument shape, because the C# signature fixes how
    /// arguments are passed. Each overload must match the called method's parameter and return
    /// types, for example MsgSendLong for NSInteger setters and MsgSendPtrBool for a BOOL argument.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSend(nint self, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendRet(nint self, nint sel, nint a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void MsgSendPtr(nint self, nint sel, nint a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void MsgSendLong(nint self, nint sel, long a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void MsgSendPtrPtr(nint self, nint sel, nint a, nint b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void MsgSendLongPtr(nint self, nint sel, long a, nint b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendPtrPtrRet(nint self, nint sel, nint a, nint b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendPtrPtrPtrRet(nint self, nint sel, nint a, nint b, nint c);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendPtrPtrLong(nint self, nint sel, nint a, nint b, long c);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendPtrPtrPtrLong(nint self, nint sel, nint a, nint b, nint c, long d);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendPtrBool(nint self, nint sel, nint a, [MarshalAs(UnmanagedType.I1)] bool b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendIndex(nint self, nint sel, long i);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgSendPtrIndex(nint self, nint sel, nint a, long n);
    /// <summary>
    /// Used for respondsToSelector:, whose result is a one-byte BOOL; hence the I1 return
    /// marshalling.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")][return: MarshalAs(UnmanagedType.I1)] private static extern bool MsgSendBool(nint self, nint sel, nint a);

    /// <summary>
    /// Private, so instances come only from Create, which checks that Start succeeded before
    /// handing one out.
    /// </summary>
    private MacSystemNotifier(ISystemNotifier fallback) { _fallback = fallback; }

    /// <summary>운영체제 알림 창구를 만든다. 번들 밖·프레임워크 없음이면 앱 안 배너로 대체한다.</summary>
    public static ISystemNotifier Create(ISystemNotifier fallback)
    {
        // Any exception thrown while probing or starting is logged, and the fallback is returned
        // instead of letting the exception reach the caller.
        try
        {
            // Checked first: OS notifications are only attempted for a process launched from a
            // .app bundle.
            if (!IsInAppBundle())
            {
                Log.Information("[OS알림/Mac] 번들 밖 실행 — 앱 안 배너로 대체한다");
                return fallback;
            }
            if (!NativeLibrary.TryLoad(UserNotificationsPath, out _))
            {
                Log.Warning("[OS알림/Mac] 프레임워크를 못 올림 — 앱 안 배너로 대체 reason=framework");
                return fallback;
            }

            var made = new MacSystemNotifier(fallback);
            // _current is set only on success, so delegate callbacks route taps to the instance
            // actually handed out. A later successful Create replaces it.
            return made.Start() ? (_current = made) : fallback;
        }
        catch (Exception ex)
        {
            Log.Warning("[OS알림/Mac] 시작 실패 — 앱 안 배너로 대체 reason={Kind}", ex.GetType().Name);
            return fallback;
        }
    }

    /// <summary>번들(.app) 안에서 실행 중인지 가려낸다.</summary>
    internal static bool IsInAppBundle()
    {
        var pool = objc_autoreleasePoolPush();
        try
        {
            var main = MsgSend(objc_getClass("NSBundle"), sel_registerName("mainBundle"));
            // A null main bundle and a null bundle identifier both mean there is no usable bundle,
            // so false is returned before the path check.
            if (main == nint.Zero)
            {
                return false;
            }

            var id = MsgSend(main, sel_registerName("bundleIdentifier"));
            if (id == nint.Zero)
            {
                return false;
            }

            // A null path becomes empty and fails the suffix test. Example: a path ending in
            // Lanrera.APP passes because the comparison ignores case, while a plain executable
            // folder does not.
            var path = ToManaged(MsgSend(main, sel_registerName("bundlePath"))) ?? string.Empty;
            return path.EndsWith(".app", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            // Popped in finally, so the pool stays balanced even when a message send throws.
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>알림 센터와 대리자를 세우고 권한을 요청한다.</summary>
    private bool Start()
    {
        var pool = objc_autoreleasePoolPush();
        try
        {
            _center = MsgSend(objc_getClass("UNUserNotificationCenter"),
                              sel_registerName("currentNotificationCenter"));
            if (_center == nint.Zero)
            {
                Log.Warning("[OS알림/Mac] 알림 센터 없음 — 앱 안 배너로 대체 reason=center");
                return false;
            }
            // Retained so the handle stays valid after the pool pop at the end of Start; the
            // instance keeps it for its whole lifetime.
            MsgSend(_center, sel_registerName("retain"));

            // Only the first Start creates the delegate object. A later Start reuses it and only
            // points the new center at it.
            if (_delegate == nint.Zero)
            {
                var cls = EnsureDelegateClass();
                _delegate = MsgSend(MsgSend(cls, sel_registerName("alloc")), sel_registerName("init"));
            }
            // The delegate comes from alloc/init and is held in a static field, so it outlives
            // this call and the pool.
            MsgSendPtr(_center, sel_registerName("setDelegate:"), _delegate);

            // This startup request is only logged. Each show path asks again and acts on its own
            // answer.
            RequestAuthorization(granted => Log.Information("[OS알림/Mac] 알림 권한 granted={Granted}", granted));
            return true;
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>테스트용 대리자 인스턴스를 만든다.</summary>
    internal static nint CreateDelegateForTest() =>
        MsgSend(MsgSend(EnsureDelegateClass(), sel_registerName("alloc")), sel_registerName("init"));

    // ── 알림 요청 ──

    public void Show(string title, string body)
    {
        // Nothing is added until the authorization answer arrives. A denial, or a request that
        // threw, sends the text to the in-app banner.
        RequestAuthorization(granted =>
        {
            if (granted) AddNow(title, body, null, null, false);
            else ToFallback(title, body, "권한 없음");
        });
    }

    /// <summary>
    /// 승인 알림 — 승인/거부 단추가 달린 카테고리로, 시간 민감 알림으로 띄운다.
    /// </summary>
    public void ShowApproval(string title, string body, string runId, string approveLabel, string rejectLabel)
    {
        // The category is registered on every approval, so the current button labels are used. It
        // is set before the request is added, so this notification gets the buttons.
        RequestAuthorization(granted =>
        {
            if (!granted) { ToFallback(title, body, "권한 없음"); return; }

            RegisterCategory(approveLabel, rejectLabel);
            AddNow(title, body, ApprovalCategory, runId, true);
        });
    }

    /// <summary>
    /// 승인·거부 단추가 달린 카테고리를 등록한다. 승인은 잠금 해제가 필요하고, 거부는 파괴적 동작으로 표시한다.
    /// </summary>
    private void RegisterCategory(string approveLabel, string rejectLabel)
    {
        var pool = objc_autoreleasePoolPush();
        try
        {
            var actionClass = objc_getClass("UNNotificationAction");
            var actionSel = sel_registerName("actionWithIdentifier:title:options:");
            // Example: an approve label "OK" gives an action with id WF_APPROVE and options 1
            // (unlock required); the reject label gives WF_REJECT with options 2 (destructive).
            var approve = MsgSendPtrPtrLong(actionClass, actionSel,
                                            NS(ApproveAction), NS(approveLabel), ActionAuthRequired);
            var reject = MsgSendPtrPtrLong(actionClass, actionSel,
                                           NS(RejectAction), NS(rejectLabel), ActionDestructive);

            var actions = NSArray(approve, reject);
            // The intent identifiers are an empty array, and the category options are 0.
            var intents = MsgSend(objc_getClass("NSArray"), sel_registerName("array"));
            var category = MsgSendPtrPtrPtrLong(objc_getClass("UNNotificationCategory"),
                                                sel_registerName("categoryWithIdentifier:actions:intentIdentifiers:options:"),
                                                NS(ApprovalCategory), actions, intents, 0);
            // setNotificationCategories: replaces the whole registered set, so this one-element
            // set leaves only the approval category registered.
            var categories = MsgSendRet(objc_getClass("NSSet"),
                                        sel_registerName("setWithObject:"), category);
            MsgSendPtr(_center, sel_registerName("setNotificationCategories:"), categories);
        }
        catch (Exception ex)
        {
            // The failure is swallowed; ShowApproval still adds the request, which then shows
            // without buttons.
            Log.Warning("[OS알림/Mac] 승인 단추 등록 실패 — 단추 없이 뜬다 reason={Kind}", ex.GetType().Name);
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// Each call sends a fresh authorization request. Because the completion goes through
    /// OnceBlock, then runs at most once per call.
    /// </summary>
    private void RequestAuthorization(Action<bool> then)
    {
        // 블록 콜백으로 결과를 비동기로 받는다
        var pool = objc_autoreleasePoolPush();
        try
        {
            // The block's first argument carries the BOOL granted and its second the NSError. Only
            // the low byte is read, since the rest of the register is undefined for a one-byte
            // BOOL. Example: a value whose low byte is 0x01 gives true, and 0x00 gives false.
            var block = OnceBlock((a1, _) => then((a1.ToInt64() & 0xFF) != 0));  // BOOL은 아래 한 바이트만 본다
            MsgSendLongPtr(_center, sel_registerName("requestAuthorizationWithOptions:completionHandler:"),
                           AuthOptions, block);
        }
        catch (Exception ex)
        {
            Log.Warning("[OS알림/Mac] 권한 요청 실패 — 대체 길로 reason={Kind}", ex.GetType().Name);
            // then(false) is still called on an exception, so callers take their denial path (the
            // banner, or a logged skip) instead of dropping the request silently.
            then(false);
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// 메일 알림 — 메일 id와 계정을 userInfo에 실어, 누르면 MailTapped로 알린다.
    /// </summary>
    public void ShowMail(string title, string body, string mailId, string account)
    {
        RequestAuthorization(granted =>
        {
            if (granted) AddNow(title, body, null, null, false, mailId, account);
            else ToFallback(title, body, "권한 없음");
        });
    }

    /// <summary>
    /// Builds an autoreleased request around a content object it owns. A zero trigger delivers at
    /// once; a calendar trigger schedules the request. runId is checked before mailId, so a request
    /// never carries both kinds of userInfo.
    /// </summary>
    private nint BuildRequest(string id, string title, string body, string? category, string? runId,
                              bool timeSensitive, nint trigger, string? mailId = null, string? mailAccount = null)
    {
        var content = MsgSend(MsgSend(objc_getClass("UNMutableNotificationContent"),
                                      sel_registerName("alloc")), sel_registerName("init"));
        MsgSendPtr(content, sel_registerName("setTitle:"), NS(title));
        MsgSendPtr(content, sel_registerName("setBody:"), NS(body));
        if (category is not null)
        {
            MsgSendPtr(content, sel_registerName("setCategoryIdentifier:"), NS(category));
        }
        if (runId is not null)
        {
            // 승인 단추 누름이 대리자까지 runId를 싣고 돌아오도록 userInfo에 둔다.
            var info = MsgSendPtrPtrRet(objc_getClass("NSDictionary"),
                                        sel_registerName("dictionaryWithObject:forKey:"),
                                        NS(runId), NS(RunIdKey));
            MsgSendPtr(content, sel_registerName("setUserInfo:"), info);
        }
        else if (mailId is not null)
        {
            // 메일 알림 — 누름 처리에 쓸 메일 id와 계정을 싣는다.
            var info = MsgSend(objc_getClass("NSMutableDictionary"), sel_registerName("dictionary"));
            MsgSendPtrPtr(info, sel_registerName("setObject:forKey:"), NS(mailId), NS(MailIdKey));
            // A null account is stored as an empty string, so setObject:forKey: always receives a
            // non-nil object.
            MsgSendPtrPtr(info, sel_registerName("setObject:forKey:"), NS(mailAccount ?? string.Empty), NS(MailAccountKey));
            MsgSendPtr(content, sel_registerName("setUserInfo:"), info);
        }

        // 시간 민감 수준은 요청됐고 운영체제가 지원할 때만 싣는다.
        var level = sel_registerName("setInterruptionLevel:");
        // respondsToSelector: guards systems whose content class lacks interruptionLevel. There
        // the request is still sent, only without the time-sensitive level.
        if (timeSensitive && MsgSendBool(content, sel_registerName("respondsToSelector:"), level))
        {
            MsgSendLong(content, level, TimeSensitiveLevel);
        }
        // The request holds the content, so the reference from alloc can be released immediately
        // after.
        var request = MsgSendPtrPtrPtrRet(
            objc_getClass("UNNotificationRequest"),
            sel_registerName("requestWithIdentifier:content:trigger:"),
            NS(id), content, trigger);
        MsgSend(content, sel_registerName("release"));  // alloc으로 만든 몸통의 몫
        return request;
    }

    /// <summary>
    /// Each call gets a fresh GUID as its identifier. Repeated calls with the same text therefore
    /// become separate notifications, and these cannot be cancelled by a caller-known id.
    /// </summary>
    private void AddNow(string title, string body, string? category, string? runId, bool timeSensitive,
                        string? mailId = null, string? mailAccount = null)
    {
        var pool = objc_autoreleasePoolPush();
        try
        {
            var request = BuildRequest(Guid.NewGuid().ToString(), title, body, category, runId, timeSensitive,
                                       nint.Zero, mailId, mailAccount);
            // 완료 블록은 오류가 있을 때만 값을 준다
            var block = OnceBlock((err, _) =>
            {
                // A non-zero NSError means the framework refused the request; the text then goes
                // to the in-app banner.
                if (err != nint.Zero)
                {
                    ToFallback(title, body, "추가 거절");
                }
            });
            MsgSendPtrPtr(_center, sel_registerName("addNotificationRequest:withCompletionHandler:"),
                          request, block);
        }
        catch (Exception ex)
        {
            Log.Warning("[OS알림/Mac] 알림 추가 실패 reason={Kind}", ex.GetType().Name);
            // Exceptions while building or adding the request also end in the banner, so the text
            // is still shown.
            ToFallback(title, body, "예외");
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>운영체제 알림을 띄우지 못하면 버리지 않고 앱 안 배너로 보인다.</summary>
    private void ToFallback(string title, string body, string why)
    {
        Log.Information("[OS알림/Mac] 앱 안 배너로 대체 reason={Why}", why);
        // Posted to the UI thread because this can run inside a framework completion block.
        // Exceptions from the fallback are caught inside the posted action and logged.
        UiThread.Post(() =>
        {
            try { _fallback.Show(title, body); }
            catch (Exception ex) { Log.Warning("[OS알림/Mac] 대체 표시 실패 reason={Kind}", ex.GetType().Name); }
        });
    }

    /// <summary>
    /// 정해진 시각의 알림을 운영체제에 맡긴다 — 앱이 꺼져 있어도 울린다. 단추는 두지 않는다.
    /// </summary>
    public void ScheduleAt(string id, string title, string body, DateTimeOffset at)
    {
        // Without permission, nothing is scheduled and nothing is shown here; the text is only
        // shown if ShowDue is called later.
        RequestAuthorization(granted =>
        {
            if (!granted)
            {
                Log.Information("[OS알림/Mac] 시각 맡기기 건너뜀 — 권한 없음");
                return;
            }

            var pool = objc_autoreleasePoolPush();
            try
            {
                // Uses the caller's id, not a GUID, so CancelScheduled and ShowDue can later find
                // this same request.
                var request = BuildRequest(id, title, body, null, null, false,
                                           TriggerFor(at));
                var block = OnceBlock((err, _) =>
                {
                    if (err != nint.Zero)
                    {
                        Log.Warning("[OS알림/Mac] 시각 맡기기 거절 — 앱 안 타이머가 띄운다");
                    }
                });
                MsgSendPtrPtr(_center, sel_registerName("addNotificationRequest:withCompletionHandler:"),
                              request, block);
            }
            catch (Exception ex)
            {
                Log.Warning("[OS알림/Mac] 시각 맡기기 실패 — 앱 안 타이머가 띄운다 reason={Kind}", ex.GetType().Name);
            }
            finally
            {
                objc_autoreleasePoolPop(pool);
            }
        });
    }

    /// <summary>
    /// Converts the instant to local wall-clock parts, down to whole seconds, and builds a
    /// non-repeating calendar trigger. Example: a local time of 09:30:15.700 becomes hour 9, minute
    /// 30, second 15, and the fraction is dropped.
    /// </summary>
    private static nint TriggerFor(DateTimeOffset at)
    {
        // Converted to local time so the components match the device's clock.
        var local = at.ToLocalTime();
        var dc = MsgSend(MsgSend(objc_getClass("NSDateComponents"), sel_registerName("alloc")),
                         sel_registerName("init"));
        MsgSendLong(dc, sel_registerName("setYear:"), local.Year);
        MsgSendLong(dc, sel_registerName("setMonth:"), local.Month);
        MsgSendLong(dc, sel_registerName("setDay:"), local.Day);
        MsgSendLong(dc, sel_registerName("setHour:"), local.Hour);
        MsgSendLong(dc, sel_registerName("setMinute:"), local.Minute);
        MsgSendLong(dc, sel_registerName("setSecond:"), local.Second);
        var trigger = MsgSendPtrBool(objc_getClass("UNCalendarNotificationTrigger"),
                                     sel_registerName("triggerWithDateMatchingComponents:repeats:"), dc, false);
        // Balances the alloc above; the trigger has already been made from the components.
        MsgSend(dc, sel_registerName("release"));
        return trigger;
    }

    /// <summary>맡긴 알림 하나를 대기열에서 지운다.</summary>
    public void CancelScheduled(string id)
    {
        var pool = objc_autoreleasePoolPush();
        try
        {
            // Wraps the single id in a one-element NSArray; an id that is not pending matches
            // nothing.
            var @array = NSArray(NS(id));
            MsgSendPtr(_center, sel_registerName("removePendingNotificationRequestsWithIdentifiers:"), @array);
        }
        catch (Exception ex)
        {
            Log.Warning("[OS알림/Mac] 맡긴 알림 취소 실패 reason={Kind}", ex.GetType().Name);
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>맡긴 알림 전부를 대기열에서 지운다.</summary>
    public void CancelAllScheduled()
    {
        var pool = objc_autoreleasePoolPush();
        try
        {
            MsgSend(_center, sel_registerName("removeAllPendingNotificationRequests"));
        }
        catch (Exception ex)
        {
            Log.Warning("[OS알림/Mac] 맡긴 알림 전체 취소 실패 reason={Kind}", ex.GetType().Name);
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// 시각이 된 알림(id)을 띄운다: 운영체제 대기열에 아직 있으면 그대로 두고,
    /// 이미 운영체제가 띄운 것이면 건너뛰며, 둘 다 아니면 지금 띄운다.
    /// </summary>
    public void ShowDue(string id, string title, string body)
    {
        // Runs two nested asynchronous lookups: pending requests first, then delivered
        // notifications. Only when the id is in neither list is the text shown now, through Show,
        // which asks for permission again.
        var pool = objc_autoreleasePoolPush();
        try
        {
            var pendingBlock = OnceBlock((pending, _) =>
            {
                if (ContainsRequestId(pending, id, false)) return;  // 아직 대기 중 — 운영체제가 띄운다
                // The inner callback runs later, on the framework's call and after the outer pool
                // is gone, so it pushes its own pool.
                var inner = objc_autoreleasePoolPush();
                try
                {
                    var deliveredBlock = OnceBlock((delivered, __) =>
                    {
                        if (ContainsRequestId(delivered, id, true)) return;  // 이미 운영체제가 띄움 — 두 번 띄우지 않는다
                        Show(title, body);  // 권한이 없으면 Show가 앱 안 배너로 대체한다
                    });
                    MsgSendPtr(_center, sel_registerName("getDeliveredNotificationsWithCompletionHandler:"), deliveredBlock);
                }
                finally { objc_autoreleasePoolPop(inner); }
            });
            MsgSendPtr(_center, sel_registerName("getPendingNotificationRequestsWithCompletionHandler:"), pendingBlock);
        }
        catch (Exception ex)
        {
            // If checking the queue throws, the text is shown anyway, so a failed check never
            // loses the notice, even though it may duplicate a system one.
            Log.Warning("[OS알림/Mac] 대기열 확인 실패 — 그대로 띄운다 reason={Kind}", ex.GetType().Name);
            Show(title, body);
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>배달된 목록은 UNNotification의 배열이라 .request를 거치고, 대기 목록은 요청의 배열이다.</summary>
    private static bool ContainsRequestId(nint array, string id, bool viaNotification)
    {
        // A null array counts as not found, which makes ShowDue go on to show the text.
        if (array == nint.Zero) return false;
        var count = MsgSend(array, sel_registerName("count")).ToInt64();
        for (long i = 0; i < count; i++)
        {
            var obj = MsgSendIndex(array, sel_registerName("objectAtIndex:"), i);
            if (viaNotification) obj = MsgSend(obj, sel_registerName("request"));
            // Ordinal, case-sensitive comparison of the request identifier with the id that was
            // given to ScheduleAt.
            if (string.Equals(ToManaged(MsgSend(obj, sel_registerName("identifier"))), id, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    // ── 누름 받기 ──

    public event Action<string, bool>? ApprovalDecided
    {
        // The handler is added, and the backlog copied and cleared, inside one lock. The backlog
        // is then replayed outside the lock to the new handler only, so earlier subscribers never
        // see it again and a slow handler does not hold _gate.
        add
        {
            List<(string RunId, bool Ok)> early;
            lock (_gate) { _decided += value; early = new List<(string, bool)>(_early); _early.Clear(); }
            foreach (var (runId, ok) in early) value?.Invoke(runId, ok);
        }
        remove { lock (_gate) { _decided -= value; } }
    }

    /// <summary>승인/거부 단추 누름 → 승인 여부. runId가 없거나 다른 누름이면 null.</summary>
    internal static bool? RouteResponse(string actionId, string? runId) =>
        string.IsNullOrEmpty(runId) ? null
        : actionId == ApproveAction ? true
        : actionId == RejectAction ? false
        : null;

    /// <summary>
    /// Uses the same subscribe-then-replay scheme as ApprovalDecided, with _earlyMail as the
    /// backlog.
    /// </summary>
    public event Action<string, string>? MailTapped
    {
        add
        {
            List<(string MailId, string Account)> early;
            lock (_gate) { _mailTapped += value; early = new List<(string, string)>(_earlyMail); _earlyMail.Clear(); }
            foreach (var (mailId, account) in early) value?.Invoke(mailId, account);
        }
        remove { lock (_gate) { _mailTapped -= value; } }
    }

    /// <summary>메일 알림 본문을 누른 것인지 가린다 — 승인 알림·단추·닫기는 제외.</summary>
    internal static bool RouteMailTap(string actionId, string? runId, string? mailId) =>
        string.IsNullOrEmpty(runId) && !string.IsNullOrEmpty(mailId)
        && !(actionId == ApproveAction || actionId == RejectAction || actionId == DismissAction);

    /// <summary>
    /// The handler is read under the lock, so a tap either reaches a subscriber or is queued; it
    /// cannot fall between the check and a subscription. The handler runs outside the lock, and its
    /// exceptions are logged.
    /// </summary>
    private void RaiseMailTap(string mailId, string account)
    {
        Action<string, string>? handler;
        lock (_gate)
        {
            handler = _mailTapped;
            if (handler is null)
            {
                _earlyMail.Add((mailId, account));
                return;
            }
        }
        try { handler(mailId, account); }
        catch (Exception ex) { Log.Warning("[OS알림/Mac] 메일 알림 누름 처리 실패 reason={Kind}", ex.GetType().Name); }
    }

    /// <summary>
    /// Same scheme as RaiseMailTap: decisions with no subscriber go to _early for the next
    /// ApprovalDecided subscriber.
    /// </summary>
    private void RaiseDecision(string runId, bool approved)
    {
        Action<string, bool>? handler;
        lock (_gate)
        {
            handler = _decided;
            if (handler is null)
            {
                _early.Add((runId, approved));
                return;
            }
        }
        try { handler(runId, approved); }
        catch (Exception ex) { Log.Warning("[OS알림/Mac] 승인 단추 처리 실패 reason={Kind}", ex.GetType().Name); }
    }

    // ── 대리자 ──

    private static void OnWillPresent(nint self, nint cmd, nint center, nint notification, nint completion)
    {
        // Answers with sound, list and banner, passed as the block's first argument, so
        // notifications still appear while the app is in the foreground.
        try
        {
            CallBlock(completion, new nint(PresentOptions));
        }
        catch (Exception ex)
        {
            Log.Warning("[OS알림/Mac] 표시 옵션 응답 실패 reason={Kind}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Handles a notification click or button press: it reads the action id and the request's
    /// userInfo, tries the approval route first and the mail route second, and calls the completion
    /// handler in finally, even when routing threw.
    /// </summary>
    private static void OnDidReceive(nint self, nint cmd, nint center, nint response, nint completion)
    {
        var pool = objc_autoreleasePoolPush();
        try
        {
            var actionId = ToManaged(MsgSend(response, sel_registerName("actionIdentifier")));
            var info = MsgSend(MsgSend(MsgSend(MsgSend(response, sel_registerName("notification")),
                                                       sel_registerName("request")),
                                               sel_registerName("content")),
                               sel_registerName("userInfo"));
            // Missing userInfo or a missing run id gives null, which RouteResponse treats as no
            // decision.
            var runId = info == nint.Zero
                ? null
                : ToManaged(MsgSendRet(info, sel_registerName("objectForKey:"), NS(RunIdKey)));

            // Example: WF_REJECT with a run id present gives false. A tap on the body of an
            // approval notification gives null, and since there is no mail id, nothing is raised.
            var decision = RouteResponse(actionId!, runId);
            if (decision is bool approved)
            {
                Log.Information("[OS알림/Mac] 승인 배너 단추 approved={Approved}", approved);
                // If no instance was started, _current is null and the decision is dropped.
                _current?.RaiseDecision(runId!, approved);
            }
            else if (info != nint.Zero)
            {
                var mailId = ToManaged(MsgSendRet(info, sel_registerName("objectForKey:"), NS(MailIdKey)));
                if (mailId is not null && RouteMailTap(actionId!, runId, mailId))
                {
                    var account = ToManaged(MsgSendRet(info, sel_registerName("objectForKey:"), NS(MailAccountKey))) ?? string.Empty;
                    Log.Information("[OS알림/Mac] 새 메일 알림 누름");
                    _current?.RaiseMailTap(mailId, account);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[OS알림/Mac] 알림 응답 처리 실패 reason={Kind}", ex.GetType().Name);
        }
        finally
        {
            // The pool is popped before the completion call, which has its own try so a failure
            // there is only logged.
            objc_autoreleasePoolPop(pool);
            try { CallBlock(completion, nint.Zero); }
            catch (Exception ex) { Log.Warning("[OS알림/Mac] 완료 블록 실패 reason={Kind}", ex.GetType().Name); }
        }
    }

    /// <summary>
    /// On a repeat call the registered class is returned, because allocating a class pair under a
    /// name already in use returns zero. The type encoding v@:@@@? describes a void method taking
    /// self, _cmd, two objects and a block.
    /// </summary>
    private static nint EnsureDelegateClass()
    {
        var cls = objc_getClass(DelegateClass);
        if (cls != nint.Zero)
        {
            return cls;
        }

        cls = objc_allocateClassPair(objc_getClass("NSObject"), DelegateClass, nint.Zero);
        if (cls == nint.Zero)
        {
            throw new InvalidOperationException("대리자 클래스를 못 만듦");
        }
        class_addMethod(cls, sel_registerName("userNotificationCenter:willPresentNotification:withCompletionHandler:"),
                        WillPresentImp, "v@:@@@?");
        class_addMethod(cls, sel_registerName("userNotificationCenter:didReceiveNotificationResponse:withCompletionHandler:"),
                        DidReceiveImp, "v@:@@@?");
        objc_registerClassPair(cls);
        return cls;
    }

    // ── 문자열·배열 ──

    private static nint NS(string s)
    {
        // stringWithUTF8String: copies the bytes, so the UTF-8 buffer is freed at once. The
        // returned NSString is autoreleased and is valid only until the caller's pool is popped.
        var utf8 = Marshal.StringToCoTaskMemUTF8(s);
        try
        {
            return MsgSendRet(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>
    /// A null handle or a null UTF8String gives null. The C string belongs to the NSString, so it
    /// is copied into a managed string at once.
    /// </summary>
    private static string? ToManaged(nint nsString)
    {
        if (nsString == nint.Zero) return null;
        var utf8 = MsgSend(nsString, sel_registerName("UTF8String"));
        return utf8 != nint.Zero ? Marshal.PtrToStringUTF8(utf8) : null;
    }

    /// <summary>
    /// Pins the handle array while arrayWithObjects:count: reads it; the count comes from
    /// items.Length.
    /// </summary>
    private static nint NSArray(params nint[] items)
    {
        var handle = GCHandle.Alloc(items, GCHandleType.Pinned);
        try
        {
            return MsgSendPtrIndex(objc_getClass("NSArray"), sel_registerName("arrayWithObjects:count:"),
                                   handle.AddrOfPinnedObject(), items.Length);
        }
        finally
        {
            handle.Free();
        }
    }

    // ── 블록 ──

    private static nint CreateDescriptor()
    {
        // Descriptor with reserved field 0 and size 48, matching the 48 bytes OnceBlock allocates
        // per block. It is built once and shared by all blocks.
        var descriptor = Marshal.AllocHGlobal(IntPtr.Size * 2);
        Marshal.WriteIntPtr(descriptor, 0, nint.Zero);           // reserved
        Marshal.WriteIntPtr(descriptor, IntPtr.Size, new nint(48));  // 블록 크기
        return descriptor;
    }

    /// <summary>한 번만 콜백을 부르는 전역 블록을 만든다 — 같은 블록이 여러 번 불려도 콜백은 한 번만 돈다.</summary>
    internal static nint OnceBlock(Action<nint, nint> callback)
    {
        // The offsets assume 8-byte pointers: isa at 0, flags at 8, reserved at 12, invoke at 16,
        // descriptor at 24, then the callback's GCHandle at 32 and an unused zero word at 40.
        var block = Marshal.AllocHGlobal(48);
        Marshal.WriteIntPtr(block, 0, GlobalBlockIsa);
        Marshal.WriteInt32(block, 8, BlockIsGlobal);
        Marshal.WriteInt32(block, 12, 0);
        Marshal.WriteIntPtr(block, 16, OnceImp);
        Marshal.WriteIntPtr(block, 24, BlockDescriptor);
        // The GCHandle keeps the callback and everything it captures alive until OnceInvoke frees
        // it.
        Marshal.WriteIntPtr(block, 32, GCHandle.ToIntPtr(GCHandle.Alloc(callback)));
        Marshal.WriteIntPtr(block, 40, nint.Zero);
        return block;
    }

    /// <summary>
    /// Takes the handle out of the block, so any later call finds zero and returns. The handle is
    /// freed before the callback runs, and callback exceptions are logged instead of reaching
    /// native code.
    /// </summary>
    private static void OnceInvoke(nint block, nint a1, nint a2)
    {
        var slot = TakeCallbackSlot(block);
        if (slot == nint.Zero) return;

        var handle = GCHandle.FromIntPtr(slot);
        var callback = (Action<nint, nint>)handle.Target!;
        handle.Free();
        try
        {
            callback(a1, a2);
        }
        catch (Exception ex)
        {
            Log.Warning("[OS알림/Mac] 완료 처리 실패 reason={Kind}", ex.GetType().Name);
        }
    }

    private static nint TakeCallbackSlot(nint block)
    {
        // Locking makes the read-and-clear atomic, so two concurrent invocations of one block
        // cannot both obtain the handle.
        lock (OnceBody)
        {
            var slot = Marshal.ReadIntPtr(block, 32);
            Marshal.WriteIntPtr(block, 32, nint.Zero);
            return slot;
        }
    }

    /// <summary>
    /// Calls a framework-provided block by reading its invoke pointer at offset 16 and passing the
    /// block itself as the first argument, with zero as the third. A zero block is ignored.
    /// </summary>
    private static void CallBlock(nint block, nint arg)
    {
        if (block == nint.Zero) return;
        var invoke = Marshal.GetDelegateForFunctionPointer<BlockInvoke>(Marshal.ReadIntPtr(block, 16));
        invoke(block, arg, nint.Zero);
    }

    /// <summary>
    /// Keeping the delegates in static fields keeps them alive for the whole process, which the
    /// function pointers handed to the runtime rely on.
    /// </summary>
    private static readonly WillPresentMethod WillPresentBody = OnWillPresent;
    /// <summary>
    /// The did-receive callback has the same five-pointer shape as will-present, so one delegate
    /// type serves both.
    /// </summary>
    private static readonly WillPresentMethod DidReceiveBody = OnDidReceive;
    private static readonly nint WillPresentImp = Marshal.GetFunctionPointerForDelegate(WillPresentBody);
    private static readonly nint DidReceiveImp = Marshal.GetFunctionPointerForDelegate(DidReceiveBody);

    /// <summary>이 클래스가 부르는 운영체제 선택자 목록(클래스, 선택자, 클래스 메서드 여부).</summary>
    internal static IReadOnlyList<(string, string, bool)> OsSelectors { get; } = new (string, string, bool)[]
    {
        ("UNUserNotificationCenter", "currentNotificationCenter", true),
        ("UNUserNotificationCenter", "setDelegate:", false),
        ("UNUserNotificationCenter", "requestAuthorizationWithOptions:completionHandler:", false),
        ("UNUserNotificationCenter", "addNotificationRequest:withCompletionHandler:", false),
        ("UNUserNotificationCenter", "setNotificationCategories:", false),
        ("UNUserNotificationCenter", "removePendingNotificationRequestsWithIdentifiers:", false),
        ("UNUserNotificationCenter", "removeAllPendingNotificationRequests", false),
        ("UNUserNotificationCenter", "getPendingNotificationRequestsWithCompletionHandler:", false),
        ("UNUserNotificationCenter", "getDeliveredNotificationsWithCompletionHandler:", false),
        ("UNNotificationAction", "actionWithIdentifier:title:options:", true),
        ("UNNotificationCategory", "categoryWithIdentifier:actions:intentIdentifiers:options:", true),
        ("UNNotificationRequest", "requestWithIdentifier:content:trigger:", true),
        ("UNCalendarNotificationTrigger", "triggerWithDateMatchingComponents:repeats:", true),
        ("UNMutableNotificationContent", "setTitle:", false),
        ("UNMutableNotificationContent", "setBody:", false),
        ("UNMutableNotificationContent", "setCategoryIdentifier:", false),
        ("UNMutableNotificationContent", "setUserInfo:", false),
        ("UNNotificationResponse", "actionIdentifier", false),
        ("UNNotificationResponse", "notification", false),
        ("UNNotification", "request", false),
        ("UNNotificationRequest", "content", false),
        ("UNNotificationRequest", "identifier", false),
        ("UNNotificationContent", "userInfo", false),
        ("NSMutableDictionary", "dictionary", true),
        ("NSMutableDictionary", "setObject:forKey:", false),
    };

    /// <summary>
    /// OnceImp points at this delegate, so it must stay referenced for as long as any block can be
    /// invoked.
    /// </summary>
    private static readonly BlockInvoke OnceBody = OnceInvoke;
    private static readonly nint OnceImp = Marshal.GetFunctionPointerForDelegate(OnceBody);
    /// <summary>
    /// Resolved once during type initialization, in text order, together with OnceImp and
    /// BlockDescriptor; a failed load throws at that point.
    /// </summary>
    private static readonly nint GlobalBlockIsa =
        NativeLibrary.GetExport(NativeLibrary.Load(LibSystem), "_NSConcreteGlobalBlock");
    private static readonly nint BlockDescriptor = CreateDescriptor();

    /// <summary>
    /// Cdecl matches the C calling convention the runtime uses when invoking blocks and methods.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void BlockInvoke(nint block, nint a1, nint a2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void WillPresentMethod(nint self, nint cmd, nint center, nint notification, nint completion);
}
