/*
 * Decides whether a workflow's start node should fire for one received mail and, through the out
 * overload, says in a readable sentence why it did not. Sent mail is rejected first, then the
 * first trigger-category node is chosen, and a trigger attached to a compose-mail node is held
 * back. The rest is dispatched by trigger type to an address, organization or AI-category check.
 * Address and organization matches can still be vetoed by a failed sender-authentication verdict.
 * Reason text is built through SafeReason, so a formatting exception cannot change the boolean
 * result.
 */
using Lanrera.Windows.Imap;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 이벤트 트리거 매칭 헬퍼.
/// </summary>
public static class TriggerMatcher
{
    /// <summary>
    /// 사유 없이 트리거 매칭 여부만 돌려준다.
    /// </summary>
    public static bool Matches(
        WorkflowDefinition workflow,
        EmailEntitySnapshot email,
        Func<IReadOnlyList<string>, ISet<string>>? orgMemberLookup = null,
        Func<IReadOnlyList<string>, string, bool>? orgDomainLookup = null,
        IReadOnlyList<WorkflowNodeType>? nextNodeTypes = null)
    {
        // The reason is still built and then discarded, so this overload costs the same as the
        // diagnostic one.
        return Matches(workflow, email, out _, orgMemberLookup, orgDomainLookup, nextNodeTypes);
    }

    /// <summary>
    /// 시작 노드가 메일에 반응하지 않은 이유를 사람이 읽을 문장으로 돌려준다.
    /// </summary>
    public static bool Matches(
        WorkflowDefinition workflow,
        EmailEntitySnapshot email,
        out string reason,
        Func<IReadOnlyList<string>, ISet<string>>? orgMemberLookup = null,
        Func<IReadOnlyList<string>, string, bool>? orgDomainLookup = null,
        IReadOnlyList<WorkflowNodeType>? nextNodeTypes = null)
    {
        reason = string.Empty;

        // 보낸 메일은 시작 조건 대상에서 제외한다.
        if (email.IsOutgoing)
        {
            reason = "보낸 메일(IsOutgoing)은 시작 조건 대상이 아님";
            return false;
        }

        // Only the first trigger-category node in Nodes order is considered; any later trigger
        // nodes are ignored.
        var triggerNode = workflow.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
        if (triggerNode == null)
        {
            reason = SafeReason(() => $"시작(트리거) 노드 없음 · 노드 {workflow.Nodes.Count}개");
            return false;
        }

        // 메일 작성 노드에 붙은 시작 노드는 받은 메일로 발화하지 않는다.
        if (triggerNode.IsParasiticTrigger)
        {
            // A parasitic trigger with no host id, or whose host is not a compose-mail node, falls
            // through to normal type matching.
            var lockedHostId = triggerNode.AttachedToNodeId;
            if (lockedHostId != null)
            {
                var lockedHost = workflow.Nodes.FirstOrDefault(n => n.Id == lockedHostId);
                if (lockedHost?.NodeType == WorkflowNodeType.ActionComposeMail)
                {
                    reason = $"메일 작성 노드({lockedHostId})에 붙은 시작 노드 — 받은 메일로는 발화하지 않음(작성 시작 훅 구현중 잠금)";
                    return false; // 잠금: 외부 신호(받은 메일) 경유 금지
                }
            }
        }

        _ = TriggerScopeResolveTool.Resolve(
            triggerNode.NodeType,
            nextNodeTypes ?? Array.Empty<WorkflowNodeType>());

        switch (triggerNode.NodeType)
        {
            case WorkflowNodeType.TriggerEmailAddress:
                // Both the sender address and the receiving account are passed, so a target list
                // can match either side of the mail.
                if (EmailAddressMatchTool.Matches(triggerNode.Config.TargetEmails, email.Email, email.AccountEmail))
                {
                    // 주소가 맞아도 발신 인증 실패 메일은 건너뛴다.
                    return !SenderForged(email, out reason);
                }
                reason = SafeReason(() => DescribeEmailAddressMismatch(triggerNode.Config.TargetEmails, email));
                return false;
            case WorkflowNodeType.TriggerOrganization:
                // On failure, the out reason names the blocking step: no organization configured,
                // no sender, zero members without a domain match, or sender not among the members.
                if (!MatchesOrganization(triggerNode.Config, email, orgMemberLookup, orgDomainLookup, out reason))
                {
                    return false; // reason = 어느 단계에서 막혔는지(조직·멤버 0명·발신 없음 구분)
                }
                // SenderForged resets reason to empty when it does not veto, so a true result
                // always comes back with an empty reason.
                return !SenderForged(email, out reason);
            // trigger_ai_inbox: 메일 action 값이 설정한 AI 분류와 맞으면 열림.
            case WorkflowNodeType.TriggerAIInbox:
                // Unlike the address and organization cases, an AI-category match skips the
                // sender-authentication check.
                if (MatchesAIInbox(triggerNode.Config, email))
                {
                    return true;
                }
                reason = SafeReason(() =>
                {
                    // These are the same two config fields MatchesAIInbox resolves, so the message
                    // lists exactly what was compared. Categories are clipped to 30 characters and
                    // the action to 80.
                    var categories = TriggerConfigResolveTool.ResolveList(
                        triggerNode.Config.AiInboxCategories,
                        triggerNode.Config.AiInboxCategory);
                    return $"AI 분류 [{string.Join(", ", categories.Select(c => WorkflowRunTrace.Clip(c, 30)))}]"
                        + $" 가 메일 action「{WorkflowRunTrace.Clip(email.Action, 80)}」 과 안 맞음";
                });
                return false;
            default:
                // Any trigger type not handled above is treated as one that does not start from
                // mail.
                reason = SafeReason(() => "메일로 시작하지 않는 시작 노드(" + triggerNode.NodeType.RawValue() + ")");
                return false;
        }
    }

