/*
 * Decides whether and how an error event reaches the user, then passes a presentation model to the
 * UI callback on TelemetryRuntime. Present runs its checks under Gate: suppressing SessionInvalid
 * during onboarding, an offline-modal state machine for connectivity events, a cooldown for
 * repeated SessionInvalid, and a policy-derived surface limited to what the app-mode quadrant
 * allows. Route then runs outside that lock and drops identical presentations repeated within a
 * short window, using PresentLock. All state is static, so these flags and windows are shared by
 * every caller.
 */
using System;

namespace Lanrera.Windows.AppStatus.ErrorKit
{
    public static class ErrorUIStateMachine
    {
        /// <summary>
        /// Serialises Present's suppression checks and connectivity flags; Route uses PresentLock
        /// instead, so the UI callback runs without holding this lock.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Keyed by wire code; in Present only SessionInvalid is recorded here.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.DateTime>
            LastShownAt = new();

        /// <summary>
        /// Same span as the back-online toast window, so both throttles have one length.
        /// </summary>
        private static readonly TimeSpan Cooldown = Lanrera.Windows.AppStatus.ErrorPolicy.Dedup.ToastLifespan;

        /// <summary>
        /// Keyed by MakeDedupeKey output; entries are never removed, so one is added per distinct
        /// presentation content.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.DateTime>
            PresentLastShown = new();

        private static readonly object PresentLock = new();

        /// <summary>
        /// Set by an accepted NetworkOffline/Detected event and cleared only by
        /// NetworkOnline/Succeeded.
        /// </summary>
        private static bool _offlineModalVisible;
        private static DateTime? _lastOfflineModalAt;
        private static DateTime? _lastOnlineToastAt;

        /// <summary>
        /// The timestamp is written only when this returns true, so a dropped repeat does not
        /// extend the window. With UiRouterMs at 500, repeats at 0, 300 and 600 ms are shown,
        /// dropped, then shown.
        /// </summary>
        private static bool ShouldPresent(string key)
        {
            lock (PresentLock)
            {
                var now = DateTime.UtcNow;
                if (PresentLastShown.TryGetValue(key, out var t0) && (now - t0).TotalMilliseconds < Lanrera.Windows.AppStatus.ErrorPolicy.Dedup.UiRouterMs) return false;
                PresentLastShown[key] = now;
                return true;
            }
        }
        /// <summary>
        /// A null Title or Tooltip becomes "-", so null and a literal "-" give the same key;
        /// Message is used as is.
        /// </summary>
        private static string MakeDedupeKey(ErrorUIPresentation model) =>
               $"{(int)model.Surface}|{model.Title ?? "-"}|{model.Message}|{model.Tooltip ?? "-"}";
        /// <summary>
        /// A null Screen counts as empty, so it is never treated as onboarding.
        /// </summary>
        private static bool IsOnboarding(ErrorEvent ev)
            => (ev.Context.Screen ?? "").StartsWith("Onboarding");

        /// <summary>
        /// Only the two online quadrants permit Modal, and any unlisted quadrant gets Toast only.
        /// </summary>
        private static ErrorUISurface[] AllowedSurfaces(AppModeQuadrant quadrant) => quadrant switch
        {
            AppModeQuadrant.OnlineValid => [ErrorUISurface.Modal, ErrorUISurface.Toast],
            AppModeQuadrant.OnlineInvalid => [ErrorUISurface.Modal, ErrorUISurface.Toast],
            AppModeQuadrant.OfflineValid => [ErrorUISurface.Toast],
            AppModeQuadrant.OfflineInvalid => [ErrorUISurface.Toast],
            _ => [ErrorUISurface.Toast],
        };

        /// <summary>
        /// A Modal request in an offline quadrant comes back as Toast. None results only for a
        /// surface that no quadrant list contains.
        /// </summary>
        private static ErrorUISurface EnforceQuadrant(ErrorUISurface requested, AppModeQuadrant quadrant)
        {
            if (requested == ErrorUISurface.None) return ErrorUISurface.None;
            var allowed = AllowedSurfaces(quadrant);
            if (Array.IndexOf(allowed, requested) >= 0) return requested;

            // Auto-demote Modal → Toast when Modal isn't allowed
            if (requested == ErrorUISurface.Modal && Array.IndexOf(allowed, ErrorUISurface.Toast) >= 0)
                return ErrorUISurface.Toast;

            return ErrorUISurface.None;
        }

        /// <summary>
        /// Codes missing from the taxonomy table are treated as P2. An AlertStyle other than
        /// "modal" or "toast" yields None before the quadrant check.
        /// </summary>
        private static ErrorUISurface DecideSurface(ErrorEvent ev, AppModeDecision decision)
        {
            var priority = Lanrera.Windows.AppStatus.ErrorTaxonomy.Table.TryGetValue(ev.Code, out var row)
            ? row.Priority
            : Priority.P2;

            var rules = Lanrera.Windows.AppStatus.ErrorPolicy.Delivery.ResolveRules(ev.Code, priority);
            if (!rules.UserAlert) return ErrorUISurface.None;

            ErrorUISurface surface = rules.AlertStyle switch
            {
                "modal" => ErrorUISurface.Modal,
                "toast" => ErrorUISurface.Toast,
                _ => ErrorUISurface.None
            };

            return EnforceQuadrant(surface, decision.Quadrant);
        }

