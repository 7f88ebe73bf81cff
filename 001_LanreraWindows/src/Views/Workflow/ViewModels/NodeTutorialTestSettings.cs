using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// 튜토리얼 배지 테스트에서 노드를 <b>실제로 실행</b>시키기 위해 채우는 테스트용 설정.
///
/// BadgeCandidateCatalog가 "새 설정이 필요한 배지"로 골라내는 액션 노드들은 핵심 설정이
/// 비어 있으면 실행 검증이 바로 실패한다(이메일 없음, 지정 일자 없음...). 튜토리얼은
/// 이들을 우선 실행시켜 새 배지를 따게 하므로, 실행 직전에 "테스트 읽기" 계정 등으로
/// 설정을 채운다(데모 현상유지처럼 synthetic 결과로 우회하지 않는다).
///
/// 설정을 전혀 요구하지 않아 애초에 실행 후보가 되는 노드(AI 수신함 전체/읽기 등)는
/// 나열하지 않고 "그 외 노드"로 취급한다 — 기존 설정을 건드리지 않는다.
/// </summary>
public static class NodeTutorialTestSettings
{
    /// <summary>워크플로 로컬라이저로 문자열을 조회한다.</summary>
    static string L(string key) => Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L(key);

    /// <param name="account">테스트에 사용할 메일 계정 이메일</param>
    public static void ApplyTestSettings(WorkflowNode node, string? account, string? calendarId)
    {
        // Fields are written into the node's existing config, so values set earlier survive unless
        // a case below overwrites them.
        var c = node.Config;
        bool hasAccount = !string.IsNullOrWhiteSpace(account);

        switch (node.NodeType)
        {
            case WorkflowNodeType.TriggerEmailAddress:
                // Without an account the trigger keeps its current target list rather than getting
                // an empty one.
                if (hasAccount) c.TargetEmails = new() { account! };
                break;
            case WorkflowNodeType.ActionFilter:
                c.FilterType = FilterType.Ai;
                c.FilterMode = FilterMode.If;
                c.FilterAiPrompt = L("wf.module.filter.suggestReplyNeededPrompt");
                break;
            case WorkflowNodeType.ActionRecipientSuggestion:
                // A small count of three keeps the tutorial test run short.
                c.RecipientSuggestionMaxCount = 3;
                c.RecipientSuggestionPrompt = L("workflowTutorial.test.recipientPrompt");
                break;
            case WorkflowNodeType.ActionMailEdit:
                c.MailEditBodyMode = MailEditBodyMode.Watermark;
                c.MailEditWatermarkText = L("workflowTutorial.test.editWatermark");
                c.MailEditWatermarkPosition = WatermarkPosition.Prepend;
                break;
            case WorkflowNodeType.ActionComposeMail:
                c.ComposeMailMode = ComposeMailMode.Ai;
                c.AiPrompt = L("workflowTutorial.test.composePrompt");
                if (hasAccount) c.DraftAccountEmail = account!;
                break;
            case WorkflowNodeType.ActionFile:
                c.FileAiEnabled = true;
                c.FileSearchDirs = new() { FileSearchDir.Documents };
                c.FileSelectMode = FileSelectMode.Single;
                c.FileUseMailContext = true;
                c.FileAiPrompt = L("workflowTutorial.test.filePrompt");
                break;
            case WorkflowNodeType.ActionCalendar:
                c.CalendarAiPrompt = L("workflowTutorial.test.calendarPrompt");
                // A blank calendar id leaves the existing target calendar as it was instead of
                // clearing it.
                if (!string.IsNullOrWhiteSpace(calendarId))
                    c.CalendarCreateTargetCalendar = calendarId!;
                break;
            case WorkflowNodeType.ActionHumanApproval:
                c.ApprovalMode = HumanApprovalMode.DraftReview;
                if (hasAccount) c.DraftAccountEmail = account!;
                break;
            case WorkflowNodeType.ActionMailClassify:
                // This replaces any existing edit actions with a single mark-as-read, so the test
                // run has one predictable effect.
                c.MailEditActions = new()
                {
                    new MailEditAction { Type = MailEditActionType.MarkRead },
                };
                break;
            case WorkflowNodeType.ActionAlarm:
                c.AlarmTitle = L("workflowTutorial.test.alarmTitle");
                c.AlarmBody = L("workflowTutorial.test.alarmBody");
                break;
            case WorkflowNodeType.ActionAttachment:
                c.AttachmentCondition = AttachmentCondition.All;
                c.AttachmentSaveDir = FileSearchDir.Downloads;
                break;
            case WorkflowNodeType.ActionDataSheet:
                // 테스트 읽기 1건을 집계하는 시트를 새로 만들어 채운다 — 결정론적 행이 보장된다
                c.DataSheetMode = DataSheetMode.Write;
                c.DataSheetWriteMode = DataSheetWriteMode.AddRow;
                // A new sheet is created so the added row does not depend on an existing sheet's
                // columns.
                c.DataSheetCreateNewSheet = true;
                c.DataSheetNewSheetName = L("workflowTutorial.test.sheetName");
                c.DataSheetNewSheetColumns = new()
                {
                    new DataSheetColumn { Name = L("workflowTutorial.test.sheetColFile") },
                    new DataSheetColumn { Name = L("workflowTutorial.test.sheetColSender") },
                };
                break;
            case WorkflowNodeType.ActionMailQuery:
                // Seven days and at most 30 messages keep the test query bounded.
                c.MailQueryDays = 7;
                c.MailQueryLimit = 30;
                break;
            case WorkflowNodeType.ActionMailAggregate:
                c.MailAggBucket = MailTrendBucket.Day;
                c.MailAggDimension = MailTrendDimension.Sender;
                c.MailAggMetric = MailTrendMetric.Count;
                break;
            case WorkflowNodeType.ActionWebCrawl:
                c.WebCrawlMode = WebCrawlMode.Search;
                c.WebCrawlSearchQuery = L("workflowTutorial.test.webQuery");
                c.WebCrawlMaxResults = 3;
                c.WebCrawlExtractMode = WebExtractMode.AiExtract;
                c.WebCrawlAiPrompt = L("workflowTutorial.test.webPrompt");
                c.WebCrawlOutputMode = WebCrawlOutputMode.Document;
                break;
            case WorkflowNodeType.ActionDocument:
                c.DocumentType = WorkflowDocumentType.Report;
                c.DocumentTitle = L("workflowTutorial.test.docTitle");
                c.DocumentAiGenerate = true;
                c.DocumentAiPrompt = L("workflowTutorial.test.docPrompt");
                break;
            // AI 수신함 트리거 전체/읽기(목록·본문·요약), 일정·수동 트리거처럼 설정을 요구하지
            // 않는 노드는 위 switch에 나열하지 않는다 — 기존 설정을 건드리지 않고 기본 실행한다.
        }
    }