    /// <summary>진단용 사유 빌더 — 사유 계산 실패가 판정 결과를 건드리지 않도록 격리한다.</summary>
    private static string SafeReason(Func<string> build)
    {
        // Every exception is swallowed and reduced to its type name, so building a reason never
        // throws into the matching path.
        try { return build(); }
        catch (Exception ex) { return "(사유 계산 실패: " + ex.GetType().Name + ")"; }
    }

    /// <summary>email_address 대조 실패 사유 — 대상 주소 목록·보낸이·받는 계정을 마스킹해 펼쳐 보여 준다.</summary>
    private static string DescribeEmailAddressMismatch(IReadOnlyList<string>? targets, EmailEntitySnapshot email)
    {
        // Addresses are masked before they are included; a null address is shown as a placeholder.
        var sender = WorkflowRunTrace.MaskEmails(email.Email?.Trim() ?? "(없음)");
        var account = WorkflowRunTrace.MaskEmails(email.AccountEmail?.Trim() ?? "(없음)");
        if (targets == null || targets.Count <= 0)
        {
            return $"대상 주소가 비어 있음(TargetEmails={(targets == null ? "null" : "[]")}) · 보낸이={sender} 받는 계정={account}";
        }

        // At most 10 targets are listed. With 13 targets, the first 10 are shown followed by " …
        // 3개 더".
        var list = string.Join(", ", targets.Take(10).Select(t => WorkflowRunTrace.MaskEmails(t.Trim())));
        var rest = targets.Count > 10 ? $" … {targets.Count - 10}개 더" : string.Empty;
        return $"대상 주소 {targets.Count}개 [{list}{rest}] 에 보낸이={sender} · 받는 계정={account} 둘 다 없음";
    }

    /// <summary>
    /// 발신 인증 실패 판정 — SenderAuthResults 의 결과가 Fail 일 때만 트리거를 건너뛴다.
    /// 결과가 없으면 통과시킨다.
    /// </summary>
    private static bool SenderForged(EmailEntitySnapshot email, out string reason)
    {
        reason = string.Empty;
        // Only a Fail verdict looked up by RfcMessageId vetoes the trigger; any other verdict,
        // including none, lets it fire.
        if (SenderAuthResults.For(email.RfcMessageId) != SenderAuthVerdict.Fail)
        {
            return false;
        }
        reason = "발신 인증 실패(위조 가능) — 보낸 사람 조건 트리거를 건너뜀";
        Serilog.Log.Information("[TriggerMatcher] 발신 인증 실패 메일 — 보낸 사람 조건 트리거 건너뜀 mail={Mail} from={From}",
            ViewModels.LogPrivacy.MailTag(email.Id), ViewModels.LogPrivacy.MaskEmails(email.Email ?? "-"));
        return true;
    }

