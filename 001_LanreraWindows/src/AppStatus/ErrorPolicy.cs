/*
 * Holds the fixed rules that decide how an event is classed and delivered. GetTier puts an event
 * in T1 or T2 by checking its level, then its stage, then the analytics tag of its ErrorTaxonomy
 * row, then a short list of codes. Delivery.ResolveRules picks which outputs an event gets, first
 * by a per-code override and then by priority. The nested Dedup, LaunchSuppression, Usage and
 * Transport classes hold only constant windows, rates and sets, with no logic.
 */
using System;
using System.Collections.Generic;
namespace Lanrera.Windows.AppStatus
{
    public static class ErrorPolicy
    {
        public enum Tier { T1, T2 }
        /// <summary>
        /// Checks in order and stops at the first hit: Error or Fatal level, Failed stage, an
        /// "analytics" key in the code's taxonomy row, then T1Codes. For example, TelemetryFlush at
        /// Warning level and a non-Failed stage has no analytics tag but is in T1Codes, so it is
        /// T1. NetworkOffline in the same state is T2.
        /// </summary>
        public static Tier GetTier(ErrorCode code, ErrorLevel level, ErrorStage stage)
        {
            if (level == ErrorLevel.Error || level == ErrorLevel.Fatal) return Tier.T1;
            if (stage == ErrorStage.Failed) return Tier.T1;
            if (ErrorTaxonomy.Table.TryGetValue(code, out var tr) && tr.Tags.ContainsKey("analytics")) return Tier.T1;
            return T1Codes.Contains(code) ? Tier.T1 : Tier.T2;
        }
        /// <summary>
        /// Matters only for codes that reach the last check. Most codes listed here already carry
        /// the analytics tag, so TelemetryFlush and UserActionFailed are the two that this set
        /// alone lifts to T1.
        /// </summary>
        private static readonly IReadOnlySet<ErrorCode> T1Codes = new HashSet<ErrorCode>
        {
            ErrorCode.SessionStart, ErrorCode.SessionEnd,
            ErrorCode.SessionForeground, ErrorCode.SessionBackground,
            ErrorCode.AuthLoginFlow, ErrorCode.AuthLogoutFlow,
            ErrorCode.ScreenEnter, ErrorCode.UserAction, ErrorCode.UserActionFailed,
            ErrorCode.Perf, ErrorCode.TelemetryFlush, ErrorCode.McpToolCall,
        };
        public static class Dedup
        {
            public static readonly TimeSpan Manager = TimeSpan.FromSeconds(60);
            public static readonly TimeSpan ToastLifespan = TimeSpan.FromSeconds(5);
            public static readonly TimeSpan ModalReentry = TimeSpan.FromSeconds(60);
            public static readonly double UiRouterMs = 500;
            public static readonly TimeSpan Observability = TimeSpan.FromSeconds(2);
            public static readonly TimeSpan UiSafety = TimeSpan.FromSeconds(10);
        }
        public static class LaunchSuppression
        {
            public static readonly TimeSpan Sync = TimeSpan.FromSeconds(5);
            public static readonly TimeSpan Session = TimeSpan.FromSeconds(1.5);
        }
        /// <summary>
        /// AlertStyle is null in every entry below whose UserAlert is false.
        /// </summary>
        public sealed record DeliveryRules(bool UserAlert, bool ConsoleKo, bool ErrorLog, bool EventLog, string AlertStyle);
        public static class Delivery
        {
            /// <summary>
            /// A code override wins over the priority, and a priority missing from ByPriority falls
            /// back to the P2 rules, which set only EventLog. For example, (UiRapidCommandOverlap,
            /// P3) gets the toast rules and (NetworkOffline, P0) gets the modal ones.
            /// </summary>
            public static ErrorPolicy.DeliveryRules ResolveRules(ErrorCode code, Priority priority)
            {
                if (OverrideByCode.TryGetValue(code, out var r)) return r;
                return ByPriority.TryGetValue(priority, out var by) ? by : ByPriority[Priority.P2];
            }
            public static readonly IReadOnlyDictionary<Priority, DeliveryRules> ByPriority = new Dictionary<Priority, DeliveryRules>
            {
                [Priority.P0] = new DeliveryRules(true, true, true, true, "modal"),
                [Priority.P1] = new DeliveryRules(true, true, true, true, "toast"),
                [Priority.P2] = new DeliveryRules(false, false, false, true, null),
                [Priority.P3] = new DeliveryRules(false, false, false, true, null),
            };
            public static readonly IReadOnlyDictionary<ErrorCode, DeliveryRules> OverrideByCode = new Dictionary<ErrorCode, DeliveryRules>
            {
                [ErrorCode.SessionRestored] = new DeliveryRules(false, false, false, true, null),
                [ErrorCode.UiRapidCommandOverlap] = new DeliveryRules(true, true, true, true, "toast"),
                [ErrorCode.UiPaginationIntervalMismatch] = new DeliveryRules(true, true, true, true, "toast"),
            };
        }
        public static class Usage
        {
            public const double SampleRate = 1.0;
            public const int InputDebounceMs = 500;
            public static readonly IReadOnlySet<string> ExcludedScreens = new HashSet<string>();
            public static readonly IReadOnlySet<string> MustLogActions = new HashSet<string> { "search_submit", "email_send", "email_delete" };
        }
        public static class Transport
        {
            public const bool WarningFailedImmediate = false;
        }
    }
}
