/*
 * Builds every node executor once from the engine's service bundle and maps each workflow node
 * type to one of them. Several node types share a single instance: five trigger types, two
 * calendar types, mail edit and classify, three data-sheet types and four end types. The optional
 * event bus, calendar bridge, calendar account directory and PDF font source are passed through
 * unchanged, possibly null. Executor looks up a type and returns null when none is registered.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Calendar;

using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.ViewModels;
using Serilog;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Executors
{
    public sealed class NodeExecutorRegistry
    {
        /// <summary>
        /// Filled once in the constructor and never changed afterwards. Types that share an
        /// executor share its instance and any state it holds.
        /// </summary>
        private readonly Dictionary<WorkflowNodeType, INodeExecutor> _executors;

        public NodeExecutorRegistry(
            IWorkflowEngineServices services,
            EventBus? bus = null,
            GoogleCalendarBridge calendarCommitBridge = null,
            ICalendarAccountDirectory calendarAccounts = null,
            IPdfFontSource? pdfFonts = null)
        {
            // One trigger executor serves all five trigger types, including the schedule and
            // manual triggers.
            var triggerExec = new TriggerExecutor(services.MailQuery, services.AiClient);
            var filterExec = new FilterExecutor(services.AiClient, services.Mailbox);
            var composeExec = new ComposeMailExecutor(services.AiClient, services.MailSend);
            var calendarExec = new CalendarExecutor(services.AiClient, services.Calendar, calendarCommitBridge, calendarAccounts);
            var recipientExec = new RecipientSuggestionExecutor(services.AiClient, services.RecipientResolver, services.Contacts);
            var mailEditExec = new MailEditExecutor(services.Mailbox, services.AiClient, services.ReadTracking);
            var mailSummaryExec = new MailSummaryExecutor(services.AiClient);
            var alarmExec = new AlarmExecutor(bus);
            var attachExec = new AttachmentExecutor(services.AiClient, services.AttachmentSource);
            var fileExec = new FileExecutor(services.AiClient);
            var dataSheetExec = new DataSheetExecutor(services.DataSheetStore, services.AiClient);
            // The attachment gate delegate exists only when AttachmentGates is non-null. Sent
            // history is read through a lambda, so it takes the service's value at call time
            // rather than at construction.
            var bulkMailExec = new BulkMailExecutor(
                services.MailSend,
                services.AiClient,
                attachmentGate: services.AttachmentGates is { } gates
                    ? (account, cancellationToken) => gates.ResolveAsync(account, cancellationToken)
                    : null,
                sentHistory: () => services.SentHistory);
            var webCrawlExec = new WebCrawlExecutor(services.AiClient, services.DataSheetStore);
            var mailQueryExec = new MailQueryExecutor(services.MailQuery);
            var mailAggregateExec = new MailAggregateExecutor();
            var documentExec = new DocumentExecutor(services.AiClient, services.DocumentStore, services.DataSheetStore, pdfFonts);
            var approvalExec = new HumanApprovalExecutor(services.DraftStore, services.MailActionStore);
            var endExec = new EndNodeExecutor();

            // Indexer-style initialization means a repeated node type silently keeps the last
            // executor instead of throwing.
            _executors = new Dictionary<WorkflowNodeType, INodeExecutor>
            {
                [WorkflowNodeType.TriggerEmailAddress] = triggerExec,
                [WorkflowNodeType.TriggerOrganization] = triggerExec,
                [WorkflowNodeType.TriggerAIInbox] = triggerExec,
                // 타이머 트리거도 트리거 실행기가 맡는다.
                [WorkflowNodeType.TriggerSchedule] = triggerExec,
                [WorkflowNodeType.TriggerManual] = triggerExec,

                [WorkflowNodeType.ActionFilter] = filterExec,
                [WorkflowNodeType.ActionComposeMail] = composeExec,
                [WorkflowNodeType.ActionCalendar] = calendarExec,
                [WorkflowNodeType.ActionCalendarPropose] = calendarExec,
                [WorkflowNodeType.ActionRecipientSuggestion] = recipientExec,
                [WorkflowNodeType.ActionMailEdit] = mailEditExec,
                [WorkflowNodeType.ActionMailClassify] = mailEditExec,
                [WorkflowNodeType.ActionMailSummary] = mailSummaryExec,
                // 첨부(ActionAttachment) / 파일(ActionFile) — 각각 전용 실행기.
                [WorkflowNodeType.ActionAttachment] = attachExec,
                [WorkflowNodeType.ActionFile] = fileExec,
                [WorkflowNodeType.ActionDataSheet] = dataSheetExec,
                [WorkflowNodeType.ActionLoopDataSheet] = dataSheetExec,
                [WorkflowNodeType.ActionBindingDataSheet] = dataSheetExec,
                [WorkflowNodeType.ActionBulkMail] = bulkMailExec,
                [WorkflowNodeType.ActionWebCrawl] = webCrawlExec,
                [WorkflowNodeType.ActionMailQuery] = mailQueryExec,
                [WorkflowNodeType.ActionMailAggregate] = mailAggregateExec,
                [WorkflowNodeType.ActionDocument] = documentExec,
                [WorkflowNodeType.ActionHumanApproval] = approvalExec,
                [WorkflowNodeType.ActionAlarm] = alarmExec,

                [WorkflowNodeType.EndSimple] = endExec,
                [WorkflowNodeType.EndDrafting] = endExec,
                [WorkflowNodeType.EndAIProposal] = endExec,
                [WorkflowNodeType.EndNoAction] = endExec,
            };
        }

        /// <summary>
        /// Returns null for any node type missing from the map, so callers must handle a missing
        /// executor.
        /// </summary>
        public INodeExecutor? Executor(WorkflowNodeType nodeType) =>
            _executors.TryGetValue(nodeType, out var e) ? e : null;
    }
}
