using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.AppStatus.ErrorKit;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

// MARK: - Quadrant

/// <summary>
/// 四象限模式。按 <c>isOnline × isSessionValid</c> 求值。
/// </summary>
public enum AppModeQuadrant
{
    OnlineValid = 1,
    OnlineInvalid = 2,
    OfflineValid = 3,
    OfflineInvalid = 4
}

/// <summary>
/// 模式决策结果。<see cref="CanMutateData"/> 是<strong>单一源头</strong>：
/// 所有调用方 MUST 通过它判断写入权限，禁止再次计算 <c>isOnline &amp;&amp; isSessionValid</c>。
/// </summary>
public sealed record AppModeDecision(
    AppModeQuadrant Quadrant,
    bool CanMutateData,
    bool ShowStaleSummaryBadge,
    bool DisableLoginButton,
    string? UserHintEn);

/// <summary>
/// 四象限模式判定。纯函数；既被 <see cref="AppErrorHandler"/> 使用，也被主线程直接查询。
/// </summary>
public static class AppModeJudge
{
    /// <summary>
    /// Only the online and signed-in quadrant allows writes; both offline quadrants disable the
    /// login button.
    /// </summary>
    public static AppModeDecision Decide(bool isOnline, bool isSessionValid)
    {
        if (isOnline)
        {
            if (isSessionValid)
            {
                return new AppModeDecision(
                    Quadrant: AppModeQuadrant.OnlineValid,
                    CanMutateData: true,
                    ShowStaleSummaryBadge: false,
                    DisableLoginButton: false,
                    UserHintEn: null);
            }
            return new AppModeDecision(
                Quadrant: AppModeQuadrant.OnlineInvalid,
                CanMutateData: false,
                ShowStaleSummaryBadge: false,
                DisableLoginButton: false,
                UserHintEn: "Session invalid. Please sign in again.");
        }

        if (isSessionValid)
        {
            // Offline with a valid session keeps showing data but flags it as possibly stale.
            return new AppModeDecision(
                Quadrant: AppModeQuadrant.OfflineValid,
                CanMutateData: false,
                ShowStaleSummaryBadge: true,
                DisableLoginButton: true,
                UserHintEn: "You’re offline. Read-only mode. Actions will resume when back online.");
        }

        return new AppModeDecision(
            Quadrant: AppModeQuadrant.OfflineInvalid,
            CanMutateData: false,
            ShowStaleSummaryBadge: false,
            DisableLoginButton: true,
            UserHintEn: "You’re offline. Connect to the internet to sign in.");
    }
}

/// <summary>
/// Lanrera 错误语义层的 C# 入口。
///
/// watcher 订阅 <see cref="ErrorEvent"/>，查 <see cref="ErrorTaxonomy"/>，
/// 由 <c>ErrorUIStateMachine</c> 决定 UI 呈现策略。
///
/// helper 层零改造对接：任何产生 <c>ErrorEvent</c> 的 helper（Sensor / HTTP / NFC 等）
/// 自动被此 watcher 捕获，避免并发 Present 导致 Modal/Sheet 冲突。
///
/// 幂等性：相同 error code 在 Present 进行中只触发一次。
/// 失败即忽略：UI 展示失败不回退事件管道。
/// </summary>
public static class AppErrorHandler
{
    /// <summary>
    /// 静态策略表：每个 ErrorCode 对应 UI_SURFACE。
    /// 这里直接内嵌一份最小映射，保证运行时零阻塞。
    /// 语义见 JSON <c>handler_policy.ui_surface</c>（none/toast/modal/silent）。
    /// </summary>
    private static readonly IReadOnlyDictionary<ErrorCode, HandlerPolicy> StaticSurfacePolicy =
        new Dictionary<ErrorCode, HandlerPolicy>
        {
            [ErrorCode.NetworkOffline] = new HandlerPolicy(ErrorUISurface.Toast),
            [ErrorCode.NetworkServerError] = new HandlerPolicy(ErrorUISurface.Toast),
            [ErrorCode.SessionInvalid] = new HandlerPolicy(ErrorUISurface.Modal),
            [ErrorCode.AccountTokenInvalid] = new HandlerPolicy(ErrorUISurface.Toast),
            [ErrorCode.PersistenceSaveFailed] = new HandlerPolicy(ErrorUISurface.None),
            [ErrorCode.AppLog] = new HandlerPolicy(ErrorUISurface.None), // mirror event — 不弹窗
            [ErrorCode.AppNotificationPermissionDenied] = new HandlerPolicy(ErrorUISurface.Toast),
            [ErrorCode.AppCalendarPermissionDenied] = new HandlerPolicy(ErrorUISurface.Toast),
        };

    /// <summary>
    /// 进行中的 Present 键集合。
    /// key = Wire(code)；同 code 的事件在 Present 窗口内互相抑制。
    /// </summary>
    private static readonly HashSet<string> InFlightKeys = new();
    /// <summary>
    /// Guards InFlightKeys, which is touched from thread-pool tasks started by Handle.
    /// </summary>
    private static readonly object GateLock = new();