    /// <summary>
    /// 조직 트리거 대조 — 조직 멤버 이메일을 먼저 대조하고, 멤버가 없으면 보낸 도메인을 조직명 대조 훅으로 판단한다.
    /// 조회 훅이 없거나 결과가 비면 빈 집합으로 본다.
    /// </summary>
    private static bool MatchesOrganization(
        WorkflowNodeConfig config,
        EmailEntitySnapshot email,
        Func<IReadOnlyList<string>, ISet<string>>? orgMemberLookup,
        Func<IReadOnlyList<string>, string, bool>? orgDomainLookup,
        out string reason)
    {
        reason = string.Empty;
        // Organization ids come from the list field combined with the single-id field.
        var orgIds = TriggerConfigResolveTool.ResolveList(config.TargetOrganizationIds, config.TargetOrganizationId);
        if (orgIds.Count == 0)
        {
            reason = "대상 조직이 설정되지 않음(TargetOrganizationIds · TargetOrganizationId 비어 있음)";
            return false;
        }

        var orgText = SafeReason(() => string.Join(", ", orgIds));
        // The address is lowercased and trimmed first, so a whitespace-only sender is rejected as
        // missing.
        var senderEmail = email.Email?.ToLowerInvariant().Trim();
        if (string.IsNullOrEmpty(senderEmail))
        {
            reason = "보낸이 주소 없음 · 대상 조직 [" + orgText + "]";
            return false;
        }

        // A missing hook or a null result becomes an empty set, which routes the check to the
        // domain fallback below.
        var orgMemberEmails = orgMemberLookup?.Invoke(orgIds) ?? new HashSet<string>();
        if (TriggerOrganizationMatchTool.MatchesMemberEmail(orgMemberEmails, senderEmail))
        {
            return true;
        }

        // 멤버 이메일이 없는 조직 — 보낸 도메인과 조직명 대조로 판단한다.
        if (orgMemberEmails.Count == 0)
        {
            var domain = email.SenderDomain?.ToLowerInvariant() ?? string.Empty;
            // Comparing with true treats a missing domain hook the same as a non-matching domain.
            var ok = orgDomainLookup?.Invoke(orgIds, domain) == true;
            if (!ok)
            {
                // The message separates a missing hook from a real domain mismatch, which helps
                // tell a wiring problem from a configuration problem.
                reason = SafeReason(() => orgDomainLookup == null
                    ? "대상 조직 [" + orgText + "] 멤버 0명 · 조직명 대조 훅 없음(조직 조회 미배선 또는 실패) · 보낸이=" + WorkflowRunTrace.MaskEmails(senderEmail)
                    : $"대상 조직 [{orgText}] 멤버 0명 · 보낸 도메인 '{domain}' 이(가) 조직명과 안 맞음 · 보낸이={WorkflowRunTrace.MaskEmails(senderEmail)}");
            }
            return ok;
        }
        // The domain fallback is used only when the member set is empty. With three known members,
        // a sender outside them fails here even if their domain would match the organization name.
        reason = SafeReason(() => $"보낸이={WorkflowRunTrace.MaskEmails(senderEmail)} 이(가) 대상 조직 [{orgText}] 멤버 {orgMemberEmails.Count}명에 없음");
        return false;
    }

    private static bool MatchesAIInbox(WorkflowNodeConfig config, EmailEntitySnapshot email)
    {
        return AIInboxCategoryMatchTool.Matches(
            TriggerConfigResolveTool.ResolveList(config.AiInboxCategories, config.AiInboxCategory),
            null,
            email.Action);
    }
}
