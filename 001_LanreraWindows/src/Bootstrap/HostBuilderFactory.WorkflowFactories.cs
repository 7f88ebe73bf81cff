/*
 * Builds the workflow engine's runtime objects from the dependency-injection container: the shared
 * service bundle, the orchestrator, the trigger dispatcher, the schedule daemon, the mail action
 * store and the approval manager. Each factory resolves its dependencies from the same provider.
 * Most changing data is passed as delegates, so linked accounts, snapshots and sheets are read
 * when a delegate is called rather than once at build time. The dispatcher, daemon and approval
 * manager all resolve the orchestrator, and the service bundle and approval manager resolve the
 * mail action store, so those must be registered in the same container. Two factories also wire
 * events: UID validity changes and workflow deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Idle;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.Bootstrap;

internal static partial class HostBuilderFactory
{
    internal enum PostRetry
    {
        Once,
        Retry,
        RetryWithKey
    }

    /// <summary>
    /// Most members come straight from the container, but the contact service is built here and
    /// reads the linked mailboxes through a delegate on each use, so accounts linked later are
    /// seen. The contact directory is resolved lazily with GetService, so that delegate yields null
    /// when it is not registered.
    /// </summary>
    private static IWorkflowEngineServices CreateWorkflowEngineServices(IServiceProvider sp)
        => new WorkflowEngineServices(
            sp.GetRequiredService<IWorkflowAiClient>(),
            sp.GetRequiredService<WorkflowDataSheetStore>(),
            sp.GetRequiredService<WorkflowMailSendAdapter>(),
            sp.GetRequiredService<WorkflowMailboxCommandsAdapter>(),
            sp.GetRequiredService<WorkflowCalendarBridgeAdapter>(),
            sp.GetRequiredService<WorkflowAttachmentSourceAdapter>(),
            sp.GetRequiredService<WorkflowDraftStoreAdapter>(),
            sp.GetRequiredService<WorkflowRecipientResolverAdapter>(),
            sp.GetRequiredService<WorkflowDocumentStore>(),
            sp.GetRequiredService<WorkflowMailQuerySourceAdapter>(),
            new McpContactService(
                sp.GetRequiredService<NetworkCanvasStore>(),
                () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>())),
            sp.GetRequiredService<IWorkflowMailActionStore>(),
            sp.GetRequiredService<ReadTrackingRecorder>(),
            sp.GetRequiredService<AttachmentGateService>(),
            () => sp.GetService<ContactDirectory>()
        );

    private static WorkflowOrchestrator CreateOrchestrator(IServiceProvider sp)
    {
        // Resolved once and captured by both the column lookup and the link-check hook below, so
        // both read through the same store instance.
        var sheetStore = sp.GetRequiredService<WorkflowDataSheetStore>();
        // Of the link-check hooks, only the sheet-existence check is supplied; the other two are
        // passed as null.
        return new WorkflowOrchestrator(
            sp.GetRequiredService<NodeExecutorRegistry>(),
            sp.GetRequiredService<EventBus>(),
            sp.GetRequiredService<WorkflowCheckpointManager>(),
            sp.GetRequiredService<WorkflowExecutionLog>(),
            sp.GetRequiredService<WorkflowMetrics>(),
            sp.GetRequiredService<WorkflowDataNodeLoader>(),
            sp.GetRequiredService<WorkflowPersistenceController>(),
            async (workflowId, sheetId, _) =>
            {
                var sheet = sheetStore.LoadSheet(workflowId, sheetId);
                // Yields the column names in column order, or null when the workflow has no sheet
                // with that id; e.g. a sheet with columns Name and Email yields ["Name", "Email"].
                return sheet is null ? null : (IReadOnlyList<string>)sheet.Columns.Select(c => c.Name).ToList();
            },
            new LinkIntegrityTool.LinkCheckHooks(
                (workflowId, sheetId) => sheetStore.LoadSheet(workflowId, sheetId) is not null,
                null,
                null));
    }

    private static WorkflowTriggerDispatcher CreateTriggerDispatcher(IServiceProvider sp)
    {
        var persistence = sp.GetRequiredService<WorkflowPersistenceController>();
        var userRepo = sp.GetRequiredService<IUserRepository>();
        var snapshots = sp.GetRequiredService<WorkflowSnapshotResolver>();
        // Holds UID validity per account; the subscription below calls Invalidate for the account
        // named in each UidValidityChanged event, so that account's value is not served from
        // before the change.
        var uidValidity = new AllMailUidValidityCache(
            sp.GetRequiredService<SyncStateManager>(),
            sp.GetRequiredService<WorkflowSessionManager>());
        sp.GetRequiredService<EventBus>()
            .On<UidValidityChanged>()
            .Subscribe(evt => uidValidity.Invalidate(evt.AccountEmail));
        // Only workflows with an email-address, organization or AI-inbox trigger are fetched here;
        // schedule triggers go to the schedule daemon. The organization-scope and sender-auth
        // services are resolved from the container on every call, together with the current linked
        // accounts.
        return new WorkflowTriggerDispatcher(
            sp.GetRequiredService<WorkflowOrchestrator>(),
            sp.GetRequiredService<WorkflowSessionManager>(),
            fetchEnabledWorkflows: () => persistence.FetchEnabledWorkflowsAsync(new[]
            {
                WorkflowNodeType.TriggerEmailAddress,
                WorkflowNodeType.TriggerOrganization,
                WorkflowNodeType.TriggerAIInbox
            }),
            resolveSnapshots: mailIds => snapshots.FetchSnapshotsAsync(mailIds),
            linkedAccounts: () => LinkedEmailsSync(userRepo),
            getUidValidity: account => uidValidity.Get(account),
            getBaselineFolderRole: account => uidValidity.BaselineFolderRole(account),
            loadOrganizationScope: (orgIds, ct) =>
                sp.GetRequiredService<NetworkCanvasStore>()
                    .LoadOrganizationTriggerScopeAsync(LinkedEmailsSync(userRepo), orgIds, ct),
            getSenderAuth: (mail, ct) =>
                sp.GetRequiredService<GraphMailSyncManager>().LookupSenderAuthAsync(mail.AccountEmail, mail.Id, mail.RfcMessageId, ct),
            loadOrganizationScopeDetailed: (orgIds, ct) =>
                sp.GetRequiredService<NetworkCanvasStore>()
                    .LoadOrganizationTriggerScopeDetailedAsync(LinkedEmailsSync(userRepo), orgIds, ct));
    }

    private static WorkflowScheduleDaemon CreateScheduleDaemon(IServiceProvider sp)
    {
        var persistence = sp.GetRequiredService<WorkflowPersistenceController>();
        return new WorkflowScheduleDaemon(
            sp.GetRequiredService<WorkflowOrchestrator>(),
            () => persistence.FetchWorkflowsByTriggerTypeAsync(new[] { WorkflowNodeType.TriggerSchedule }),
            persistWorkflow: async wf =>
            {
                // A false result from the store becomes an IOException, so the daemon sees a
                // failed save as an error rather than a silent no-op.
                if (!await persistence.UpdateWorkflowAsync(wf).ConfigureAwait(false))
                    throw new IOException(
                        "workflow_persist_failed — the schedule daemon change could not be saved to the local store.");
            });
    }

    private static IWorkflowMailActionStore CreateWorkflowMailActionStore(IServiceProvider sp)
    {
        var userRepo = sp.GetRequiredService<IUserRepository>();
        // The resolver gets the linked accounts through the delegate on each use, not once at
        // construction.
        return new WorkflowMailActionResolver(
            sp.GetRequiredService<PersistenceController>(),
            () => LinkedEmailsSync(userRepo));
    }

    private static WorkflowApprovalManager CreateApprovalManager(IServiceProvider sp)
    {
        var persistence = sp.GetRequiredService<WorkflowPersistenceController>();
        var snapshots = sp.GetRequiredService<WorkflowSnapshotResolver>();
        var actionStore = sp.GetRequiredService<IWorkflowMailActionStore>();
        // The email-to-account lookup yields null when no snapshot is found for the id.
        var manager = new WorkflowApprovalManager(
            sp.GetRequiredService<WorkflowOrchestrator>(),
            sp.GetRequiredService<WorkflowCheckpointManager>(),
            workflowId => persistence.FetchWorkflowAsync(workflowId),
            sp.GetRequiredService<EventBus>(),
            async emailId => (await snapshots.FetchSnapshotsAsync(new[] { emailId })).FirstOrDefault()?.AccountEmail,
            async (accountEmail, draftId) =>
            {
                // The local draft is removed only when the MCP services are registered; the
                // server-side removal below runs either way.
                var draftStore = sp.GetService<IMcpServices>()?.Drafts;
                if (draftStore is not null)
                    await draftStore.RemoveDraftAsync(accountEmail, draftId);

                // 승인/거부 뒤에도 서버쪽 초안을 치운다.
                var adapter = sp.GetService<WorkflowDraftStoreAdapter>();
                if (adapter is null) return;
                try
                {
                    // A false result or an exception from the server removal is only logged, with
                    // the draft id masked through MailTag, so approval or rejection still
                    // completes when the server draft stays behind.
                    if (!await adapter.RemoveServerDraftAsync(accountEmail, draftId))
                        Log.Warning("[#2178] 승인/거부 후 서버 초안 정리 실패 ({Account}) draftId={DraftId}",
                            accountEmail, Lanrera.Windows.ViewModels.LogPrivacy.MailTag(draftId));
                }
                catch (Exception ex)
                {
                    Log.Warning("[#2178] 승인/거부 후 서버 초안 정리 예외(무시) ({Account}): {Err}",
                        accountEmail, ex.Message);
                }
            },
            async (emailId, runId) =>
            {
                var json = await actionStore.FetchActionJsonAsync(emailId);
                var action = EmailAction.FromJson(json);
                // When the stored JSON does not parse into an action, nothing is marked or written
                // back.
                if (action is null) return;
                // Records this run as the completed approval, then writes the whole action back as
                // JSON under the same email id.
                action.MarkApprovalCompleted(runId);
                await actionStore.UpdateActionAsync(emailId, action.ToJson());
            },
            sp.GetService<WorkflowFeedbackLoop>(),
            async (emailId, accountEmail, ct) =>
            {
                // settle-time re-fetch must read the approved draft's own account, not the first linked mailbox
                IReadOnlyList<EmailEntitySnapshot> snaps;
                // With no account given, the shared resolver searches every linked mailbox.
                if (string.IsNullOrWhiteSpace(accountEmail))
                    snaps = await snapshots.FetchSnapshotsAsync(new[] { emailId }, ct);
                else
                {
                    var accountSnapshots = new WorkflowSnapshotResolver(
                        sp.GetRequiredService<PersistenceController>(),
                        () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>())
                            .Where(a => string.Equals(a, accountEmail.Trim(), StringComparison.OrdinalIgnoreCase))
                            .ToList()
                    );
                    snaps = await accountSnapshots.FetchSnapshotsAsync(new[] { emailId }, ct);
                }
                return snaps.FirstOrDefault();
            },
            async () =>
            {
                var users = sp.GetRequiredService<UserManager>();
                // When no primary email is known yet, the account cache is refreshed before the
                // linked emails are read.
                if (string.IsNullOrEmpty(users.CurrentPrimaryEmail))
                    await users.RefreshTelemetryAccountCacheAsync();
                return users.FetchLinkedEmails();
            });

        // The manager hears about every workflow deletion from the persistence controller; nothing
        // here removes this subscription.
        persistence.WorkflowDeleted += manager.OnWorkflowDeleted;
        return manager;
    }
}
