/*
 * Walks one organization invite from a deep-link token through to a server answer. RunAsync
 * fetches a preview and asks the user to join, decline or cancel in a three-button prompt. A
 * decline is confirmed a second time, and then one submit delegate is chosen that either accepts
 * or declines. When the preview says the address matched, submit runs once with a null code.
 * Otherwise RunCodeFlowAsync mails a code, reads six digits and retries submit: it re-asks on a
 * wrong code and offers a fresh code when one is locked or expired. Question dialogs go through
 * UiThread.Run because the awaits use ConfigureAwait(false) and may resume off the UI thread.
 */
using Lanrera.Windows.Manager.Auth;
using Serilog;

namespace Lanrera.Windows.ViewModels
{
    /// <summary>
    /// 조직 초대 수락 — 딥링크로 초대가 도착했을 때 받는 쪽이 거치는 정책
    ///
    /// 주소가 맞으면 코드 입력을 건너뛴다
    ///   다른 주소는 이메일 코드 단계로 간다
    /// 거절은 되돌릴 수 없어 한 번 더 묻는다
    /// 어디서 끊기든 null 을 돌려준다
    /// </summary>
    internal static class OrgInvitePrompt
    {
        /// <summary>
        /// 미리보기를 받아 초대 하나를 처리한다 — 수락이면 서버 응답,
        /// 거절이나 취소면 null 이다
        /// </summary>
        internal static async Task<OrgAcceptResp?> RunAsync(OrgInviteCalls api, string token)
        {
            // Errors from Preview are not caught here, so an OrgApiException for this token
            // reaches the caller before any prompt is shown.
            OrgInvitePreview preview = await api.Preview(token).ConfigureAwait(false);
            InviteAnswer answer = preview.AddressMatched
                ? AskMatched(preview)
                : AskMismatch(preview);
            // Cancel also covers any dialog result other than 0 or 1, because AskAnswer maps every
            // other index to Cancel.
            if (answer is InviteAnswer.Cancel)
                return null;
            // If the user backs out of the second confirmation, the method returns null without
            // calling the server, the same outcome as cancelling.
            if (answer is InviteAnswer.Decline
                && !ConfirmDecline(preview))
                return null;
            // The delegate is chosen once so that both the matched path and the code loop submit
            // join and decline the same way. The decline branch yields null even when it succeeds.
            Func<string?, Task<OrgAcceptResp?>> submit = answer is InviteAnswer.Join
                ? code => api.Accept(token, code)
                : code => DeclineAsync(api, token, code);
            // A matched address needs no code, so submit gets null. Errors thrown by Accept
            // propagate to the caller.
            if (preview.AddressMatched)
                return await submit(null).ConfigureAwait(false);
            return await RunCodeFlowAsync(api, token, preview, submit).ConfigureAwait(false);
        }

        /// <summary>
        /// 거절을 서버에 알린다
        /// 코드 오류는 코드 단계가 처리하도록 그대로 던진다
        /// 수락 반환값은 없다 — 늘 null 이다
        /// </summary>
        private static async Task<OrgAcceptResp?> DeclineAsync(
            OrgInviteCalls api, string token, string? code)
        {
            // The exception filter lets wrong, locked and expired code errors escape so that
            // RunCodeFlowAsync can re-ask or offer a new code. Every other server error becomes a
            // failure notice here.
            try
            {
                await api.Decline(token, code).ConfigureAwait(false);
                // Only whether a code was used is logged, never the code itself.
                Log.Information("[조직초대] 거절함 withCode={WithCode}", code is not null);
                UserPrompt.Notify(
                    AppCopy.L("wf.org.inviteDeclinedTitle"),
                    AppCopy.L("wf.org.inviteDeclinedMessage"),
                    AppCopy.L("common.ok"));
            }
            catch (OrgApiException ex) when (ex.Detail is not (
                ErrCodeWrong or ErrCodeLocked or ErrCodeExpired))
            {
                Log.Warning("[조직초대] 거절 실패 status={Status} detail={Detail}",
                    ex.StatusCode, ex.Detail);
                UserPrompt.Notify(
                    AppCopy.L("wf.org.inviteDeclineFailedTitle"),
                    ErrorText(ex),
                    AppCopy.L("common.ok"));
                return null;
            }
            // Success and handled failure both return null; only the notice shown to the user
            // differs.
            return null;
        }