    /// <summary>
    /// Only the surface is held for now; codes missing from the table default to None.
    /// </summary>
    private sealed record HandlerPolicy(ErrorUISurface Ui);

    /// <summary>单条 error_code 的 UI 呈现策略枚举值。</summary>
    public static ErrorUISurface UiSurface(ErrorCode code)
        => StaticSurfacePolicy.TryGetValue(code, out var p) ? p.Ui : ErrorUISurface.None;

    /// <summary>
    /// Apple 平台常见的<strong>系统侧 benign 噪音</strong>（平台噪音要分层/降级）。
    /// 被取消的 URLSession 任务、系统 WebContent 渲染通知、RunningBoard/RapportUI 探针，
    /// 都头部带 ERROR 级 NSError，但既不来自 Lanrera 代码，也不代表用户动作失败。
    /// <para/>
    /// 只匹配精确的 (nsDomain, nsCode) 对，不做宽泛过滤——真正的 NSURLErrorDomain 其它错误
    /// （超时、DNS、TLS）照常处理。
    /// </summary>
    private static bool IsBenignSystemNoise(ErrorEvent ev)
    {
        // Missing tags become empty strings so the comparisons below simply fail.
        var nsDomain = ev.Tags.GetValueOrDefault("nsDomain") ?? "";
        var nsCode = ev.Tags.GetValueOrDefault("nsCode") ?? "";
        if (nsDomain == "NSURLErrorDomain" && nsCode == "-999") return true; // 被取消的数据任务
        if (nsDomain == "com.apple.ViewBridge" && nsCode == "18") return true; // WebContent 进程状态通知
        // The whole domain is matched regardless of code, unlike the two exact pairs above.
        if (nsDomain == "RBSServiceErrorDomain") return true; // RunningBoard/RapportUI 同步探针
        return false;
    }

    private static bool GateEnter(string key)
    {
        // Returns false when the key is already present, so a second event with the same code is
        // dropped rather than queued.
        lock (GateLock) return InFlightKeys.Add(key);
    }

    private static void GateLeave(string key)
    {
        lock (GateLock) InFlightKeys.Remove(key);
    }

    /// <summary>
    /// 订阅入口。典型接线（Core.Win.UI.App 启动时）：
    /// <code>
    /// SensorHub.SubscribeErrors(AppErrorHandler.Handle);
    /// </code>
    /// </summary>
    public static void Handle(ErrorEvent ev)
    {
        // 系统 benign 噪音直接静默。
        if (IsBenignSystemNoise(ev)) return;
        // 在后台执行；helper 层不阻塞。
        Task.Run(() =>
        {
            // The gate key is the wire form of the code, so events differing only in tags or stage
            // still suppress each other.
            var key = ErrorCodes.Wire(ev.Code);
            if (!GateEnter(key)) return;
            try
            {
                // Only the Failed stage of SessionInvalid is presented; this return still passes
                // through finally, releasing the gate.
                if (ev.Code == ErrorCode.SessionInvalid && ev.Stage != ErrorStage.Failed)
                    return;

                // Online and session state are read once per event, at handling time rather than
                // when the event was raised.
                var isOnline = TelemetryRuntime.IsOnline;
                var isSessionValid = TelemetryRuntime.IsSessionValid;
                var decision = AppModeJudge.Decide(isOnline, isSessionValid);
                Handle(ev, decision);
            }
            finally
            {
                // Always released, even if presentation throws, so a code cannot stay blocked
                // forever.
                GateLeave(key);
            }
        });
    }

    /// <summary>
    /// 按已计算的 decision 决定是否呈现。
    /// </summary>
    private static void Handle(ErrorEvent ev, AppModeDecision decision)
    {
        // 优先级：静态 UI_SURFACE 策略表 > 传输策略层默认。
        var staticSurface = StaticSurfacePolicy.GetValueOrDefault(ev.Code)?.Ui ?? ErrorUISurface.None;
        // A table entry of None and a missing entry both fall through to the delivery rules.
        if (staticSurface == ErrorUISurface.None)
        {
            var priorityRaw = ev.Tags.GetValueOrDefault("priority");
            // A valid "priority" tag (case-insensitive) overrides the taxonomy; with neither, P2
            // is used.
            var priority = priorityRaw != null && Enum.TryParse<Priority>(priorityRaw, true, out var p)
                ? p
                : ErrorTaxonomy.Table.TryGetValue(ev.Code, out var row) ? row.Priority : Priority.P2;
            var rules = ErrorPolicy.Delivery.ResolveRules(ev.Code, priority);
            if (rules.UserAlert)
            {
                // Any alert style other than "modal", including unknown values, shows as a toast.
                staticSurface = rules.AlertStyle switch
                {
                    "modal" => ErrorUISurface.Modal,
                    "toast" => ErrorUISurface.Toast,
                    _ => ErrorUISurface.Toast
                };
            }
        }
        if (staticSurface != ErrorUISurface.None)
        {
            // The chosen surface itself is not passed on; Present receives only the event and the
            // mode decision.
            ErrorUIStateMachine.Present(ev, decision);
        }
    }
}
