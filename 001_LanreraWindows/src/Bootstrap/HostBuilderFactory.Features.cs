/*
 * Registers the MCP, insights, calendar sidebar, telemetry and update services in the host's
 * dependency injection container, all as singletons or hosted services. Most are registered by
 * type, while several are built by factory lambdas that resolve their dependencies when the
 * service is first requested. The MCP part forms a chain: one services bundle is built first, the
 * tool registry is built from it, and the client then takes the registry. Account emails, contact
 * data, user context and workflow lists are passed as delegates, so consumers read current data on
 * each call instead of a snapshot taken at startup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.WorkflowEngine;
using Mcp = Lanrera.Windows.WorkflowEngine.Mcp;
using Store = Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.Bootstrap;

/// <summary>
/// <see cref="Microsoft.Extensions.Hosting.IHostBuilder"/> + DI 등록.
/// </summary>
internal static partial class HostBuilderFactory
{
    /// <summary>연결 계정 이메일 목록(공백 제외, 대소문자 무시 중복 제거). 읽지 못하면 빈 목록.</summary>
    private static IReadOnlyList<string> LinkedEmailsSync(Repositories.IUserRepository repo)
    {
        try
        {
            // This blocks the calling thread until the repository listing finishes. A null email
            // becomes an empty string, so the length filter drops it along with whitespace-only
            // emails.
            return repo.ListAllAsync(CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult()
                .Select(u => u.Email?.Trim() ?? string.Empty)
                .Where(e => e.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            // Any failure is logged only at Debug level with the exception type name and becomes
            // an empty list, so callers of the AccountEmails delegate never see an exception from
            // here.
            Serilog.Log.Debug("[HostBuilder] 연결 계정 목록 못 읽음 — 빈 목록 code={Code}", ex.GetType().Name);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// These singletons are shared by the services bundle, the registry and the client below, so
    /// metrics, audit log, trimmer and agent state are one instance across all three.
    /// </summary>
    private static void ConfigureMcp(IServiceCollection services)
    {
        services.AddSingleton<Mcp.McpToolUsageMetrics>();
        services.AddSingleton<Mcp.McpToolAuditLog>();
        services.AddSingleton<Mcp.ConversationTrimmer>();
        services.AddSingleton<Mcp.McpAgentGraphState>();
        services.AddSingleton<Mcp.McpAgentScreenState>();

        // Each required dependency throws when IMcpServices is first resolved if it is not
        // registered. AccountEmails is a delegate, so every invocation queries the user repository
        // again.
        services.AddSingleton<Mcp.IMcpServices>(sp => Mcp.McpServices.CreateFull(new Mcp.McpServiceDependencies
        {
            WorkflowPersistence = sp.GetRequiredService<Store.WorkflowPersistenceController>(),
            DataSheetStore = sp.GetRequiredService<Store.WorkflowDataSheetStore>(),
            Orchestrator = sp.GetRequiredService<WorkflowOrchestrator>(),
            AiClient = sp.GetRequiredService<WorkflowEngine.Core.IWorkflowAiClient>(),
            VersionStore = sp.GetRequiredService<Store.WorkflowVersionStore>(),
            TemplateStore = sp.GetRequiredService<Store.WorkflowTemplateStore>(),
            ExecutionLog = sp.GetRequiredService<WorkflowEngine.Core.WorkflowExecutionLog>(),
            Metrics = sp.GetRequiredService<WorkflowEngine.Core.WorkflowMetrics>(),
            WorkflowMetadata = sp.GetRequiredService<Store.WorkflowMetadataStore>(),
            DocumentStore = sp.GetRequiredService<Store.WorkflowDocumentStore>(),
            ContextProvider = sp.GetRequiredService<WorkflowEngine.Core.WorkflowAIContextProvider>(),
            Persistence = sp.GetRequiredService<Core.PersistenceController>(),
            Paths = sp.GetRequiredService<Core.AppPaths>(),
            EventBus = sp.GetRequiredService<Core.EventBus>(),
            MailBackends = sp.GetRequiredService<Imap.MailBackendResolver>(),
            Attachments = sp.GetRequiredService<Imap.AttachmentManager>(),
            ContactStore = sp.GetRequiredService<NetworkCanvas.NetworkCanvasStore>(),
            Calendar = sp.GetRequiredService<Calendar.CalendarRepository>(),
            InsightCalculator = sp.GetRequiredService<Insights.InsightCalculator>(),
            InsightRepository = sp.GetRequiredService<Repositories.IInsightRepository>(),
            MailSend = sp.GetRequiredService<WorkflowEngine.Core.WorkflowMailSendAdapter>(),
            MailEndpoints = sp.GetRequiredService<WorkflowEngine.Core.IWorkflowMailEndpointResolver>(),
            MailArchive = sp.GetRequiredService<Imap.MailArchiveService>(),
            CalendarEvents = sp.GetRequiredService<Calendar.CalendarEventService>(),
            AccountEmails = () => LinkedEmailsSync(sp.GetRequiredService<Repositories.IUserRepository>()),
            ImapDraftStore = sp.GetRequiredService<WorkflowEngine.Core.WorkflowDraftStoreAdapter>(),
            // 대화 소스는 등록되지 않았을 수 있으므로 선택적으로 가져온다.
            ConversationSource = sp.GetService<Mcp.IMcpConversationSource>(),
            AgentGraphState = sp.GetRequiredService<Mcp.McpAgentGraphState>(),
            AgentScreenState = sp.GetRequiredService<Mcp.McpAgentScreenState>(),
        }));

        // The registry reuses the same IMcpServices and usage-metrics singletons and is registered
        // under whatever type BuildRegistry returns.
        services.AddSingleton(sp => Mcp.McpRegistryBootstrap.BuildRegistry(
            sp.GetRequiredService<Mcp.IMcpServices>(),
            sp.GetRequiredService<Mcp.McpToolUsageMetrics>(),
            sp.GetRequiredService<AiProposal.Services.ShareManager>()));

        services.AddSingleton(sp =>
        {
            // The context provider and contact directory are resolved once here, so the delegates
            // passed below keep using these same instances for the client's lifetime.
            var ctxProvider = sp.GetRequiredService<WorkflowEngine.Core.WorkflowAIContextProvider>();
            var contactsForCard = sp.GetRequiredService<ContactDirectory>();
            // The user-context delegate blocks on GatherUserContextAsync every time the client
            // invokes it. The contact delegates read HasSentTo, IsDataAvailable and OwnMailboxes
            // live from the directory on each call. The approval memory is created here for this
            // client alone, and its secret protector comes from GetService, so it is null when
            // none is registered.
            return new Mcp.McpClient(
                sp.GetRequiredService<ApiClient>(),
                sp.GetRequiredService<Mcp.McpToolRegistry>(),
                sp.GetRequiredService<Mcp.McpToolUsageMetrics>(),
                sp.GetRequiredService<Mcp.McpToolAuditLog>(),
                sp.GetRequiredService<Mcp.ConversationTrimmer>(),
                () => ctxProvider.GatherUserContextAsync().ConfigureAwait(false).GetAwaiter().GetResult(),
                sp.GetRequiredService<Mcp.McpAgentGraphState>(),
                sp.GetRequiredService<WebSocketManager>().Incoming,
                sp.GetRequiredService<Mcp.McpAgentScreenState>(),
                sp.GetRequiredService<Store.WorkflowPersistenceController>().FetchAllWorkflowsAsync,
                contactsForCard.HasSentTo,
                () => contactsForCard.IsDataAvailable,
                () => contactsForCard.OwnMailboxes,
                new Mcp.AgentApprovalMemory(sp.GetService<Utilities.ISecretProtector>()));
        });
    }

    /// <summary>
    /// Registers the insight query, calculators, recorders, stores and view-model factories. Only
    /// the workflow activity calculator needs a hand-written factory; the container builds the rest
    /// from their constructors.
    /// </summary>
    private static void ConfigureInsights(IServiceCollection services)
    {
        services.AddSingleton<Insights.InsightQuery>();
        services.AddSingleton<Insights.EmailStatsCalculator>();
        services.AddSingleton<Insights.ActionCalculator>();
        services.AddSingleton<Insights.ContactCalculator>();
        services.AddSingleton<Insights.ThreadCalculator>();
        services.AddSingleton<Insights.ReplyIntensityCalculator>();
        services.AddSingleton<Insights.RecipientGroupCalculator>();
        services.AddSingleton<Insights.ReadTrackingCalculator>();
        services.AddSingleton<Insights.AgentChatActivityCalculator>();
        // 워크플로우 목록은 공유 WorkflowPersistenceController에서 읽는다.
        services.AddSingleton<Insights.WorkflowActivityCalculator>(sp =>
        {
            // The persistence controller is captured once, but the WorkflowProvider lambda calls
            // FetchAllWorkflowsAsync again on every invocation, so each read returns a fresh task
            // with current workflows.
            var persistence = sp.GetRequiredService<Store.WorkflowPersistenceController>();
            return new Insights.WorkflowActivityCalculator
            {
                WorkflowProvider = () => persistence.FetchAllWorkflowsAsync()
            };
        });
        services.AddSingleton<Insights.InsightUploader>();
        services.AddSingleton<Insights.InsightCalculator>();

        services.AddSingleton<Insights.InsightEventRecorder>();
        services.AddSingleton<Insights.ReadTrackingRecorder>();
        services.AddSingleton<Insights.InsightAICommentStore>();

        services.AddSingleton<Views.Insights.InsightMailSendViewModelFactory>();

        services.AddSingleton<Views.Insights.InsightDetailViewModelFactory>();
    }

    /// <summary>
    /// Registers the calendar sync, offline and alarm pieces. Two interfaces are mapped to concrete
    /// implementations, and the alarm and trigger services are built by hand because they take the
    /// view model's Accounts delegate.
    /// </summary>
    private static void ConfigureCalendarSidebar(IServiceCollection services)
    {
        services.AddSingleton<Calendar.CalendarNetworkMonitor>();
        services.AddSingleton<Calendar.CalendarSyncTokenStore>();
        services.AddSingleton<Calendar.PendingOperationStore>();
        services.AddSingleton<Calendar.CalendarCircuitBreaker>();
        // Consumers that depend on ICalendarTokenProvider or ICalendarAccountDirectory receive
        // these implementations as shared singletons.
        services.AddSingleton<Calendar.ICalendarTokenProvider, Calendar.AccessTokenCalendarTokenProvider>();
        services.AddSingleton<Calendar.ICalendarAccountDirectory, Calendar.UserManagerCalendarAccountDirectory>();
        services.AddSingleton<Calendar.GoogleCalendarBridge>();
        services.AddSingleton<Calendar.CalendarEventService>();
        services.AddSingleton<Views.Calendar.CalendarSidebarViewModel>();
        services.AddSingleton<Calendar.CalendarBackgroundScheduler>();
        // The calendar's own account list (the linked emails and the signed-in user's store) is
        // passed as a delegate rather than a list, so accounts added after startup are picked up on
        // each call. Each call hits the repository again.
        services.AddSingleton(sp => new Calendar.CalendarUpcomingAlarmService(
            sp.GetRequiredService<Calendar.CalendarRepository>(),
            sp.GetRequiredService<Views.Calendar.CalendarViewModel>().Accounts));
        // Meeting-triggered workflows also read the calendar's accounts lazily and run through the
        // shared WorkflowOrchestrator.
        services.AddSingleton(sp => new Calendar.CalendarWorkflowTriggerService(
            sp.GetRequiredService<Calendar.CalendarRepository>(),
            sp.GetRequiredService<Store.WorkflowPersistenceController>(),
            sp.GetRequiredService<WorkflowOrchestrator>(),
            sp.GetRequiredService<Views.Calendar.CalendarViewModel>().Accounts,
            sp.GetRequiredService<Utilities.LocalizationManager>()));
    }

    /// <summary>
    /// Registers status reporting, loggers, lifecycle trackers and two hosted services that start
    /// with the host.
    /// </summary>
    private static void ConfigureTelemetry(IServiceCollection services)
    {
        services.AddSingleton<AppStatus.AppStatusReporter>();
        services.AddSingleton<Observability.SystemMetricsService>();
        services.AddSingleton<Logger.AuthLogger>();
        services.AddSingleton<Logger.ImapLogger>();
        services.AddSingleton<Logger.WorkflowLogger>();
        services.AddSingleton<Logger.AppLogger>();
        services.AddSingleton<Logger.CoreDataLogger>();
        services.AddSingleton<Logger.AILogger>();
        // These three trackers are registered as their existing static Shared instances, so code
        // that resolves them through DI and code that uses Shared directly work on the same
        // object. The container does not construct them.
        services.AddSingleton<AppStatus.CrashReporter>(AppStatus.CrashReporter.Shared);
        services.AddSingleton<AppStatus.AuthLifecycleTracker>(AppStatus.AuthLifecycleTracker.Shared);
        services.AddSingleton<AppStatus.SessionLifecycleTracker>(AppStatus.SessionLifecycleTracker.Shared);
        // Hosted services are started by the host when it starts and stopped on shutdown, so the
        // login log hook and freeze watchdog run without anyone resolving them.
        services.AddHostedService<AppStatus.SessionLoginLogHook>();
        services.AddHostedService<AppStatus.UiFreezeWatchdog>();
    }

    /// <summary>
    /// Registers the update manager, policy, check gate, orchestrator and UI state as shared
    /// singletons, each built by the container from its constructor.
    /// </summary>
    private static void ConfigureUpdate(IServiceCollection services)
    {
        services.AddSingleton<UpdateKit.VelopackUpdateManager>();
        services.AddSingleton<UpdateKit.UpdatePolicy>();
        services.AddSingleton<UpdateKit.UpdateCheckGate>();
        services.AddSingleton<UpdateKit.UpdateOrchestrator>();
        services.AddSingleton<UpdateKit.UpdateUIState>();
    }
}