        /// <summary>
        /// 코드 단계 — 코드를 보내 메일로 받게 하고 입력 칸을 연다
        /// 코드를 못 보내면 묻지 않는다
        /// 코드가 틀리면 새로 보내지 않고 다시 묻는다
        /// 코드가 잠기거나 만료되면 새 코드를 보낼지 묻는다
        /// </summary>
        private static async Task<OrgAcceptResp?> RunCodeFlowAsync(
            OrgInviteCalls api,
            string token,
            OrgInvitePreview preview,
            Func<string?, Task<OrgAcceptResp?>> submit)
        {
            string address = AddressText(preview.InvitedAddress);
            // note holds the line shown above the input box. It is set by a cooldown during
            // sending or by a wrong code.
            string? note = null;
            do
            {
                (bool sent, note) = await SendCodeAsync(api, token).ConfigureAwait(false);
                if (!sent)
                    return null;
                while (true)
                {
                    // The prompt gets IsCodeForm as its validator. Null means the user cancelled,
                    // which ends the flow.
                    string? code = AskCode(address, note);
                    if (code is null)
                        return null;
                    try
                    {
                        // A successful submit returns straight out of both loops. OrgApiException
                        // details other than wrong, locked or expired propagate to the caller.
                        return await submit(code).ConfigureAwait(false);
                    }
                    catch (OrgApiException ex) when (ex.Detail == ErrCodeWrong)
                    {
                        Log.Information("[조직초대] 코드 틀림 — 다시 묻는다 detail={Detail}", ex.Detail);
                        // No new code is sent after a wrong entry; the inner loop asks again with
                        // this note for the same mailed code.
                        note = AppCopy.L("wf.org.inviteCodeWrong");
                    }
                    catch (OrgApiException ex) when (ex.Detail is ErrCodeLocked or ErrCodeExpired)
                    {
                        Log.Information("[조직초대] 코드 못 씀 — 새 코드를 묻는다 detail={Detail}", ex.Detail);
                        // break leaves only the inner loop. The do-while condition then calls
                        // AskNewCode, and a yes sends a fresh code on the next pass.
                        break;
                    }
                }
            }
            while (AskNewCode());
            // Refusing a new code ends the flow with null.
            return null;
        }

        /// <summary>
        /// 코드를 보낸다 — 끝의 값은 입력 칸 위에 적을 말 자리다
        /// </summary>
        private static async Task<(bool Sent, string? Note)> SendCodeAsync(
            OrgInviteCalls api, string token)
        {
            string? note = null;
            try
            {
                await api.SendCode(token).ConfigureAwait(false);
            }
            catch (OrgApiException ex) when (ex.Detail == ErrCodeCooldown)
            {
                // A cooldown means a code was mailed recently, so the input box still opens, with
                // a note, instead of failing.
                Log.Information("[조직초대] 코드 방금 보냄 — 입력 칸으로 detail={Detail}", ex.Detail);
                note = AppCopy.L("wf.org.inviteCodeAlreadySent");
            }
            catch (OrgApiException ex) when (ex.Detail is ErrCodeDaily or ErrCodeSendFailed)
            {
                Log.Warning("[조직초대] 코드 못 보냄 detail={Detail}", ex.Detail);
                UserPrompt.Notify(
                    AppCopy.L("wf.org.inviteFailedTitle"),
                    ErrorText(ex),
                    AppCopy.L("common.ok"));
                // A daily limit or a send failure stops the flow. Other details are not caught
                // here and propagate out through RunCodeFlowAsync.
                return (false, null);
            }
            return (true, note);
        }

