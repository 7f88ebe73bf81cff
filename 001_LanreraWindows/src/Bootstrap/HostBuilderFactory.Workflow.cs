using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.Bootstrap;

internal static partial class HostBuilderFactory
{
    /// <summary>
    /// Workflow engine services — main-process only.
    /// </summary>
    private static void ConfigureWorkflow(IServiceCollection services)
    {
        // per-account workflow/metadata DB pool. The per-account WorkflowDbContext is
        // resolved from this factory (DI IDbContextFactory<WorkflowDbContext>).
        services.AddSingleton<AccountWorkflowDbFactory>();
        // The factory is exposed under two keys that map to the same singleton, so code asking for
        // IDbContextFactory<WorkflowDbContext> and code asking for AccountWorkflowDbFactory share
        // one instance.
        services.AddSingleton<IDbContextFactory<WorkflowDbContext>>(sp => sp.GetRequiredService<AccountWorkflowDbFactory>());

        // Registration order within this method does not matter: every factory below runs on first
        // resolve, not here, and every type is a singleton, so each lambda runs at most once per
        // container.
        services.AddSingleton<WorkflowVersionStore>();
        services.AddSingleton<WorkflowPersistenceController>(sp =>
        {
            // ActivatorUtilities fills the constructor from the container, so the resolver can be
            // set on the instance before anyone else receives it.
            var controller = ActivatorUtilities.CreateInstance<WorkflowPersistenceController>(sp);
            // The persistence controller reaches the sheet store lazily, so the store
            // only has to be registered by the time anything persists.
            controller.SheetStoreResolver = () => sp.GetService<WorkflowDataSheetStore>();
            return controller;
        });
        services.AddSingleton<WorkflowDataSheetStore>();
        // The aggregated template-builder library.
        services.AddSingleton<WorkflowTemplateStore>();
        services.AddSingleton<WorkflowDocumentStore>();   // Native Draft/Version/Asset documents
        services.AddSingleton<WorkflowMetadataStore>();
        services.AddSingleton<WorkflowCheckpointManager>();
        services.AddSingleton<WorkflowExecutionLog>();
        services.AddSingleton<WorkflowMetrics>();
        services.AddSingleton<WorkflowSessionManager>();
        services.AddSingleton<WorkflowFeedbackLoop>();
        services.AddSingleton<WorkflowMultiturnSession>();
        services.AddSingleton<WorkflowStore>();
        services.AddSingleton<WorkflowSyncService>();
        services.AddSingleton<WorkflowEngine.Managers.AlarmSyncService>();
        services.AddSingleton<WorkflowAiClient>();
        // The interface resolves to the concrete singleton above; registering it as a second type
        // mapping would create a separate client.
        services.AddSingleton<IWorkflowAiClient>(sp => sp.GetRequiredService<WorkflowAiClient>());

        services.AddSingleton(sp =>
        {
            var persistence = sp.GetRequiredService<PersistenceController>();
            var userRepo = sp.GetRequiredService<IUserRepository>();
            // The linked-email list is read through a callback on each use rather than captured
            // here, so accounts linked after construction are still seen.
            return new WorkflowDataNodeLoader(persistence, () => LinkedEmailsSync(userRepo));
        });

        services.AddSingleton(sp =>
        {
            var persistence = sp.GetRequiredService<PersistenceController>();
            var userRepo = sp.GetRequiredService<IUserRepository>();
            var contacts = sp.GetRequiredService<ContactDirectory>();
            var workflows = sp.GetRequiredService<WorkflowPersistenceController>();
            var sheets = sp.GetRequiredService<WorkflowDataSheetStore>();
            // The frequent-contacts callback asks the directory for up to 15 matches of an empty
            // query and keeps up to 15, so changing one limit without the other changes how many
            // contacts reach the AI context.
            return new WorkflowAIContextProvider(
                persistence,
                () => LinkedEmailsSync(userRepo),
                // The most frequent contacts from the CRM directory.
                () => Task.FromResult<IReadOnlyList<WorkflowAIContextProvider.ContactInfo>>(
                    ContextOrgContactsTool.FetchFrequentContacts(contacts.SearchContacts(string.Empty, 15), 15)),
                null,
                // The DataSheet tool; read-only, no mutation.
                () => ContextEnvironmentTool.FetchDataSheetsAsync(workflows, sheets),
                null);
        });

        // Mail-reading node executors resolve their endpoint + linked-email set through
        // IWorkflowMailEndpointResolver.
        services.AddSingleton<IWorkflowMailEndpointResolver, UserManagerMailEndpointResolver>();
        // This resolver reads across every linked account; the approval manager builds narrower
        // copies of it for single-account lookups.
        services.AddSingleton(sp => new WorkflowSnapshotResolver(
            sp.GetRequiredService<PersistenceController>(),
            () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>())));