    /// <summary>
    /// 테스트 캘린더 classify에서 캘린더가 비면 "고를 수 없음" 상태가 되므로, 보유한
    /// 캘린더 중 첫 번째 id를 돌려준다(캘린더가 하나도 없으면 null).
    /// </summary>
    public static string? DefaultCalendarId()
    {
        // Any failure while loading calendars is logged and treated as having no calendar, so the
        // tutorial can still run.
        try
        {
            var calendars = Lanrera.Windows.ViewModels.AppServices.Get<
                Lanrera.Windows.Views.Calendar.CalendarSidebarViewModel>();
            // A missing service gives null, the same result as having no calendars.
            if (calendars is null) return null;
            // Calendars are loaded before reading the accounts, so the lookup does not depend on
            // the sidebar having been opened.
            calendars.EnsureLoaded();
            // Accounts are searched in order and the first non-empty calendar id wins; empty ids
            // are skipped, so an account whose calendars lack ids falls through to the next
            // account.
            return calendars.Accounts
                .SelectMany(a => calendars.CalendarsFor(a))
                .Select(cal => cal.CalendarId)
                .FirstOrDefault(id => !string.IsNullOrEmpty(id));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Workflow/튜토리얼] 캘린더 조회 실패 — 일정 제안 캘린더를 비운다");
            return null;
        }
    }
}