        private enum InviteAnswer { Cancel, Join, Decline }

        private static InviteAnswer AskMatched(OrgInvitePreview preview)
        {
            return AskAnswer(
                title: AppCopy.L("wf.org.inviteConfirmTitle"),
                message: AppCopy.L("wf.org.inviteConfirmMessage",
                    preview.OrgName ?? string.Empty,
                    AppCopy.L(RoleKey(preview.Role))),
                action: AppCopy.L("wf.org.inviteConfirmAction"));
        }

        private static InviteAnswer AskMismatch(OrgInvitePreview preview)
        {
            return AskAnswer(
                title: AppCopy.L("wf.org.inviteMismatchTitle"),
                message: AppCopy.L("wf.org.inviteMismatchMessage",
                    AddressText(preview.InvitedAddress),
                    preview.OrgName ?? string.Empty,
                    AppCopy.L(RoleKey(preview.Role))),
                action: AppCopy.L("wf.org.inviteCodeRequestAction"));
        }

        private static InviteAnswer AskAnswer(string title, string message, string action)
        {
            // The option order must match JoinIndex 0 and DeclineIndex 1; reordering this array
            // changes what each button does.
            PromptChoice[] options =
            [
                new(action, PromptRole.Prominent),
                new(AppCopy.L("wf.org.declineInvite"), PromptRole.Normal),
                new(AppCopy.L("common.cancel"), PromptRole.Cancel),
            ];
            // defaultIndex 0 makes the join or code-request action the default choice.
            int chosen = UiThread.Run(() => UserPrompt.Ask(title, message, options, defaultIndex: 0));
            return chosen switch
            {
                JoinIndex => InviteAnswer.Join,
                DeclineIndex => InviteAnswer.Decline,
                _ => InviteAnswer.Cancel,
            };
        }

        /// <summary>
        /// 거절은 돌이킬 수 없다 — 한 번 더 묻는다
        /// </summary>
        private static bool ConfirmDecline(OrgInvitePreview preview)
        {
            return UiThread.Run(() => IrreversibleConfirm.Ask(
                "org.invite.decline",
                AppCopy.L("wf.org.declineInviteTitle"),
                AppCopy.L("wf.org.declineInviteMessage", preview.OrgName ?? string.Empty),
                AppCopy.L("wf.org.declineInviteAction")));
        }

        // 보낸 코드가 안 통할 때 — 새 코드를 보낼지 묻는다
        private static bool AskNewCode()
        {
            return AskChoice(
                title: AppCopy.L("wf.org.inviteCodeDeadTitle"),
                message: AppCopy.L("wf.org.inviteCodeDeadMessage"),
                action: AppCopy.L("wf.org.inviteCodeNewAction"));
        }

        /// <summary>
        /// These strings are compared with OrgApiException.Detail in the catch filters and in
        /// ErrorText, so they must match that value exactly.
        /// </summary>
        private const string ErrCodeWrong = "invite_code_wrong";
        private const string ErrCodeLocked = "invite_code_locked";
        private const string ErrCodeExpired = "invite_code_expired";
        private const string ErrCodeCooldown = "invite_code_cooldown";
        private const string ErrCodeDaily = "invite_code_daily_limit";
        private const string ErrCodeSendFailed = "invite_code_send_failed";
        /// <summary>
        /// Positions of the join and decline buttons in the AskAnswer options array.
        /// </summary>
        private const int JoinIndex = 0;
        private const int DeclineIndex = 1;
        private const int CodeLength = 6;

