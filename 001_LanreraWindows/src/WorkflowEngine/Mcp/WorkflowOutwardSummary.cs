using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 승인 카드에 보여 주는 워크플로의 대외 행위 요약입니다.
///
/// 목적은 한 가지 — 승인 카드에 찍힌 문장이 실제로 실행될 흐름과
/// 일치하도록 하는 것입니다 (보고서 68). 카드가 말하는 대상과 도구가
/// 끝내 실행하는 대상이 어긋나면 승인은 실제로 보지 않은 것을 동의한
/// 것이 됩니다. 이 요약은 실행기가 쓰는 것과 같은
/// <see cref="WorkflowDefinition"/>에서 만들며, 카드 문장과 감사 로그가
/// 함께 씁니다 — 실행기가 실제로 건드리는 것과 카드가 보여 주는 것이
/// 갈라질 여지를 없앱니다.
/// </summary>
/// <remarks>
/// 본문 내용은 보내지 않고 개수와 대상만 담습니다. 본문까지 번지면
/// 카드가 곧 두 번째 본문 표시 지점이 되며 보고서 69가 막는 경로로
/// 되돌아갑니다.
///
/// 대상이 될 수 있는 노드 설정에는 서버 주소와 인증 자리표시자도
/// 있습니다. 그래서 API 호출은 '보냄'으로 세지 않습니다 — 그 주소가
/// 이메일 주소 자리에 들어오지도, 대상 줄에 실리지도 않습니다.
/// </remarks>
public sealed record WorkflowOutwardSummary
{
    /// <summary>워크플로 이름 (사람이 보는 보기, 비우면 비운 채).</summary>
    public string? WorkflowName { get; init; }

    /// <summary>워크플로 식별자 (감사 로그 상호 참조).</summary>
    public string? WorkflowId { get; init; }

    /// <summary>
    /// 승인 대상 정의의 전체 지문 — 한 번의 승인이 들어 있는 한 정의만
    /// 덮도록 카드가 박는 값입니다 (보고서 69). 실행기도 같은
    /// <see cref="WorkflowExecutionSurface.FullFingerprint"/>를 박으므로,
    /// 카드에 박힌 값과 실행 시 계산하는 값이 같으면 승인과 실행이
    /// 같은 정의를 가리킵니다. 못 만들면 비웁니다.
    /// </summary>
    public string? DefinitionFingerprint { get; init; }

    /// <summary>시작 노드의 종류. 시작 노드가 없으면 비웁니다.</summary>
    public WorkflowNodeType? Trigger { get; init; }

    /// <summary>
    /// 실행을 일으키는 대상 — 이메일 주소·조직 식별자.
    /// 예약 트리거는 스케줄 식 (보고서 69)
    /// </summary>
    public IReadOnlyList<string> TriggerTargets { get; init; } = [];

    /// <summary>대량 메일 노드 포함 여부.</summary>
    public bool SendsMail { get; init; }

    /// <summary>이메일 작성 노드 포함 여부 — AI 본문 결과물이 메일로 나감 (보고서 123).</summary>
    public bool ComposesMail { get; init; }

    /// <summary>
    /// 메일 받는 사람 — 설정에 적힌 대상 (<see cref="RecipientsFromMail"/>와 같이).
    /// 이메일 작성 노드
    /// </summary>
    public IReadOnlyList<string> Recipients { get; init; } = [];

    /// <summary>받는 사람을 실행 때 메일에서 고르는 흐름 여부 (보고서 113).</summary>
    public bool RecipientsFromMail { get; init; }

    /// <summary>전달 의도 있음 (보고서 123·125).</summary>
    public bool Forwards { get; init; }

    /// <summary>사람 승인 대기 포함 여부 — 승인하면 뒤 노드가 돌아간다 (보고서 124·125).</summary>
    public bool HasApproval { get; init; }

    /// <summary>쓰기·이동될 파일 경로 (파일·데이터시트 쓰기·첨부를 파일로 저장).</summary>
    public IReadOnlyList<string> FileTargets { get; init; } = [];