        /// <summary>
        /// Each early return logs at Verbose and shows nothing. The connectivity flags and cooldown
        /// timestamps are written before the surface and model are known. A later None surface or
        /// null model still counts as shown for those windows.
        /// </summary>
        public static void Present(ErrorEvent ev, AppModeDecision decision)
        {
            ErrorUIPresentation? model;

            lock (Gate)
            {
                // 0) SessionInvalid pre-sign-in suppression
                if (ev.Code == ErrorCode.SessionInvalid)
                {
                    var hasAttempt = Lanrera.Windows.AppStatus.TelemetryRuntime.HasAttemptedSignIn;
                    var hadSession = Lanrera.Windows.AppStatus.TelemetryRuntime.EverHadSession;
                    // The event is dropped only when the screen is onboarding and there has been
                    // neither a sign-in attempt nor any session. Otherwise it goes on to the
                    // cooldown check.
                    if (IsOnboarding(ev) && !hasAttempt && !hadSession)
                    {
                        Serilog.Log.Verbose("suppress: session-invalid (no prior session & no attempt yet)");
                        return;
                    }
                }

                var now = DateTime.UtcNow;

                // 1) Connectivity: modal state machine
                if (ev.Code == ErrorCode.NetworkOffline && ev.Stage == ErrorStage.Detected)
                {
                    if (_offlineModalVisible)
                    {
                        Serilog.Log.Verbose("suppress: offline modal already visible");
                        return;
                    }

                    // Reentry is measured from when the modal was last raised, not from when it
                    // was dismissed.
                    if (_lastOfflineModalAt is DateTime tLast && (now - tLast) < Lanrera.Windows.AppStatus.ErrorPolicy.Dedup.ModalReentry)
                    {
                        Serilog.Log.Verbose("suppress: offline modal within reentry window");
                        return;
                    }

                    _offlineModalVisible = true;
                    _lastOfflineModalAt = now;
                }
                else if (ev.Code == ErrorCode.NetworkOnline && ev.Stage == ErrorStage.Succeeded)
                {
                    // Dismissal happens even if the back-online toast below is then suppressed.
                    if (_offlineModalVisible)
                    {
                        // Always close the modal on recovery
                        Lanrera.Windows.AppStatus.TelemetryRuntime.DismissModal?.Invoke();
                        _offlineModalVisible = false;
                    }

                    // Avoid repeated "Back online" popups in short bursts
                    if (_lastOnlineToastAt is DateTime tOn && (now - tOn) < Lanrera.Windows.AppStatus.ErrorPolicy.Dedup.ToastLifespan)
                    {
                        Serilog.Log.Verbose("suppress: back-online toast within lifespan");
                        return;
                    }
                    // This is recorded before the surface is decided, so a burst of online events
                    // gets past this check at most once per ToastLifespan.
                    _lastOnlineToastAt = now;
                }
                else
                {
                    // 2) Cooldown dedupe for non-connectivity errors
                    if (ev.Code == ErrorCode.SessionInvalid)
                    {
                        // Only SessionInvalid is throttled here. Other codes, including offline or
                        // online events at other stages, go straight to surface selection.
                        var key = Lanrera.Windows.AppStatus.ErrorCodes.Wire(ev.Code);
                        if (LastShownAt.TryGetValue(key, out var t0) && now - t0 < Cooldown)
                        {
                            Serilog.Log.Verbose("dedupe: {Code} suppressed within cooldown", key);
                            return;
                        }
                        LastShownAt[key] = now;
                    }
                }

                // 3) Decide surface using quadrant/policy
                var surface = DecideSurface(ev, decision);
                if (surface == ErrorUISurface.None)
                {
                    Serilog.Log.Verbose("suppress: {Code} no surface after policy", Lanrera.Windows.AppStatus.ErrorCodes.Wire(ev.Code));
                    return;
                }

                // 4) Build presentation
                model = ErrorUIModelBuilder.Make(ev, decision);
                // A null model ends Present without updating LastErrorCode.
                if (model is null) return;
                // Applies the quadrant-checked surface to the builder's model, copying only when
                // the two differ.
                model = model.Surface == surface ? model : model.WithSurface(surface);
                // 5) Track last error code
                Lanrera.Windows.AppStatus.TelemetryRuntime.LastErrorCode = ev.Code;
            }

            // 6) Dedup by UI content to prevent same banner spam
            Route(model);
        }

        /// <summary>
        /// For a None surface, picks one from the rules of TelemetryRuntime.LastErrorCode, where an
        /// unknown style falls back to Toast rather than None. If there is no last code or its
        /// rules disable alerts, the model keeps None and still goes through dedupe and the
        /// callback.
        /// </summary>
        private static void Route(ErrorUIPresentation model)
        {
            var mdl = model;

            // If no surface was computed but there's an alert intent, choose by style (e.g., Toast)
            if (mdl.Surface == ErrorUISurface.None)
            {
                // Uses last known error code if available; else skip.
                var lastCode = Lanrera.Windows.AppStatus.TelemetryRuntime.LastErrorCode;
                if (lastCode is not null)
                {
                    var p = Lanrera.Windows.AppStatus.ErrorTaxonomy.Table.TryGetValue(lastCode.Value, out var row) ? row.Priority : Priority.P2;
                    var rules = Lanrera.Windows.AppStatus.ErrorPolicy.Delivery.ResolveRules(lastCode.Value, p);
                    if (rules.UserAlert)
                    {
                        var forced = rules.AlertStyle switch
                        {
                            "modal" => ErrorUISurface.Modal,
                            "toast" => ErrorUISurface.Toast,
                            _ => ErrorUISurface.Toast
                        };
                        mdl = mdl.WithSurface(forced);
                    }
                }
            }

            // The key is built after any forced surface, so the same text shown as a Toast and as
            // a Modal is deduped separately.
            var key = MakeDedupeKey(mdl);

            // Drop exact same UI if fired within the dedupe window
            if (!ShouldPresent(key)) return;

            // Hand off to the UI router
            Lanrera.Windows.AppStatus.TelemetryRuntime.PresentError?.Invoke(mdl);
        }
    }
}