        /// <summary>
        /// 6자리 숫자 입력 칸 — 취소하면 null
        /// </summary>
        private static string? AskCode(string address, string? note)
        {
            string message = AppCopy.L("wf.org.inviteCodeMessage", address);
            // After a wrong code, for example, the dialog shows the wrong-code note, a blank line,
            // then the address message.
            if (!string.IsNullOrEmpty(note))
                message = $"{note}\n\n{message}";
            string? raw = UiThread.Run(() => UserPrompt.AskText(
                title: AppCopy.L("wf.org.inviteCodeTitle"),
                message: message,
                field: new TextPromptField(
                    Prefill: string.Empty,
                    Placeholder: AppCopy.L("wf.org.inviteCodePlaceholder")),
                validate: IsCodeForm,
                invalidMessage: AppCopy.L("wf.org.inviteCodeFormat"),
                okLabel: AppCopy.L("common.confirm"),
                cancelLabel: AppCopy.L("common.cancel")));
            // Trimming matters because IsCodeForm accepts surrounding spaces: " 123456 " passes
            // validation and is submitted as "123456".
            return raw?.Trim();
        }

        /// <summary>
        /// 동작 하나와 취소 중에 고르게 한다 — 동작을 고르면 true
        /// </summary>
        private static bool AskChoice(string title, string message, string action)
        {
            PromptChoice[] options =
            [
                new(action, PromptRole.Prominent),
                new(AppCopy.L("common.cancel"), PromptRole.Cancel),
            ];
            int chosen = UiThread.Run(() => UserPrompt.Ask(title, message, options, defaultIndex: 0));
            // Any result other than the prominent button at index 0, including the cancel at index
            // 1, counts as no.
            return chosen == 0;
        }

        /// <summary>
        /// Null or unknown roles fall back to member; "viewer", for example, is shown with the
        /// member text.
        /// </summary>
        internal static string RoleKey(string? role) => role switch
        {
            "owner" => "wf.org.roleOwner",
            "admin" => "wf.org.roleAdmin",
            _ => "wf.org.roleMember",
        };

        /// <summary>
        /// 코드 입력 칸이 받아들이는 모양이다
        /// </summary>
        internal static bool IsCodeForm(string? text)
        {
            // "12345" fails on length and "12a456" fails the digit test. Only ASCII 0 to 9 pass,
            // so full-width digits are rejected even though char.IsDigit would accept them.
            string digits = (text ?? string.Empty).Trim();
            return digits.Length == CodeLength
                && digits.All(static ch => ch is >= '0' and <= '9');
        }

        private static string AddressText(string? masked)
        {
            // Whitespace-only input also falls back to the generic address text.
            return string.IsNullOrWhiteSpace(masked)
                ? AppCopy.L("wf.org.inviteCodeFallbackAddress")
                : masked;
        }

        /// <summary>
        /// Detail codes are matched first, and the status code is consulted only when the detail is
        /// null or unknown. A 404 carrying "already_in_org", for example, still shows the
        /// already-in-org text.
        /// </summary>
        internal static string ErrorText(OrgApiException ex) => ex.Detail switch
        {
            "already_in_org" => AppCopy.L("wf.org.alreadyInOrg"),
            "invite_email_mismatch" => AppCopy.L("wf.org.inviteEmailMismatch"),
            ErrCodeDaily => AppCopy.L("wf.org.inviteCodeDailyLimit"),
            ErrCodeSendFailed => AppCopy.L("wf.org.inviteCodeSendFailed"),
            ErrCodeWrong => AppCopy.L("wf.org.inviteCodeWrong"),
            ErrCodeLocked or ErrCodeExpired => AppCopy.L("wf.org.inviteCodeDeadMessage"),
            _ => ex.StatusCode switch
            {
                410 => AppCopy.L("wf.org.inviteExpired"),
                404 => AppCopy.L("wf.org.inviteInvalid"),
                409 => AppCopy.L("wf.org.inviteAlreadyUsed"),
                401 => AppCopy.L("wf.org.errorNoSession"),
                _ => AppCopy.L("wf.org.errorGeneric"),
            },
        };
    }
}
