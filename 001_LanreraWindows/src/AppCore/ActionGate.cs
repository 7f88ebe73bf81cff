/*
 * Decides whether a network action may run by reading the shared app state. Being offline blocks
 * first and an invalid session blocks second; each block shows at most one toast and logs one
 * sensor event. If the app state cannot be resolved, the action is allowed.
 */
using System.Collections.Generic;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.ErrorKit;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.AppCore
{
    public static class ActionGate
    {
        public static bool CanPerform(NetworkAction action, string? context = null, bool showFeedback = true)
        {
            // A failed lookup yields null here, and null means allow, so a missing service never
            // stops an action.
            var app = ResolveAppState();
            if (app is null) return true;

            // Offline is checked before the session, so an offline user whose session has also
            // expired sees only the offline message, logged with reason "offline".
            if (app.IsOffline)
            {
                if (showFeedback) PresentToast(app, "gate.offline.message", "You're offline. Please connect to the internet.");
                LogBlocked(action, "offline", context);
                return false;
            }
            if (!app.IsSessionValid)
            {
                if (showFeedback) PresentToast(app, "gate.session.message", "Session expired. Please sign in again.");
                LogBlocked(action, "session_invalid", context);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the same checks and logging, but shows no toast.
        /// </summary>
        public static bool CanPerformSilently(NetworkAction action, string? context = null)
            => CanPerform(action, context, showFeedback: false);

        private static AppStateViewModel? ResolveAppState()
        {
            try { return AppServices.Get<AppStateViewModel>(); } catch { return null; }
        }

        private static LocalizationManager? ResolveLoc()
        {
            try { return AppServices.Get<LocalizationManager>(); } catch { return null; }
        }

        private static void PresentToast(AppStateViewModel app, string key, string fallbackEn)
        {
            var loc = ResolveLoc();
            var text = loc?.L(key);
            // The English fallback is used when the lookup is missing or empty, or returns the key
            // itself, which is read as a missing translation.
            if (string.IsNullOrEmpty(text) || text == key) text = fallbackEn;

            app.Present(new ErrorUIPresentation(ErrorUISurface.Toast, text));
        }

        private static void LogBlocked(NetworkAction action, string reason, string? context)
        {
            var extra = new Dictionary<string, string>
            {
                ["gate_action"] = action.ToString(),
                ["reason"]      = reason,
            };
            // The source tag is added only for a non-empty context.
            if (!string.IsNullOrEmpty(context)) extra["source"] = context!;

            ActionSensor.Log(
                action: "action_gate.blocked",
                resource: null,
                module: "action_gate",
                function: nameof(CanPerform),
                level: ErrorLevel.Info,
                tags: extra);
        }
    }
}
