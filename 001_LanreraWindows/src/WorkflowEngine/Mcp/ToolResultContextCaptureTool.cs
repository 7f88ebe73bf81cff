using Serilog;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 도구 실행 직후, McpConversationContext 의 "현재 대상" 슬롯을 갱신한다.
/// 이후 tool call (좋아/이거 보내줘 등) 이 인자 없이 호출되어도 context override 가 자동으로 채운다.
/// 초보자는 이 순서를 따라 읽으면 된다:
/// 1) ctx.WorkflowId 와 세션 WorkflowId 는 항상 같은 값으로 묶인다.
/// 2) compose_with_ai 로 본문을 미리보기한 순간 PendingComposeForConfirmation 에 저장한다.
/// 3) 그 다음 사용자가 "좋아" 를 치면 one-shot 승인 게이트가 풀리고 send_email 이 실행된다.
/// 4) send_email 이 성공하면 해당 초안 링크는 전송 완료되었으므로 DraftId 를 비워 stale 재사용을 막는다.
/// </summary>
public static class ToolResultContextCaptureTool
{
    /// <summary>
    /// Runs right after each tool call; on success it advances the "current target" slots, and on
    /// failure it touches only the draft handle.
    /// </summary>
    public static void Capture(
        string toolName,
        IReadOnlyDictionary<string, object?> args,
        McpToolResult result,
        McpConversationSession session,
        McpConversationContext ctx)
    {
        // 실패한 도구는 상태를 진행하지 않는다. 단, 초안 핸들이 만료/유실됐다는 신호 뿐은
        // 즉시 해제한다 — 그대로 두면 다음 턴의 개입 게이트가 오래된 핸들 id 로 또 호출해 같은 실패가 반복된다.
        if (result.Success == false)
        {
            // result.Data may be absent or not a dictionary on failure; failed is then null and
            // the draftMissing check reads as not true.
            var failed = McpParams.AsDict(result.Data);
            if (McpParams.AsBool(failed?.GetValueOrDefault("draftMissing"))
                    == true)
            {
                // 키는 requested 인데(Tools.cs) 태그가 확인한 핸들을 찍고 있었다 — 쏘지 않은 핸들 id.
                Log.Warning("[#2181] 초안 핸들 해제 — 도구가 draftMissing 을 보고했다 ({Tool}) 요청={Requested}",
                    toolName, LogPrivacy.MailTag(McpParams.AsString(failed?.GetValueOrDefault("requestedDraftId"))));
                // Handle and account are cleared together so a later draft edit or send never
                // pairs a stale handle with a live account.
                ctx.DraftId = null;
                ctx.DraftAccount = null;
            }
            // Every other failure leaves all slots as they were, so one failed call never erases
            // the previous target.
            return;
        }

        var data = McpParams.AsDict(result.Data);

        // Checked ahead of the switch so node ids pile up in AgentAddedNodeIds until
        // finalize_workflow or delete_workflow clears them.
        if (toolName == "add_workflow_node")
        {
            var id = McpParams.AsString(data?.GetValueOrDefault("node_id"));
            // An empty or missing node_id adds nothing to the set.
            if (!string.IsNullOrEmpty(id))
            {
                session.AgentAddedNodeIds.Add(id!);
            }
        }

        switch (toolName)
        {
            case "create_workflow_skeleton":
            {
                var id = McpParams.AsString(data?.GetValueOrDefault("id"));
                // Without an id the whole capture is skipped, so a skeleton result with no id
                // changes neither context nor session.
                if (string.IsNullOrEmpty(id))
                    break;
                ctx.WorkflowId = id;
                ctx.WorkflowName = McpParams.AsString(data?.GetValueOrDefault("name"));
                // Session and context are written from the same values, which keeps the two
                // WorkflowId slots in step.
                session.WorkflowId = ctx.WorkflowId;
                session.WorkflowName = ctx.WorkflowName;
                // "이어서 추가" (25-118): skeleton 으로 만든 워크플로우는 추가 단계(add_workflow_node)로 덧붙일 후보가 된다.
                // 확정(finalize_workflow)되거나 삭제(delete_workflow)되기 전까지 유지된다.
                session.PendingSkeletonId = id;
                // UTC time, so the pending skeleton's age does not depend on the local time zone.
                session.PendingSkeletonSetAt = DateTime.UtcNow;
                break;
            }

            case "finalize_workflow":
                // 이번 턴에 만든 워크플로우가 확정(finalize)되면 pending 해제.
                if (session.PendingSkeletonId != null)
                {
                    session.PendingSkeletonId = null;
                    session.PendingSkeletonSetAt = null;
                }
                // Clearing happens even when no skeleton was pending, for instance when an
                // existing workflow is finalized.
                session.AgentAddedNodeIds.Clear();   // 확정 → 빌드 리마인더 해제
                break;

            case "delete_workflow":
            {
                // 사용자가 "그 워크플로우 삭제" 하면 "이어서 추가" 대상에서도 제외한다.
                var deletedId =
                    McpParams.AsString(McpParams.GetValueOrDefault(args, "workflow_id"))
                    ?? McpParams.AsString(McpParams.GetValueOrDefault(args, "workflowId"));
                var pending = session.PendingSkeletonId;
                // Only a delete of that exact pending id drops the pending skeleton; deleting some
                // other workflow keeps it.
                if (pending != null && deletedId == pending)
                {
                    session.PendingSkeletonId = null;
                    session.PendingSkeletonSetAt = null;
                }
                session.AgentAddedNodeIds.Clear();   // 삭제 → 빌드 리마인더 해제
                break;
            }

            case "create_data_sheet":
            {
                var id = McpParams.AsString(data?.GetValueOrDefault("sheet_id"));
                if (string.IsNullOrEmpty(id))
                    break;
                ctx.SheetId = id;
                break;
            }

            case "create_document":
            {
                var id = McpParams.AsString(data?.GetValueOrDefault("document_id"));
                if (string.IsNullOrEmpty(id))
                    break;
                ctx.DocumentId = id;
                break;
            }

            case "create_organization":
            {
                var id = McpParams.AsString(data?.GetValueOrDefault("id"));
                if (string.IsNullOrEmpty(id))
                    break;
                ctx.OrganizationId = id;
                break;
            }

            case "get_contact_details":
            {
                // 조회에 성공했다는 사실 자체가 존재 확인이다 — 이메일은 요청 인자에서 얻어도 된다.
                var email = McpParams.AsString(McpParams.GetValueOrDefault(args, "email"));
                if (string.IsNullOrEmpty(email))
                    break;
                ctx.ContactEmail = email;
                break;
            }

            case "search_contacts":
            {
                // 딱 한 명일 때만 — 결과 여럿을 "현재 대상" 으로 쓰면 뺀 사람이 딸려온다.
                var count = McpParams.AsInt(data?.GetValueOrDefault("count")) ?? 0;
                if (count == 1)
                {
                    var first = McpParams.AsDictArray(data?.GetValueOrDefault("contacts"))
                        ?.FirstOrDefault();
                    var email = McpParams.AsString(first?.GetValueOrDefault("email"));
                    // With count 1 but no email on the first entry, the previous contact stays.
                    if (string.IsNullOrEmpty(email))
                        break;
                    ctx.ContactEmail = email;
                }
                else if (count > 1)
                {
                    // 여럿이면 이전 대상을 비워 상관없는 연락처 갱신 덮어쓰기를 막는다
                    ctx.ContactEmail = null;
                }
                break;
            }

            case "search_emails":
            {
                // Same rule as contacts: one result sets the target, several clear it, and zero
                // leaves it alone.
                var count = McpParams.AsInt(data?.GetValueOrDefault("count")) ?? 0;
                if (count == 1)
                {
                    var first = McpParams.AsDictArray(data?.GetValueOrDefault("results"))?.FirstOrDefault();
                    // 이메일 id 와 스레드 핸들을 따로 챙긴다.
                    var id = McpParams.AsString(first?.GetValueOrDefault("id"));
                    if (string.IsNullOrEmpty(id))
                        break;
                    ctx.EmailId = id;
                    var threadId = McpParams.AsInt(first?.GetValueOrDefault("threadID"));
                    // A thread id of 0 or null never overwrites a thread id captured earlier.
                    if (threadId is not null and not 0) ctx.ThreadId = threadId;
                    var account = McpParams.AsString(first?.GetValueOrDefault("account"));
                    // With no account, EmailId and ThreadId are still updated and ThreadAccount
                    // is cleared, so the thread is never paired with another message's account.
                    if (string.IsNullOrEmpty(account)) { ctx.ThreadAccount = null; break; }
                    ctx.ThreadAccount = account;
                }
                else if (count > 1)
                {
                    // 여럿이면 이전 대상을 비워 다른 메일에 대한 이동/삭제 의도 덮어쓰기를 막는다
                    ctx.EmailId = null;
                }
                break;
            }

            case "get_email_by_id":
            {
                var emails = McpParams.AsDictArray(data?.GetValueOrDefault("emails"));
                // Anything other than exactly one email changes nothing, not even a clear.
                if (emails is null || emails.Count != 1)
                    break;
                var first = emails[0];
                var id = McpParams.AsString(first.GetValueOrDefault("id"));
                if (!string.IsNullOrEmpty(id))
                    ctx.EmailId = id;
                var threadId = McpParams.AsInt(first.GetValueOrDefault("threadID"));
                if (threadId is not null and not 0) ctx.ThreadId = threadId;
                // This result uses the key accountEmail, while search_emails uses account.
                var account = McpParams.AsString(first.GetValueOrDefault("accountEmail"));
                if (string.IsNullOrEmpty(account))
                    break;
                ctx.ThreadAccount = account;
                break;
            }

            case "get_thread_history":
            {
                // 요청 인자의 스레드 핸들을 승격시킨다 (C2-3). 뒤의 send_email 은 ThreadId+ThreadAccount 가 같이 있어야
                // 같은 메일 묶음 안에서 회신하고, 그렇지 않으면 그 계정 새 대화로 보낸다.
                var threadId = McpParams.AsInt(McpParams.GetValueOrDefault(args, "threadID"));
                if (threadId is not null and not 0)
                    ctx.ThreadId = threadId;
                var account = McpParams.AsString(McpParams.GetValueOrDefault(args, "account"));
                if (string.IsNullOrEmpty(account))
                    break;
                ctx.ThreadAccount = account;
                break;
            }

            case "compose_with_ai":
            {
                // LLM 본문 생성 결과는 확인 대기용으로 별도 컨텍스트에 저장한다.
                var composed = McpParams.AsString(data?.GetValueOrDefault("composedBody"));
                if (string.IsNullOrEmpty(composed))
                    break;
                // Only a non-empty body replaces the pending preview; an empty compose keeps the
                // previous one.
                ctx.PendingComposeForConfirmation = composed;
                break;
            }

            case "draft_email":
            {
                // 새로 만든 초안 핸들 + 그 작성 계정. 이번 턴의 send_email 과 다음 턴의
                // "내용 수정해줘" 가 이 한 쌍을 같이 쓴다. 한쪽만 있으면 갱신하지 않는다 — 계정만 남으면 다른
                // 초안을 엉뚱하게 붙잡고, 핸들만 남으면 첨부·SMTP 계정을 잃는다.
                var draftId = McpParams.AsString(data?.GetValueOrDefault("draftId"));
                var account = McpParams.AsString(data?.GetValueOrDefault("accountEmail"));
                if (string.IsNullOrEmpty(draftId) || string.IsNullOrEmpty(account))
                    break;
                ctx.DraftId = draftId;
                ctx.DraftAccount = account;
                break;
            }

            case "send_email":
            {
                var fromDraft = McpParams.AsString(data?.GetValueOrDefault("fromDraft"));
                // The draft slots are cleared only when the sent draft is the one currently held;
                // sending some other draft leaves the handle in place.
                if (!string.IsNullOrEmpty(fromDraft) && ctx.DraftId == fromDraft)
                {
                    ctx.DraftId = null;
                    ctx.DraftAccount = null;
                }
                break;
            }
        }
    }
}
