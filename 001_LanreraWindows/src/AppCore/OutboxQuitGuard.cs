/*
 * Asks the user to confirm quitting while outbox items are still in flight and turns the answer
 * into a close decision. Evaluate reads the in-flight count and prompts only when it is positive;
 * any failure counts as no in-flight work, so closing proceeds. EvaluateStrict takes the count
 * from a supplied function and lets lookup errors escape.
 */
using System;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AppCore
{
    public static class OutboxQuitGuard
    {
        internal const int IdxQuit = 0;
        internal const int IdxCancel = 1;
        /// <summary>
        /// The array order must match IdxQuit and IdxCancel, because the chosen index is compared
        /// against them.
        /// </summary>
        internal static PromptChoice[] InFlightChoices() => new[]
        {
            new PromptChoice(InsightLocalizer.L("app.quit"), PromptRole.Destructive),
            new PromptChoice(InsightLocalizer.L("common.cancel"), PromptRole.Cancel),
        };

        public static OutboxQuitDecision Evaluate()
        {
            try
            {
                var count = AppServices.Get<OutboxManager>()?.InFlightCount ?? 0;
                if (count <= 0)
                {
                    Log.Debug("[close] OutboxQuitGuard: inFlight=0 → NoInFlight (가드 미관여)");
                    return OutboxQuitDecision.NoInFlight;
                }

                var title = InsightLocalizer.L("app.quitInFlight.title");
                var message = InsightLocalizer.L("app.quitInFlight.message", count);
                // Cancel is the default choice, and only the Quit index confirms; -1 or any other
                // index becomes CancelClose.
                var idx = UserPrompt.Ask(title, message, InFlightChoices(), defaultIndex: IdxCancel);

                var decision = idx == IdxQuit ? OutboxQuitDecision.QuitConfirmed : OutboxQuitDecision.CancelClose;
                if (idx == -1)
                {
                    Log.Warning("[close] OutboxQuitGuard: 선택 없음(Esc/Alt+F4 또는 다이얼로그 표시 실패) → CancelClose, inFlight={Count}", count);
                }
                Log.Information("[close] OutboxQuitGuard: inFlight={Count} → {Decision}", count, decision);
                return decision;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[close] OutboxQuitGuard: 평가 실패 → NoInFlight 로 흡수(닫기는 그대로 진행)");
                return OutboxQuitDecision.NoInFlight;
            }
        }

        public static int InFlightCountStrict() =>
            (AppServices.Get<OutboxManager>() ?? throw new InvalidOperationException("OutboxManager 없음"))
            .InFlightCount;

        public static OutboxQuitDecision EvaluateStrict(Func<int>? inFlightCount = null)
        {
            var count = inFlightCount ?? InFlightCountStrict;
            // The supplied count only decides whether to call Evaluate. Evaluate then reads the
            // count again from OutboxManager for the prompt, and returns NoInFlight if that
            // reading is zero.
            return count() > 0 ? Evaluate() : OutboxQuitDecision.NoInFlight;
        }
    }
}