        // Engine side ports over the product mail/calendar/AI-draft services.
        services.AddSingleton(sp => new WorkflowMailLocatorResolver(
            sp.GetRequiredService<IEmailRepository>(),
            () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>())));
        services.AddSingleton(sp => new WorkflowAttachmentListResolver(
            sp.GetRequiredService<IEmailRepository>(),
            () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>())));
        services.AddSingleton(sp => new WorkflowContactRecipientResolver(
            sp.GetRequiredService<PersistenceController>(),
            () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>())));
        // per-account IMAP UIDVALIDITY for the leasing dispatcher's cursor key.
        services.AddSingleton<WorkflowUidValidityProvider>(sp => new WorkflowUidValidityProvider(
            sp.GetRequiredService<Lanrera.Windows.Repositories.ISyncMetadataRepository>()));
        // The mail, calendar, attachment, draft and recipient adapters below take other services
        // through lambdas that call the provider on each use, so those services are resolved
        // lazily and each lookup returns the same singleton.
        services.AddSingleton(sp => new WorkflowMailSendAdapter(
            sp.GetRequiredService<Lanrera.Windows.EmailLogic.MailTransportService>(),
            sp.GetRequiredService<WorkflowSessionManager>()));
        services.AddSingleton(sp => new WorkflowMailLabelResolver(
            sp.GetRequiredService<IEmailRepository>(),
            // The NavigatorViewModel is the single user-label source.
            account => sp.GetRequiredService<Lanrera.Windows.Views.MainUI.Sidebar.NavigatorViewModel>()
                .CustomLabels(account)));
        // The move-target lambda goes back to the container for the locator on each call instead
        // of holding it, so the locator does not have to be resolvable when this adapter is built.
        services.AddSingleton(sp => new WorkflowMailboxCommandsAdapter(
            sp.GetRequiredService<Lanrera.Windows.Imap.MailBackendResolver>(),
            sp.GetRequiredService<IWorkflowMailEndpointResolver>(),
            // Move targets are resolved by flat email ID through the local mail store.
            emailId => sp.GetRequiredService<WorkflowMailLocatorResolver>().LocateAsync(emailId),
            sp.GetRequiredService<WorkflowMailLabelResolver>(),
            sp.GetRequiredService<Lanrera.Windows.Imap.MailArchiveService>(),
            sp.GetRequiredService<IEmailRepository>()));
        services.AddSingleton(sp => new WorkflowCalendarBridgeAdapter(
            sp.GetRequiredService<Lanrera.Windows.Calendar.CalendarRepository>()));
        services.AddSingleton(sp => new WorkflowAttachmentSourceAdapter(
            sp.GetRequiredService<Lanrera.Windows.Imap.AttachmentManager>(),
            sp.GetRequiredService<IWorkflowMailEndpointResolver>(),
            emailId => sp.GetRequiredService<WorkflowAttachmentListResolver>()
                .ListAttachmentsAsync(emailId),
            (ids, ct) => sp.GetRequiredService<WorkflowSnapshotResolver>()
                .FetchSnapshotsAsync(ids, ct)));
        services.AddSingleton(sp => new WorkflowDraftStoreAdapter(
            sp.GetRequiredService<Lanrera.Windows.EmailLogic.DraftComposer>(),
            sp.GetRequiredService<IWorkflowMailEndpointResolver>()));
        services.AddSingleton(sp => new WorkflowRecipientResolverAdapter(
            (names, ct) => sp.GetRequiredService<WorkflowContactRecipientResolver>()
                .ResolveNamesAsync(names, ct)));
        services.AddSingleton(sp => new WorkflowMailQuerySourceAdapter(
            new Lanrera.Windows.WorkflowEngine.Mcp.McpMailDataSource(
                sp.GetRequiredService<PersistenceController>(),
                () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>()))));

        // Every port is resolved as a required service: a missing registration fails loudly at
        // construction instead of surfacing later as an opaque NullReferenceException.
        services.AddSingleton<IWorkflowEngineServices>(sp => new WorkflowEngineServices(
            sp.GetRequiredService<IWorkflowAiClient>(),
            sp.GetRequiredService<WorkflowDataSheetStore>(),
            sp.GetRequiredService<WorkflowMailSendAdapter>(),
            sp.GetRequiredService<WorkflowMailboxCommandsAdapter>(),
            sp.GetRequiredService<WorkflowCalendarBridgeAdapter>(),
            sp.GetRequiredService<WorkflowAttachmentSourceAdapter>(),
            sp.GetRequiredService<WorkflowDraftStoreAdapter>(),
            sp.GetRequiredService<WorkflowRecipientResolverAdapter>(),
            sp.GetRequiredService<WorkflowDocumentStore>(),   // Native document REST
            sp.GetRequiredService<WorkflowMailQuerySourceAdapter>(),
            new McpContactService(
                sp.GetRequiredService<Lanrera.Windows.NetworkCanvas.NetworkCanvasStore>(),
                () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>())),
            // read-node enrichment source: the per-email AI mailActions, resolved store-direct.
            sp.GetRequiredService<IWorkflowMailActionStore>(),
            // Read tracking for the workflow read nodes.
            sp.GetRequiredService<Lanrera.Windows.Insights.ReadTrackingRecorder>(),
            // staged-file gates for workflow attachments.
            sp.GetRequiredService<Lanrera.Windows.EmailLogic.AttachmentGateService>(),
            // The set of recipients this user has sent to, resolved at USE time
            // (a factory avoids a circular construction).
            () => sp.GetService<Lanrera.Windows.Manager.Contacts.ContactDirectory>() as
                Lanrera.Windows.WorkflowEngine.Core.ISentRecipientHistory));
        // The SINGLE shared executor registry — every consumer pulls this one instance.
        services.AddSingleton<NodeExecutorRegistry>();
        // The orchestrator receives the one shared executor registry; a second registry instance
        // would split node registrations between consumers.
        services.AddSingleton(CreateOrchestrator);
        // The dispatcher singleton also owns the UIDVALIDITY cache and its event subscription;
        // both live as long as the container.
        services.AddSingleton(sp =>
        {
            var persistence = sp.GetRequiredService<WorkflowPersistenceController>();
            var userRepo = sp.GetRequiredService<IUserRepository>();
            var snapshots = sp.GetRequiredService<WorkflowSnapshotResolver>();
            // The dispatcher's per-account UIDVALIDITY comparison reads the CACHED
            // folder state, so a blocked IMAP call can never stall dispatch. The cache entry of an
            // account is dropped whenever a UidValidityChanged event is published for it.
            var uidValidity = new AllMailUidValidityCache(
                sp.GetRequiredService<Lanrera.Windows.Imap.Sync.SyncStateManager>(),
                sp.GetRequiredService<WorkflowSessionManager>());
            // The subscription is made once, when the dispatcher is first resolved;
            // UidValidityChanged events published before that point do not reach the cache.
            sp.GetRequiredService<Core.EventBus>().On<Lanrera.Windows.Imap.Sync.UidValidityChanged>()
                .Subscribe(evt => uidValidity.Invalidate(evt.AccountEmail));
            // Only the three mail-driven trigger types are dispatched here; schedule triggers go
            // through the daemon registered next, so a workflow is not started by both.
            return new WorkflowTriggerDispatcher(
                sp.GetRequiredService<WorkflowOrchestrator>(),
                sp.GetRequiredService<WorkflowSessionManager>(),
                () => persistence.FetchEnabledWorkflowsAsync(
                    new[]
                    {
                        WorkflowNodeType.TriggerEmailAddress,
                        WorkflowNodeType.TriggerOrganization,
                        WorkflowNodeType.TriggerAIInbox,
                    }),
                emailIds => snapshots.FetchSnapshotsAsync(emailIds),
                () => LinkedEmailsSync(userRepo),
                // Per-account cached UIDVALIDITY (AllMailPrefix); null when unknown — never 0.
                getUidValidity: account => uidValidity.Get(account),
                // The path→role map of the same cached state, queried ONLY at the
                // baseline discriminator to separate a folder-RENAME from a genuine expunge rebuild.
                getBaselineFolderRole: account => uidValidity.BaselineFolderRole(account),
                // Organization trigger scope: inbox mail under a triggered org's participant
                // emails must dispatch; this supplies the CRM org↔email seed for the linked accounts.
                loadOrganizationScope: (orgIds, ct) => sp.GetRequiredService<Lanrera.Windows.NetworkCanvas.NetworkCanvasStore>()
                    .LoadOrganizationTriggerScopeAsync(LinkedEmailsSync(userRepo), orgIds, ct),
                // The detailed organization scope loader.
                loadOrganizationScopeDetailed: (orgIds, ct) => sp.GetRequiredService<Lanrera.Windows.NetworkCanvas.NetworkCanvasStore>()
                    .LoadOrganizationTriggerScopeDetailedAsync(LinkedEmailsSync(userRepo), orgIds, ct),
                // SPF/DKIM/DMARC triggers verify the sender through a Graph lookup.
                getSenderAuth: (mail, ct) => sp.GetRequiredService<Lanrera.Windows.Imap.GraphMailSyncManager>()
                    .LookupSenderAuthAsync(mail.AccountEmail, mail.Id, mail.RfcMessageId, ct));
        });
        // The Schedule Trigger daemon. Depends only on WorkflowOrchestrator
        // (same chain the dispatcher uses) — no cycle.
        services.AddSingleton(sp =>
        {
            // The daemon is handed the same orchestrator singleton as the dispatcher, so both
            // share one executor registry and checkpoint manager.
            var persistence = sp.GetRequiredService<WorkflowPersistenceController>();
            return new WorkflowScheduleDaemon(
                sp.GetRequiredService<WorkflowOrchestrator>(),
                () => persistence.FetchWorkflowsByTriggerTypeAsync(
                    new[] { WorkflowNodeType.TriggerSchedule }),
                async wf =>
                {
                    // Every cursor advance is saved with a version bump (`noBump` is FALSE).
                    // Persist is the ONLY acceptable outcome: a failed save throws, so the
                    // daemon does not treat this run's cursor advance as stored.
                    if (!await persistence.UpdateWorkflowAsync(wf, noBump: false).ConfigureAwait(false))
                        throw new System.IO.IOException("workflow_persist_failed — the schedule daemon change could not be saved to the local store.");
                });
        });
        // The ONE action store.
        services.AddSingleton<IWorkflowMailActionStore>(sp =>
        {
            // This is the single action store; the engine services and the approval manager both
            // resolve this instance, so a mark written through one is visible through the other.
            var userRepo = sp.GetRequiredService<IUserRepository>();
            return new WorkflowMailActionResolver(
                sp.GetRequiredService<PersistenceController>(),
                () => LinkedEmailsSync(userRepo));
        });
        // The approval manager is built from both persistence controllers: the workflow one for
        // fetching and deletion events, the mail one for snapshot lookups.
        services.AddSingleton(sp =>
        {
            var persistence = sp.GetRequiredService<WorkflowPersistenceController>();
            var snapshots = sp.GetRequiredService<WorkflowSnapshotResolver>();
            // The action store: mark the proposal APPLIED on Approve so the
            // node never re-surfaces it — and record it on the per-email proposal.
            var actionStore = sp.GetRequiredService<IWorkflowMailActionStore>();
            // The account-scope lambda returns null when no snapshot is found for the email ID.
            var approval = new WorkflowApprovalManager(
                    sp.GetRequiredService<WorkflowOrchestrator>(),
                    sp.GetRequiredService<WorkflowCheckpointManager>(),
                    id => persistence.FetchWorkflowAsync(id),
                    sp.GetRequiredService<Core.EventBus>(),
                    // account-scoped gate: resolve the holding email's account so a
                    // team member never sees (or acts on) another account's approvals.
                    async emailId => (await snapshots.FetchSnapshotsAsync(new[] { emailId }))
                        .FirstOrDefault()?.AccountEmail,

                // A DECIDED hold also drops its standing Draft Studio entry.
                async (accountEmail, draftId) =>
                {
                    // Draft Studio removal runs first and is skipped when IMcpServices is not
                    // registered; unlike the IMAP step below it is not wrapped, so an exception
                    // there propagates to the caller.
                    var drafts = sp.GetService<Lanrera.Windows.WorkflowEngine.Mcp.IMcpServices>()?.Drafts;
                    if (drafts is not null) await drafts.RemoveDraftAsync(accountEmail, draftId);
                    // completion (including a user-Rejected hold) also cleans the
                    // IMAP Drafts-folder original. Best-effort, never blocks.
                    var draftStore = sp.GetService<WorkflowDraftStoreAdapter>();
                    // GetService returns null instead of throwing when the adapter is
                    // unregistered, so server-side cleanup is silently skipped in that case.
                    if (draftStore is not null)
                    {
                        try
                        {
                            // A false result and a thrown exception are both logged as warnings
                            // and neither escapes, so draft cleanup failure never fails the
                            // decision.
                            var removed = await draftStore.RemoveServerDraftAsync(accountEmail, draftId);
                            if (!removed)
                                // warn, not debug: a leftover IMAP-Drafts original is
                                // actionable (the cleanup invariant failed), not noise.
                                Serilog.Log.Warning("[#2178] 승인/거부 후 서버 초안 정리 실패 ({Account}) draftId={DraftId}",
                                    accountEmail, Lanrera.Windows.ViewModels.LogPrivacy.MailTag(draftId));
                        }
                        catch (Exception ex)
                        {
                            // Never block approval on the IMAP side; log and carry on.
                            Serilog.Log.Warning("[#2178] 승인/거부 후 서버 초안 정리 예외(무시) ({Account}): {Err}", accountEmail, ex.Message);
                        }
                    }
                },
                async (emailId, runId) =>
                {
                    // FromJson receives whatever the store returns for the email, and a null
                    // result means no proposal exists, so nothing is marked or written back.
                    var action = Lanrera.Windows.AiProposal.Models.EmailAction.FromJson(
                        await actionStore.FetchActionJsonAsync(emailId));
                    if (action is null) return;
                    // The completion is recorded against this run ID and the whole action is
                    // written back as JSON, replacing the stored copy.
                    action.MarkApprovalCompleted(runId);
                    await actionStore.UpdateActionAsync(emailId, action.ToJson());
                },
                // The feedback loop, when registered.
                sp.GetService<WorkflowFeedbackLoop>(),
                // The body-reapply seam: resolve a fresh snapshot of the email, scoped to
                // the given account when one is passed.
                async (emailId, accountEmail, ct) =>
                {
                    // With no account given, the shared all-accounts resolver is used; otherwise a
                    // fresh resolver is built per call whose linked list is filtered to the
                    // trimmed account, compared case-insensitively.
                    var resolver = string.IsNullOrWhiteSpace(accountEmail)
                        ? snapshots
                        : new WorkflowSnapshotResolver(
                            sp.GetRequiredService<PersistenceController>(),
                            () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>())
                                .Where(a => string.Equals(a, accountEmail.Trim(), StringComparison.OrdinalIgnoreCase))
                                .ToList());
                    // If the given account is not among the linked ones the filtered list is
                    // empty.
                    var snaps = await resolver.FetchSnapshotsAsync(new[] { emailId }, ct);
                    return snaps.FirstOrDefault();
                },
                // The linked accounts of the user manager; the account cache is refreshed
                // first when no primary account is known yet.
                async () =>
                {
                    var m = sp.GetRequiredService<Lanrera.Windows.Manager.UserManager>();
                    // An empty or null primary email triggers a cache refresh before the linked
                    // list is read; if the refresh still leaves it empty, whatever
                    // FetchLinkedEmails returns is passed through unchanged.
                    if (string.IsNullOrEmpty(m.CurrentPrimaryEmail))
                        await m.RefreshTelemetryAccountCacheAsync();
                    return (IReadOnlyCollection<string>)m.FetchLinkedEmails();
                });
            // The deletion handler is attached only when the approval manager is first resolved,
            // and the handler keeps it reachable from the persistence controller for the
            // container's lifetime.
            persistence.WorkflowDeleted += approval.OnWorkflowDeleted;
            return approval;
        });
        // Workflow rows are reset on sign-out so the next account starts clean.
        services.AddSingleton<WorkflowLogoutReset>();
    }
}