    /// <summary>꺼진 채 저장된 워크플로 여부 (보고서 111).</summary>
    public bool SavedDisabled { get; init; }

    /// <summary>요약 생성 실패 신호 — '대상 미확인'으로 카드에 낸다.</summary>
    public bool Unavailable { get; init; }

    /// <summary>사람 눈에 닿는 대외 행위가 있는지 — 카드에 줄을 낼지의 기준입니다.</summary>
    public bool HasOutwardAction => SendsMail || ComposesMail || Recipients.Count > 0 || RecipientsFromMail || Forwards || FileTargets.Count > 0;


    /// <summary>DB에서 읽은 워크플로(<see cref="WorkflowDefinition"/>) 한 건으로 만듭니다.</summary>
    public static WorkflowOutwardSummary From(WorkflowDefinition workflow, bool savedDisabled = false)
    {
        // Null nodes are treated as empty. The result then has no trigger, no targets and all
        // flags false, which is different from UnavailableSummary.
        var nodes = workflow.Nodes ?? [];
        // Only the first trigger-category node is taken. Targets of any later trigger nodes do not
        // appear on the card.
        var trigger = nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);

        var targets = new List<string>();
        var tc = trigger?.Config;
        if (tc != null)
        {
            if (tc.TargetEmails is not null)
                targets.AddRange(tc.TargetEmails.Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()));
            if (!string.IsNullOrWhiteSpace(tc.TargetOrganizationId))
                targets.Add(tc.TargetOrganizationId.Trim());
            if (tc.TargetOrganizationIds is not null)
                targets.AddRange(tc.TargetOrganizationIds.Where(o => !string.IsNullOrWhiteSpace(o)).Select(o => o.Trim()));
            // For a schedule trigger the cron expression wins. The interval is used only when the
            // cron expression is blank and the interval is positive, e.g. 15 gives "15 min", while
            // 0 or null adds nothing.
            if (trigger!.NodeType == WorkflowNodeType.TriggerSchedule)
            {
                if (!string.IsNullOrWhiteSpace(tc.ScheduleCronExpression))
                    targets.Add(tc.ScheduleCronExpression.Trim());
                else if (tc.ScheduleIntervalMinutes is int m && m > 0)
                    targets.Add($"{m} min");
            }
        }

        var recipients = new List<string>();
        var recipientsFromMail = false;
        var forwards = false;
        var files = new List<string>();

        foreach (var node in nodes)
        {
            var cfg = node.Config;
            // A node with no config adds no recipients or files here. SendsMail, ComposesMail and
            // HasApproval are computed from all nodes, so such a node still sets those flags.
            if (cfg is null) continue;
            switch (node.NodeType)
            {
                case WorkflowNodeType.ActionComposeMail:
                    // 작성만 하고 보내지 않는 노드 — 보냄으로는 세지 않지만
                    // 받는 사람·전달·본문 결과물 경로는 대외 행위다 (보고서 131).
                    var cto = (cfg.RecipientEmails ?? [])
                        .Where(r => !string.IsNullOrWhiteSpace(r))
                        .Select(r => r.Trim()).ToList();
                    // An empty or all-blank recipient list means the flow picks recipients from
                    // the mail at run time. It still counts as outward, so it is flagged rather
                    // than shown as having no recipients.
                    if (cto.Count > 0) recipients.AddRange(cto);
                    else recipientsFromMail = true;
                    // Forward intent is checked only for AI compose mode with a non-empty prompt.
                    // A fixed-mode node never sets Forwards, whatever its body says.
                    if (cfg.ComposeMailMode.GetValueOrDefault() == ComposeMailMode.Ai &&
                        !string.IsNullOrEmpty(cfg.AiPrompt) &&
                        ReplyForwardTool.DetectIntent(cfg.AiPrompt) == ReplyForwardIntent.Forward)
                        forwards = true;
                    break;
                // Only file actions that change something on disk are listed. Both the source path
                // and the destination are recorded, so a Move or Copy adds up to two entries.
                case WorkflowNodeType.ActionFile when
                    cfg.FileAction is FileActionType.Copy or FileActionType.Move
                        or FileActionType.Delete or FileActionType.Rename:
                    AddFile(cfg.FilePath, ref files);
                    AddFile(cfg.FileDestination, ref files);
                    break;
                case WorkflowNodeType.ActionDocument:
                    AddFile(cfg.DocumentExportPath, ref files);
                    break;
                // Data sheet nodes count as file targets only in Write mode. A missing mode is
                // treated as the enum default.
                case WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionLoopDataSheet
                    or WorkflowNodeType.ActionBindingDataSheet
                    when cfg.DataSheetMode.GetValueOrDefault() == DataSheetMode.Write:
                    AddFile(cfg.DataSheetImportPath, ref files);
                    break;
                case WorkflowNodeType.ActionAttachment:
                    // A missing or Custom save directory falls back to the custom path. Any other
                    // value is resolved to that folder's path, so a blank custom path adds
                    // nothing.
                    AddFile(
                        cfg.AttachmentSaveDir is null || cfg.AttachmentSaveDir == FileSearchDir.Custom
                            ? cfg.AttachmentCustomPath
                            : FileSearchDirectoryTool.Path(cfg.AttachmentSaveDir.Value),
                        ref files);
                    break;
            }
        }

        return new WorkflowOutwardSummary
        {
            WorkflowName = workflow.Name,
            WorkflowId = workflow.Id,
            DefinitionFingerprint = DefinitionFingerprintOf(workflow),
            Trigger = trigger?.NodeType,
            TriggerTargets = targets.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            SendsMail = nodes.Any(n => n.NodeType == WorkflowNodeType.ActionBulkMail),
            ComposesMail = nodes.Any(n => n.NodeType == WorkflowNodeType.ActionComposeMail),
            Recipients = recipients.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            RecipientsFromMail = recipientsFromMail,
            Forwards = forwards,
            HasApproval = nodes.Any(n => n.NodeType == WorkflowNodeType.ActionHumanApproval),
            FileTargets = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            SavedDisabled = savedDisabled
        };
    }

    /// <summary>
    /// 승인 대상 정의의 전체 지문 — 실행기가 박는 값과 같은 식입니다
    /// (보고서 69). 못 만들면 비웁니다.
    /// </summary>
    private static string? DefinitionFingerprintOf(WorkflowDefinition workflow)
    {
        try
        {
            return WorkflowExecutionSurface.FullFingerprint(workflow);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so no part of the definition reaches the
            // log. Returning null leaves DefinitionFingerprint empty instead of failing the whole
            // summary.
            Serilog.Log.Warning(
                "[확인카드] 워크플로 정의 지문 실패 — 승인을 기억하지 않는다 kind={Kind}",
                ex.GetType().Name);
            return null;
        }
    }

    private static void AddFile(string? path, ref List<string> to)
    {
        // Blank paths are dropped and the rest are trimmed, so whitespace variants of one path
        // collapse at the Distinct step.
        if (!string.IsNullOrWhiteSpace(path)) to.Add(path.Trim());
    }

    /// <summary>
    /// 요약을 못 만들었을 때 돌려주는 값 — 도구 쪽은 이 경우 '대상 미확인'
    /// 으로 낸다 ('미확인'을 '대상 없음'으로 보이게 하지 않는다).
    /// </summary>
    public static WorkflowOutwardSummary UnavailableSummary { get; } = new() { Unavailable = true };

    /// <summary>
    /// 감사 로그용 종류별 개수 문자열 — 대상 설정값(주소·조직 식별자)을
    /// 싣지 않는다. 이름은 로그에 이미 쓰는 것을 따로 넣는다.
    /// </summary>
    public string LogShape => Unavailable
        ? "unavailable"
        : $"trigger={Trigger?.RawValue() ?? "-"} send={(SendsMail ? 1 : 0)} " +
          $"rcpt={Recipients.Count} fromMail={(RecipientsFromMail ? 1 : 0)} fwd={(Forwards ? 1 : 0)} " +
          $"approval={(HasApproval ? 1 : 0)} " +
          $"file={FileTargets.Count} off={(SavedDisabled ? 1 : 0)}";
}
