/*
 * Builds the read-only preview of what a workflow node hands to the next node: a localized
 * output-type caption plus rows of (icon name, localized field label). Describe is the single
 * entry point that pairs OutputTypeCapsule with OutputFields into an OutputSectionSpec. Most node
 * types map to fixed rows, but mail-classify and data-sheet nodes also read the node's config or
 * resolved role, so their preview changes with settings. Nothing is cached or shared: every call
 * builds new arrays and looks up each label through WorkflowLocalizer again.
 */
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

// ─────────────────────────────────────────────────────────────
//  모듈 캔버스 Output 영역 — 이 모듈 자신의 노드가 다음 노드에
//  전달하는 결과를 미리 나타낸 "예고편(read-only)".
//  행 표기는 "아이콘 + 필드 이름".
// ─────────────────────────────────────────────────────────────
internal static class ModuleOutputSpec
{
    /// <summary>
    /// 출력 타입 캡슐 텍스트 — 노드가 내보내는 결과(메일/파일/일정 등) 종류를 보여준다.
    /// </summary>
    public static string OutputTypeCapsule(WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.ActionComposeMail => WorkflowLocalizer.L("wf.actionOutputType.mail"),
        WorkflowNodeType.ActionAttachment => WorkflowLocalizer.L("wf.actionOutputType.file"),
        WorkflowNodeType.ActionFile => WorkflowLocalizer.L("wf.actionOutputType.file"),
        WorkflowNodeType.ActionMailEdit or WorkflowNodeType.ActionMailClassify => WorkflowLocalizer.L("wf.actionOutputType.mail"),
        WorkflowNodeType.ActionCalendar or WorkflowNodeType.ActionCalendarPropose => WorkflowLocalizer.L("wf.actionOutputType.calendar"),
        WorkflowNodeType.ActionAPIRequest => WorkflowLocalizer.L("wf.actionOutputType.response"),
        WorkflowNodeType.ActionRecipientSuggestion => WorkflowLocalizer.L("wf.actionOutputType.contact"),
        WorkflowNodeType.ActionDocument => WorkflowLocalizer.L("wf.actionOutputType.document"),
        WorkflowNodeType.ActionWebCrawl => WorkflowLocalizer.L("wf.actionOutputType.web"),
        WorkflowNodeType.ActionMailQuery => WorkflowLocalizer.L("wf.actionOutputType.mail"),
        WorkflowNodeType.ActionMailAggregate => WorkflowLocalizer.L("wf.actionOutputType.data"),
        WorkflowNodeType.ActionBulkMail => WorkflowLocalizer.L("wf.actionOutputType.mail"),
        WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionLoopDataSheet
            or WorkflowNodeType.ActionBindingDataSheet => WorkflowLocalizer.L("wf.actionOutputType.sheet"),
        WorkflowNodeType.ActionMailSummary => WorkflowLocalizer.L("wf.module.action.outputType.signal"),
        WorkflowNodeType.ActionAlarm => WorkflowLocalizer.L("wf.module.action.outputType.alarm"),
        _ => WorkflowLocalizer.L("wf.actionOutputType.data"),
    };

    // MailSummary 가 내보내는 신호 목록(요약/수신일/일정/첨부/회신 요청/할 일/수신자 힌트/개체).
    private static IReadOnlyList<(string Icon, string Tag)> MailSummarySignalTags => new (string, string)[]
    {
        ("doc.text", WorkflowLocalizer.L("wf.module.action.signal.summary.name")),
        ("calendar", WorkflowLocalizer.L("wf.module.action.signal.receivedDate.name")),
        ("calendar.badge.clock", WorkflowLocalizer.L("wf.module.action.signal.schedules.name")),
        ("paperclip", WorkflowLocalizer.L("wf.module.action.signal.attachments.name")),
        ("arrowshape.turn.up.left", WorkflowLocalizer.L("wf.module.action.signal.replyRequests.name")),
        ("checklist", WorkflowLocalizer.L("wf.module.action.signal.actionItems.name")),
        ("person.badge.plus", WorkflowLocalizer.L("wf.module.action.signal.recipientHints.name")),
        ("tag", WorkflowLocalizer.L("wf.module.action.signal.entities.name")),
    };

