/*
 * Registers the desktop client's services with the Microsoft dependency injection container:
 * WebSocket and AI proposal plumbing, the mail action, send, outbox and drive-upload services, and
 * then the domain services for the network canvas, calendar, email types, contacts and toasts. All
 * but one registration are singletons, so each resolves to one shared instance per container.
 * Factory lambdas run lazily, on the first request for their service. GetRequiredService throws
 * when a dependency is unregistered, while GetService returns null instead.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.AiProposal.Transport;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Manager.Notifications;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Bootstrap
{
    internal static partial class HostBuilderFactory
    {
        /// <summary>
        /// Unlike the other registrations, WebSocketOptions is built right here.
        /// ServerEndpoints.WebSocketUrl is read and parsed into a Uri when this method runs, so a
        /// malformed URL throws during setup rather than at first use.
        /// </summary>
        private static void ConfigureWebSocketAndAi(IServiceCollection services)
        {
            // ---- (Section 5: AI/Lazy fetch setup) ----
            services.AddSingleton(new WebSocketOptions(new Uri(ServerEndpoints.WebSocketUrl)));
            services.AddSingleton<WebSocketManager>();
            services.AddSingleton<AiProposalBroker>();

            // ---- AI PROPOSAL QUEUE (offline history review) ----
            services.AddSingleton<ProposalStore>();
            // The ledger gets its AppPaths from the container, so AppPaths must be registered or
            // the first resolution of IAiBackfillLedger throws.
            services.AddSingleton<IAiBackfillLedger>(sp =>
                new FileAiBackfillLedger(sp.GetRequiredService<AppPaths>()));
            services.AddSingleton<AiRequestManager>();
            services.AddSingleton<AiSummaryFetchClient>();
            services.AddSingleton<AiResultIngestService>();
            services.AddSingleton<IAiSummaryStore, AiSummaryStore>();
            // Email action helper. Single instance across the process, so
            // every window shares one copy of per-action state.
            services.AddSingleton<EmailActionHelper>();
            // Per-stream action handler; transient, one per request.
            services.AddTransient<EmailActionViewModel>();

            // Email action surface: IMAP moves, SMTP replies, calendar TaskAdd.
            services.AddSingleton<EmailParser>();
            services.AddSingleton<EmailActionService>();
            services.AddSingleton<DraftComposer>();
            services.AddSingleton<GraphMailSender>();
            // Microsoft Graph unread sync manager.
            services.AddSingleton<GraphMailSyncManager>();
            services.AddSingleton<GraphMailDeltaSyncManager>();
            services.AddSingleton<GraphMailboxBackend>();
            services.AddSingleton<MailBackendResolver>();
            // The factory names the two constructor arguments explicitly, repository first and
            // backend resolver second, instead of letting the container choose a constructor.
            services.AddSingleton<MailArchiveService>(sp => new MailArchiveService(
                sp.GetRequiredService<IEmailRepository>(),
                sp.GetRequiredService<MailBackendResolver>()));
            services.AddSingleton<SmtpSender>();
            // Live-provider lookup for Sent messages.
            services.AddSingleton<ISentLookupService, SentLookupService>();
            services.AddSingleton<OutboxStore>();
            services.AddSingleton<MailTransportResolver>();
            services.AddSingleton<OneDriveUploadService>();
            services.AddSingleton<GoogleDriveUploadService>();
            // This forwards the interface to the GoogleDriveUploadService singleton above, so both
            // keys yield one instance. A plain interface-to-type mapping would build a second,
            // separate Google Drive uploader.
            services.AddSingleton<IDriveUploadService>(sp => sp.GetRequiredService<GoogleDriveUploadService>());
            // Attachment size threshold gate. IDriveUploadService resolves to
            // Google Drive; OneDrive is passed alongside it.
            services.AddSingleton(sp => new AttachmentGateService(
                sp.GetRequiredService<UserManager>(),
                sp.GetRequiredService<AccessTokenManager>(),
                sp.GetService<IDriveUploadService>(),
                sp.GetService<OneDriveUploadService>()));
            // Here OneDriveUploadService is required, whereas the gate above asks for it with
            // GetService and tolerates null. IDriveUploadService is registered above, so in this
            // setup neither service receives a null drive uploader.
            services.AddSingleton(sp => new DriveAttachmentInterceptor(
                sp.GetRequiredService<UserManager>(),
                sp.GetRequiredService<ImapLogger>(),
                sp.GetService<IDriveUploadService>(),
                sp.GetRequiredService<OneDriveUploadService>()));
            services.AddSingleton<MailTransportService>();
            services.AddSingleton<OutboxManager>();
            // ISentLookupService is fetched with GetService, so the coordinator must cope with
            // null. Here it receives the SentLookupService registered earlier.
            services.AddSingleton(sp => new OutboxRecoveryCoordinator(
                sp.GetRequiredService<OutboxStore>(),
                sp.GetRequiredService<OutboxManager>(),
                sp.GetRequiredService<UserManager>(),
                sp.GetRequiredService<ImapLogger>(),
                sp.GetService<ISentLookupService>()));
            services.AddSingleton<GmailLabelApiClient>();
            services.AddSingleton<ThreadBuilder>();
            services.AddSingleton<WebSocketMessageRouter>();
            services.AddSingleton<RemindScheduler>();
            services.AddSingleton<ShareManager>();
            services.AddSingleton<RemindManager>();
            // WorkflowMailSendAdapter is not registered in this method; it must be registered
            // before the first resolution of UnsubscribeService, or that resolution throws.
            services.AddSingleton<UnsubscribeService>(sp =>
                new UnsubscribeService(
                    sp.GetRequiredService<WorkflowMailSendAdapter>()));
        }

        /// <summary>
        /// Registers the domain-layer singletons. Interface keys such as IInfoProviding resolve
        /// only through that interface, not through the concrete type.
        /// </summary>
        private static void ConfigureDomain(IServiceCollection services)
        {
            // ---- Domain services (NetworkCanvas, Calendar) ----
            services.AddSingleton<GraphLayoutEngine>();
            services.AddSingleton<ConfirmedOrgSync>();
            services.AddSingleton<NetworkCanvasStore>();
            services.AddSingleton<ConfirmedOrgConvergeService>();
            services.AddSingleton<NetworkContactSync>();
            services.AddSingleton<CalendarEngine>();
            services.AddSingleton<RemindStore>();
            services.AddSingleton<CalendarRepository>();

            // ---- Domain services (email types) ----
            services.AddSingleton<IOriginalEmailResolver, OriginalEmailResolver>();
            services.AddSingleton<IInfoProviding, EmailInfoProvider>();
            services.AddSingleton<IRelatedEmailService, RelatedEmailService>();

            // Per-account stream membership, file-backed under AppPaths.
            services.AddSingleton<IStreamMembershipStore>(sp =>
                new FileStreamMembershipStore(sp.GetRequiredService<AppPaths>()));

            // Scheduled-message persistence, file-backed under AppPaths.
            services.AddSingleton<ScheduledMessageManager>(sp =>
                new ScheduledMessageManager(sp.GetRequiredService<AppPaths>()));

            // EmailFilter manager. The static `Shared` property is the
            // canonical accessor; DI-injected consumers and the static
            // reach the same instance.
            services.AddSingleton<EmailFilterManager>(_ => EmailFilterManager.Shared);

            // Account-scoped contact directory.
            services.AddSingleton<ContactDirectory>(sp =>
            {
                // ActivatorUtilities fills the constructor from the container without looking up
                // ContactDirectory itself. Asking sp for ContactDirectory inside its own factory
                // would re-enter this factory.
                var directory = ActivatorUtilities.CreateInstance<ContactDirectory>(sp);
                // Installs the process-wide lookup MailRowDisplay.ContactName
                // resolves per-row sender names through.
                Lanrera.Windows.ViewModels.MailRowDisplay.ContactNameLookup = directory.CachedDisplayName;
                // The directory that was wired into the static lookup is returned, so container
                // consumers and MailRowDisplay share one instance.
                return directory;
            });

            // Single shared toast coordinator.
            services.AddSingleton<ToastCoordinator>();
        }
    }
}