    /// <summary>
    /// 이 모듈 자신의 노드가 내보내는 출력 필드(아이콘, 이름) 목록.
    /// </summary>
    public static IReadOnlyList<(string Icon, string Tag)> OutputFields(WorkflowNode node)
    {
        // Local shorthand for the localizer. Labels are resolved on every call and never stored
        // here, so each preview reflects whatever WorkflowLocalizer returns at that moment.
        var L = (string k) => WorkflowLocalizer.L(k);
        // Keep these cases in step with OutputTypeCapsule. For example, ActionMailEdit is
        // captioned as mail there and shows body and mail rows here. Any type added to one switch
        // but not the other falls into that switch's default instead.
        switch (node.NodeType)
        {
            // ── 기능 모듈 ──
            case WorkflowNodeType.ActionComposeMail:
                // Array order is display order. The first row names the node's main product and
                // later rows name its parts.
                return new[]
                {
                    ("envelope", L("wf.actionOutputField.mail")),
                    ("text.justify.left", L("wf.actionOutputField.subject")), ("person", L("wf.actionOutputField.recipient")), ("doc.text", L("wf.actionOutputField.body")),
                };

            case WorkflowNodeType.ActionAttachment:
                // This is the same file caption as ActionFile, but the rows describe a set of
                // files (path, count, name, size) rather than one file.
                return new[]
                {
                    ("folder", L("wf.actionOutputField.filePath")),
                    ("number", L("wf.actionOutputField.fileCount")), ("doc", L("wf.actionOutputField.fileName")),
                    ("scalemass", L("wf.actionOutputField.fileSize")),
                };

            case WorkflowNodeType.ActionFile:
                return new[]
                {
                    ("doc", L("wf.actionOutputField.file")), ("link", L("wf.actionOutputField.path")),
                    ("checkmark", L("wf.actionOutputField.status")),
                };

            case WorkflowNodeType.ActionMailEdit:
                // There are only two rows, body and mail. No status row is shown, unlike the
                // classify case below.
                return new[]
                {
                    ("doc.text", L("wf.actionOutputField.body")), ("envelope", L("wf.actionOutputField.mail")),
                };

            case WorkflowNodeType.ActionMailClassify:
            {
                // 이름이 있는 라벨이 하나도 없으면 메일 + 상태만, 있으면 선택한 라벨도 출력한다.
                var ml = node.Config.MailEditLabels;
                // This check passes when the label list is null or every entry is null or has a
                // blank name. For example, [null, {Name:"  "}] gives the two-row form, while
                // [{Name:"VIP"}] gives three rows. The third row is a single labels row however
                // many labels are named.
                if (ml is null || !ml.Any(l => !string.IsNullOrWhiteSpace(l?.Name)))
                    return new[]
                    {
                        ("envelope", L("wf.actionOutputField.mail")),
                        ("checkmark.circle", L("wf.actionOutputField.status")),
                    };
                return new[]
                {
                    ("envelope", L("wf.actionOutputField.mail")),
                    ("checkmark.circle", L("wf.actionOutputField.status")),
                    ("tag", L("wf.mailEditOutput.labels")),
                };
            }

            case WorkflowNodeType.ActionCalendar:
            case WorkflowNodeType.ActionCalendarPropose:
                // Both calendar types share these event, time and location rows, just as they
                // share one caption.
                return new[]
                {
                    ("calendar", L("wf.actionOutputField.event")),
                    ("clock", L("wf.actionOutputField.time")), ("pin", L("wf.actionOutputField.location")),
                };

            case WorkflowNodeType.ActionAPIRequest:
                // The response row comes first, followed by its parts. The status row uses the
                // number icon here, not the checkmark used by the file and crawl nodes.
                return new[]
                {
                    ("arrow.right", L("wf.actionOutputField.response")),
                    ("number", L("wf.actionOutputField.status")), ("list.bullet", L("wf.actionOutputField.header")),
                    ("doc.text", L("wf.actionOutputField.body")),
                };

            case WorkflowNodeType.ActionRecipientSuggestion:
                // The recipient, email and score rows describe the suggested contact. This matches
                // the contact caption.
                return new[]
                {
                    ("person", L("wf.actionOutputField.recipient")),
                    ("envelope", L("wf.actionOutputField.email")),
                    ("star", L("wf.actionOutputField.score")),
                };

            case WorkflowNodeType.ActionDocument:
                // The document node and the web-crawl node share the document and title labels,
                // but their icons and extra rows differ (type and content here, url and status
                // there).
                return new[]
                {
                    ("doc.text", L("wf.actionOutputField.document")), ("textformat", L("wf.actionOutputField.title")),
                    ("tag", L("wf.actionOutputField.type")),
                    ("doc.richtext.fill", L("wf.actionOutputField.content")),
                };

            case WorkflowNodeType.ActionWebCrawl:
                return new[]
                {
                    ("doc.richtext.fill", L("wf.actionOutputField.document")),
                    ("textformat", L("wf.actionOutputField.title")),
                    ("link", L("wf.actionOutputField.url")), ("checkmark", L("wf.actionOutputField.status")),
                };

            case WorkflowNodeType.ActionMailQuery:
                // Mail query is captioned as mail. Its rows still lead with content and end with a
                // row count.
                return new[]
                {
                    ("doc.text", L("wf.actionOutputField.content")),
                    ("envelope", L("wf.actionOutputField.mail")), ("number", L("wf.actionOutputField.rowCount")),
                };

            case WorkflowNodeType.ActionMailAggregate:
                // The table, stats, row count and data rows go with the generic data caption that
                // OutputTypeCapsule gives this type.
                return new[]
                {
                    ("tablecells", L("wf.actionOutputField.table")),
                    ("chart.bar.fill", L("wf.actionOutputField.stats")),
                    ("number", L("wf.actionOutputField.rowCount")), ("list.bullet", L("wf.actionOutputField.data")),
                };

            case WorkflowNodeType.ActionMailSummary:
                // The property getter builds a new eight-entry array on each access, so its labels
                // are localized fresh, like the other cases. Note that its caption key uses the
                // wf.module.action prefix rather than wf.actionOutputType.
                return MailSummarySignalTags;

            case WorkflowNodeType.ActionAlarm:
                // The alarm rows use the same wf.module.action key family as the alarm caption.
                return new[]
                {
                    ("bell.badge", L("wf.module.action.outputField.alarm")),
                    ("textformat", L("wf.module.action.outputField.title")),
                };

            case WorkflowNodeType.ActionBulkMail:
                // A single sent row is returned. Bulk mail exposes no other fields to later nodes
                // in this preview.
                return new[]
                {
                    ("paperplane.fill", L("wf.actionOutputField.sent")),
                };

            // ── 데이터 시트 모듈(액션) ──
            case WorkflowNodeType.ActionDataSheet:
            case WorkflowNodeType.ActionLoopDataSheet:
            // The three data-sheet types share one branch. Their rows depend only on the resolved
            // role and configured mode, not on which of the three types the node is.
            case WorkflowNodeType.ActionBindingDataSheet:
            {
                // Loop = 행/데이터/열/상태, Reader = 데이터/행 수/열/상태, 그 외 = 결과/필드 수/행 ID/상태.
                var role = node.ResolvedDataSheetRole.GetValueOrDefault();
                // A null role takes the enum's default value, and a missing mode counts as Read.
                // This way an unconfigured sheet node still previews as a reader.
                var mode = node.Config.DataSheetMode ?? DataSheetMode.Read;
                // The role check runs before the mode check, so a Loop node shows loop rows
                // whatever mode is configured.
                if (role == DataSheetNodeRole.Loop)
                    return new[]
                    {
                        ("number", L("wf.actionOutputField.row")), ("tablecells", L("wf.actionOutputField.data")),
                        ("list.bullet", L("wf.actionOutputField.column")),
                        ("checkmark", L("wf.actionOutputField.status")),
                    };
                // A non-loop node whose mode is Read, or whose mode is unset, lists data, row
                // count, column and status.
                if (mode == DataSheetMode.Read)
                    return new[]
                    {
                        ("tablecells", L("wf.actionOutputField.data")), ("number", L("wf.actionOutputField.rowCount")),
                        ("list.bullet", L("wf.actionOutputField.column")),
                        ("checkmark", L("wf.actionOutputField.status")),
                    };
                // Every other mode lands here. Such a node reports a result, a field count, a row
                // id and a status with a filled-circle icon.
                return new[]
                {
                    ("checkmark", L("wf.actionOutputField.result")),
                    ("number", L("wf.actionOutputField.fieldCount")), ("tag", L("wf.actionOutputField.rowId")),
                    ("checkmark.circle.fill", L("wf.actionOutputField.status")),
                };
            }

            default:
                // This fallback covers every node type not listed above. It gives one generic
                // result row, just as OutputTypeCapsule falls back to the data caption.
                return new[]
                {
                    ("checkmark", L("wf.actionOutputField.result")),
                };
        }
    }

    /// <summary>OutputTypeCapsule + OutputFields 를 묶은 출력 섹션 기술자.</summary>
    internal static OutputSectionSpec Describe(WorkflowNode node) => new(
        OutputTypeCapsule(node.NodeType),
        OutputFields(node));

    /// <summary>
    /// Record equality compares Fields by reference. Because every Describe call builds new arrays,
    /// two specs for the same node are not equal even when their contents match.
    /// </summary>
    internal sealed record OutputSectionSpec(
        string TypeCapsule,
        IReadOnlyList<(string Icon, string Tag)> Fields);
}
