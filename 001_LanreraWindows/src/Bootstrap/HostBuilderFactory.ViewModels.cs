/*
 * Registers the app's view models, background hosted services and workflow conversation services
 * in the dependency-injection container. It also holds the HTTP retry rules: a register that tags
 * each POST path with a PostRetry kind and its reason, two path sets, and a Polly policy that
 * retries transient BFF failures. ConversationStoreSourceAdapter lets MCP code read the singleton
 * workflow conversation store through IMcpConversationSource. AllMailUidValidityCache keeps one
 * IMAP UIDVALIDITY per account, taken from the all-mail folder where one exists and from the inbox
 * otherwise. It fills itself in the background on first request and rewrites stored session
 * baselines whose validity is still a placeholder.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lanrera.Windows.Repositories;
using Polly;
using Polly.Extensions.Http;
using Polly.Timeout;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Views.NetworkCanvas;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Lanrera.Windows.Views.Onboarding;
using Lanrera.Windows.Views.AIPersona;
using Lanrera.Windows.Views.MainUI;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Lanrera.Windows.Views.Insights;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.Models;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Views.Plan;
using Lanrera.Windows.Views.PriorityStack;
using Lanrera.Windows.Views.Crew;
using Lanrera.Windows.Views.MainUI.Compose;
using CommunityToolkit.Mvvm.Messaging;


namespace Lanrera.Windows.Bootstrap
{
    internal static partial class HostBuilderFactory
    {
        /// <summary>
        /// Lifetimes matter here: a singleton is built once and shared by every view that resolves
        /// it, so its state lasts for the whole app run. A transient is built fresh on each
        /// resolve, so each dialog or sheet starts empty.
        /// </summary>
        private static void ConfigureViewModels(IServiceCollection services)
        {
            // Transient, so each opening of the custom email wizard gets a view model with no
            // leftover input from an earlier run.
            services.AddTransient<CustomEmailWizardViewModel>();

            // DI Services
            services.AddSingleton<AppStateViewModel>(); 
            // Singleton, so every view that resolves MainUIViewModel shares the same main-window
            // state.
            services.AddSingleton<MainUIViewModel>();

            // DI Views - ViewModels
            services.AddSingleton<OnboardingViewModel>();
            // The AI persona view model is a shared singleton, so persona edits stay visible
            // across views for the app's lifetime.
            services.AddSingleton<AIPersonaViewModel>();
            // Built by a factory because one constructor argument is a delegate. The lambda
            // resolves IUserRepository each time it is invoked, not once at registration. EventBus
            // is fetched with GetService, so the view model receives null when no EventBus is
            // registered, where GetRequiredService would throw.
            services.AddSingleton<CalendarViewModel>(sp => new CalendarViewModel(
                sp.GetRequiredService<SessionManager>(),
                sp.GetRequiredService<Lanrera.Windows.Calendar.CalendarEngine>(),
                sp.GetRequiredService<Lanrera.Windows.Calendar.CalendarRepository>(),
                () => LinkedEmailsSync(sp.GetRequiredService<IUserRepository>()),
                sp.GetService<Lanrera.Windows.Core.EventBus>()
            ));
            // Transient, so every send flow gets its own sender state.
            services.AddTransient<EmailSenderViewModel>();
            // Singleton, shared by every view that resolves the email control.
            services.AddSingleton<EmailControlViewModel>();
            // One workflow view model is shared app-wide. Each resolve of the container view model
            // below gets a new instance.
            services.AddSingleton<WorkflowViewModel>();
            // Transient, so each workflow container gets its own view model while all of them
            // share the singleton WorkflowViewModel above.
            services.AddTransient<WorkflowContainerViewModel>();
            // NetworkCanvas 자동 분류 클라이언트 (BFF `/api/network/classify_mail_purpose`)
            services.AddSingleton<MailPurposeAiClient>();
            // 백그라운드 자동 분류 캐시
            services.AddSingleton<MailPurposeAiCache>(_ => new MailPurposeAiCache(null));
            // "이 사람들끼리 모였나?" 자동 카드 (조직 추천 패널)
            services.AddSingleton<OrgProposalService>();
            // 회고 평가 러너는 IHostedService 로 자동 부팅
            services.AddHostedService<MailPurposeEvalRunner>();
            // Registered as a hosted service, so the generic host starts this workflow seeder
            // together with the other hosted services when the host runs.
            services.AddHostedService<Lanrera.Windows.WorkflowEngine.DevSeed.NodeTestWorkflowSeeder>();
            // NetworkCanvas 시각화 뷰 — 시작 시점 부하 방지를 위해 lazy singleton
            services.AddSingleton<NetworkCanvasViewModel>();
            // MainUI에서 사용하는 공통 ViewModel (사이드바/설정/인사이트 등)
            services.AddSingleton<SidebarViewModel>();
            // Settings, insights, plan, priority stack and crew view models are singletons, so
            // switching between these pages keeps each page's state.
            services.AddSingleton<SettingsViewModel>();
            // Singleton, so general settings edits are held in one instance shared by every view.
            services.AddSingleton<GeneralSettingsViewModel>();
            // Singleton, so insights data stays in one instance while the user moves between
            // pages.
            services.AddSingleton<InsightsViewModel>();
            // Singleton, so plan state survives leaving and returning to the plan page.
            services.AddSingleton<PlanViewModel>();
            // Singleton, so the priority stack keeps its state across page switches.
            services.AddSingleton<PriorityStackViewModel>();
            // Singleton, so crew state is shared by every view that resolves it.
            services.AddSingleton<CrewViewModel>();
            // 새 메일 — Transient 라서 열 때마다 빈 시트로 시작.
            services.AddTransient<ComposeViewModel>();
            // StartupManager and the navigator are singletons, so every caller resolves the same
            // startup and navigation state.
            services.AddSingleton<StartupManager>();
            // Singleton navigator, so navigation state is the same for every view that resolves
            // it.
            services.AddSingleton<NavigatorViewModel>();

            // One shared conversation store. The MCP adapter registered below wraps this same
            // instance, so chat views and MCP lookups see the same conversations.
            services.AddSingleton<Lanrera.Windows.WorkflowEngine.Store.WorkflowConversationStore>();

            // Workflow 채팅 / 에이전트 진행도
            services.AddSingleton<AgentProgressViewModel>();
            // Singleton, so the workflow chat keeps its state across page switches.
            services.AddSingleton<WorkflowAIChatViewModel>();
            // Exposes the singleton store through the MCP conversation-source interface. The
            // adapter is itself a singleton and holds the store instance resolved the first time
            // it is built.
            services.AddSingleton<Lanrera.Windows.WorkflowEngine.Mcp.IMcpConversationSource>(sp => new ConversationStoreSourceAdapter(
                sp.GetRequiredService<Lanrera.Windows.WorkflowEngine.Store.WorkflowConversationStore>()));
        }

        /// <summary>
        /// Each entry pairs a POST path with a PostRetry kind and a Korean reason for that kind.
        /// Retry entries are paths where a repeated request leaves the same result. RetryWithKey
        /// entries describe what a second request does when it carries no key. Once entries are
        /// paths where a second request fails or duplicates work. Paths written with braces, such
        /// as {org_id}, are templates.
        /// </summary>
        internal static readonly System.Collections.Generic.IReadOnlyList<PostRetryRule> PostRetryRegister =
        [
            new("/workflow/sync", PostRetry.Retry, "워크플로 id 로 덮어쓴다(upsert) — 두 번 받아도 한 벌"),
            new("/alarm/sync", PostRetry.Retry, "알람 id 로 덮어쓴다(upsert) — 두 번 받아도 한 벌"),
            new("/v1/agent/feedback/context", PostRetry.Retry, "(2026-11-03 결정 45) 한 사람 · 한 답에 하나 — (user_id, message_id) 로 덮어쓴다(upsert) · 피드백 기록은 다시 남기지 않는다 — 두 번 받아도 한 벌"),
            new("/api/network/add_member", PostRetry.Retry, "조직 멤버를 집합에 넣는다($addToSet) — 두 번 넣어도 하나"),
            new("/api/network/dismiss_org", PostRetry.Retry, "(사용자 · 멤버 묶음 해시) 로 덮어쓴다 — 두 번 거절해도 한 줄"),
            new("/hosting/domain/register", PostRetry.Retry, "같은 주인의 같은 도메인은 같은 기록을 덮어쓴다(upsert) — 남의 것이면 첫 번부터 409"),
            new("/hosting/domain/verify", PostRetry.Retry, "DNS 를 확인해 상태만 덮는다 — 만드는 것이 없다"),
            new("/email/login_allowed", PostRetry.Retry, "(2026-11-02 대책 A3-3) 신원 칸 하나를 같은 값으로 덮는다 — 두 번 받아도 한 값"),
            new("/v1/confirm/begin", PostRetry.Retry, "재확인 번호가 하나 더 생길 뿐(5분 · 한 번 · 쓰지 않은 번호는 저절로 사라진다) — 받은 번호만 싣는다"),
            new("/hosting/mailbox/create", PostRetry.RetryWithKey, "열쇠 없이 두 번째는 「이미 있는 내 사서함 — 비밀번호 다시 발급」 428 이 된다"),
            new("/org/create", PostRetry.RetryWithKey, "열쇠 없이 두 번째는 409 already_in_org — 만들어졌는데 「실패」 로 보인다"),
            new("/org/{org_id}/invite", PostRetry.RetryWithKey, "열쇠 없이 두 번째는 앞 초대를 지우고 메일을 한 통 더 보낸다(앞 링크는 「초대 없음」)"),
            new("/org/{org_id}/shared-address", PostRetry.RetryWithKey, "열쇠 없이 두 번째는 409 — 비밀번호는 첫 응답에만 있다"),
            new("/org/invite/accept", PostRetry.RetryWithKey, "[2026-11-02 결정 39] 열쇠 없이 두 번째는 409 — 들어갔는데 「실패」 · 확인 코드는 이미 소진 · 열쇠가 있으면 첫 응답을 돌려준다"),
            new("/org/invite/preview", PostRetry.Retry, "읽기만 한다 — 상태가 바뀌지 않는다(2026-11-02 A3-1)"),
            new("/org/invite/code", PostRetry.Once, "[2026-11-02 결정 39] 두 번째는 429(분당 1) · 메일이 두 통 갈 수 있다 — 앱이 429 를 「방금 보냈다」 로 읽어 입력 칸으로 간다"),
            new("/org/{org_id}/shared-address/{localpart}/rotate-password", PostRetry.Once, "(2026-11-02 #2553) 두 번째는 비밀번호를 또 바꾸거나 쓴 번호로 428 · 첫 번째가 바꿨는데 「실패」 로 보인다 — 화면이 다시 읽는다"),
            new("/org/invite/decline", PostRetry.Once, "[2026-11-02 A3-6] 두 번째는 409 — 거절됐는데 「실패」 로 보인다"),
            new("/org/{org_id}/invite/{invite_id}/cancel", PostRetry.Once, "[2026-11-02 A3-6] 두 번째는 404 · 취소 알림 메일은 첫 번째에만 — 취소됐는데 「실패」 로 보인다"),
            new("/org/{org_id}/leave", PostRetry.Once, "[2026-11-02 A3-7] 재확인 번호는 한 번만 쓴다 — 두 번째는 428 · 403"),
            new("/org/{org_id}/transfer", PostRetry.Once, "[2026-11-02 A3-7] 두 번째는 제안 알림 메일을 한 통 더 보낸다"),
            new("/org/{org_id}/transfer/accept", PostRetry.Once, "[2026-11-02 A3-7] 두 번째는 409 transfer_not_pending — 받았는데 「실패」 로 보인다"),
            new("/org/{org_id}/transfer/decline", PostRetry.Once, "[2026-11-02 A3-7] 두 번째는 409 transfer_not_pending"),
            new("/org/{org_id}/transfer/cancel", PostRetry.Retry, "[2026-11-02 A3-7] 제안 칸을 지운다 — 없어도 성공(두 번 받아도 같다)"),
            new("/email/custom/link", PostRetry.Once, "두 번째는 409 already linked · 몸통에 비밀번호가 있어 서버가 열쇠를 달지 않는다"),
            new("/auth/login/exchange", PostRetry.Once, "일회 코드 — 서버가 첫 요청에 썼으면 두 번째는 실패(로그인이 실패로 보인다)"),
            new("/auth/account-deletion/restore", PostRetry.Once, "삭제 대기 세션 복구 — 첫 요청이 복구했으면 두 번째는 그 세션이 죽어 401(복구됐는데 「실패」 로 보인다) · 사람이 다시 누른다"),
            new("/v1/me/export/code", PostRetry.Once, "(2026-11-02 대책 4-7) 코드 재발송은 분당 1 — 두 번째는 429 로 「실패」 처럼 보인다"),
            new("/v1/me/export", PostRetry.Once, "(2026-11-02 대책 4-7) 받는 것은 사용자가 다시 누른다 — 공용 재시도로 묶기를 겹쳐 돌리지 않는다"),
            new("/v1/me/export/done", PostRetry.Once, "(2026-11-02 대책 4-7) 장부 마감 — 못 닫아도 담당자가 본다"),
            new("/auth/devices/revoke", PostRetry.Once, "기기 하나 끊기의 두 번째는 404(이미 끊음) — 끊겼는데 「실패」 로 보인다(모두 끊기는 0 이라 같지만 한 길로 둔다)"),
            new("/email/link/finish", PostRetry.Once, "일회 코드 — 서버가 첫 요청에 썼으면 두 번째는 실패(연결이 실패로 보인다)"),
            new("/v1/consents", PostRetry.Once, "동의 이력이 두 줄 쌓인다"),
            new("/workflow/feedback", PostRetry.Once, "피드백 행이 두 개 쌓이고 편집 분석 묶음이 두 배로 빨리 찬다"),
            new("/v1/agent/feedback", PostRetry.Once, "피드백 행이 두 개 쌓인다"),
            new("/api/feedback", PostRetry.Once, "(2026-11-09 결정 46) 앱 피드백(FeedbackUploader.Endpoint) — 서버가 같은 요청을 알아보지 않아 두 건이 저장되고 하루 한도를 두 칸 쓴다 · 이미지 25MB 를 다시 올린다 — 실패하면 시트에 글이 남아 사람이 다시 누른다"),
            new("/api/network/sync_organization", PostRetry.Once, "의도 이력(쌓기만 한다)이 두 줄 — 추천 엔진이 같은 거절을 두 번 센다"),
        ];

        /// <summary>
        /// 안에서 다시 부르는 쪽이 직접 쥔 경로 — 바깥이 또 부르지 않는다.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> OwnRetryLadderPaths = new(StringComparer.OrdinalIgnoreCase)
        {
            "/email/swag/fetch",
            "/insights",
        };

        /// <summary>
        /// AI 추론을 부르는 네트워크 경로.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> AiNetworkPaths = new(StringComparer.OrdinalIgnoreCase)
        {
            "/api/network/classify_mail_purpose",
            "/api/network/recommend_organizations",
            "/api/network/summarize_organization",
            "/api/network/organization_flow",
        };

        // BFF 재시도 정책 — 일시 오류를 지수 백오프로 세 번까지 다시 보낸다.
        internal static Polly.IAsyncPolicy<System.Net.Http.HttpResponseMessage> BffRetryPolicy(System.Net.Http.HttpRequestMessage request)
        {
            // The policy is built per request so that onRetry can pass that request to
            // ApiTraceHandler. HandleTransientHttpError covers HttpRequestException, 5xx responses
            // and 408. The delay is 200 ms times 2^attempt, so attempts 1, 2 and 3 wait 400, 800
            // and 1600 ms, adding up to 2.8 s before the final response is returned.
            IAsyncPolicy<HttpResponseMessage> policy = Polly.Extensions.Http.HttpPolicyExtensions
                .HandleTransientHttpError()
                .WaitAndRetryAsync(
                    retryCount: 3,
                    sleepDurationProvider: attempt => TimeSpan.FromMilliseconds(200 * Math.Pow(2, attempt)),
                    onRetry: (_, _, attempt, _) =>
                    {
                        // Records the retry number against the specific request, so traces show
                        // which attempt produced the final response.
                        Lanrera.Windows.Manager.Networking.ApiTraceHandler.NoteRetry(request, attempt);
                    });
            // The request is captured only by the onRetry callback. The policy returns whatever
            // the last attempt produced, whether success or failure.
            return policy;
        }

        /// <summary>
        /// One register row: a POST path or path template, its retry kind, and the human-readable
        /// reason kept with it.
        /// </summary>
        internal sealed record PostRetryRule(string Path, PostRetry Kind, string Why);

        /// <summary>
        /// Bridges WorkflowConversationStore to IMcpConversationSource. Each call forwards to the
        /// store and converts the store's ConversationReference results into McpConversationRef.
        /// </summary>
        private sealed class ConversationStoreSourceAdapter : Lanrera.Windows.WorkflowEngine.Mcp.IMcpConversationSource
        {
            /// <summary>
            /// The store instance handed in by the DI factory above. All three members read from
            /// it.
            /// </summary>
            private readonly Lanrera.Windows.WorkflowEngine.Store.WorkflowConversationStore _store;

            /// <summary>
            /// Takes the store from the factory registration, so the adapter reads whatever
            /// instance the container resolved.
            /// </summary>
            public ConversationStoreSourceAdapter(Lanrera.Windows.WorkflowEngine.Store.WorkflowConversationStore store)
            {
                _store = store;
            }

            /// <summary>
            /// Forwards query, exclusion id and limit unchanged to the store. ToList materialises
            /// the mapped results, so the caller gets a finished list and not a lazy query over the
            /// store.
            /// </summary>
            public System.Collections.Generic.IReadOnlyList<Lanrera.Windows.WorkflowEngine.Mcp.McpConversationRef> Search(string query, string excludingId, int limit)
                => _store.SearchConversations(query, excludingId, limit).Select(ToRef).ToList();

            /// <summary>
            /// Same shape as Search, but for the store's recent conversations, minus the excluded
            /// id.
            /// </summary>
            public System.Collections.Generic.IReadOnlyList<Lanrera.Windows.WorkflowEngine.Mcp.McpConversationRef> Recent(string excludingId, int limit)
                => _store.RecentConversations(excludingId, limit).Select(ToRef).ToList();

            /// <summary>
            /// Read live from the store on each access, so it follows whichever conversation the
            /// store currently marks as active.
            /// </summary>
            public string ActiveConversationId => _store.ActiveConversationId;

            /// <summary>
            /// Joins every snippet into one "Role: Content" line per snippet, separated by
            /// newlines. For example, a user snippet "hi" followed by an assistant snippet "hello"
            /// becomes "user: hi\nassistant: hello". The raw snippet list is passed along as well.
            /// </summary>
            private static Lanrera.Windows.WorkflowEngine.Mcp.McpConversationRef ToRef(Lanrera.Windows.WorkflowEngine.Models.ConversationReference r)
                => new Lanrera.Windows.WorkflowEngine.Mcp.McpConversationRef(
                    r.ConversationId,
                    r.ConversationTitle,
                    r.Date,
                    string.Join("\n", r.Snippets.Select(s => s.Role + ": " + s.Content)),
                    r.Snippets);
        }

        private sealed partial class AllMailUidValidityCache
        {
            /// <summary>
            /// Persisted per-account sync state. WarmAsync reads it first and writes the resolved
            /// validity and folder role back to it.
            /// </summary>
            private readonly Lanrera.Windows.Imap.Sync.SyncStateManager _syncState;
            /// <summary>
            /// Owns the per-account session baselines (uid plus validity) that the two Migrate
            /// methods rewrite.
            /// </summary>
            private readonly Lanrera.Windows.WorkflowEngine.Core.WorkflowSessionManager _sessions;
            /// <summary>
            /// Resolved value per account, keyed case-insensitively, so addresses that differ only
            /// in letter case share one entry.
            /// </summary>
            private readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Used as a concurrent set of accounts whose warm-up is running. The byte value is
            /// never read.
            /// </summary>
            private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Only entries not taken from an all-mail folder are re-resolved, and only once they
            /// are older than this one minute.
            /// </summary>
            private static readonly TimeSpan UpgradeRecheckInterval = TimeSpan.FromMinutes(1);
            /// <summary>
            /// Both dependencies are stored as-is. No lookup happens until Get or
            /// BaselineFolderRole is called.
            /// </summary>
            public AllMailUidValidityCache(Lanrera.Windows.Imap.Sync.SyncStateManager syncState, Lanrera.Windows.WorkflowEngine.Core.WorkflowSessionManager sessions)
            {
                _syncState = syncState;
                _sessions = sessions;
            }

            /// <summary>
            /// Never waits on the network. A hit returns the cached value at once. A miss starts
            /// WarmAsync without awaiting it and returns null, so the first call for an account
            /// returns null and later calls see the value once warming finishes.
            /// </summary>
            public uint? Get(string accountEmail)
            {
                // Blank or whitespace addresses get null and never start a warm-up.
                if (string.IsNullOrWhiteSpace(accountEmail)) return null;
                if (_cache.TryGetValue(accountEmail, out var e))
                {
                    // An inbox-based entry checked more than a minute ago triggers a background
                    // re-resolve but is still returned this time. All-mail entries are never
                    // rechecked here.
                    if (!e.FromAllMail && DateTime.UtcNow - e.CheckedAtUtc > UpgradeRecheckInterval) WarmAsync(accountEmail);
                    return e.Value;
                }
                WarmAsync(accountEmail);
                return null;
            }

            /// <summary>
            /// Returns "all_mail" or "inbox" depending on where the cached value came from. Like
            /// Get, a miss returns null and starts a background warm-up.
            /// </summary>
            public string BaselineFolderRole(string accountEmail)
            {
                // Blank addresses return null without starting a warm-up.
                if (string.IsNullOrWhiteSpace(accountEmail)) return null;
                if (_cache.TryGetValue(accountEmail, out var e)) return e.FromAllMail ? "all_mail" : "inbox";
                WarmAsync(accountEmail);
                return null;
            }

            /// <summary>
            /// Only drops the entry and does not re-warm. The next Get or BaselineFolderRole call
            /// for the account finds no entry and starts WarmAsync.
            /// </summary>
            public void Invalidate(string accountEmail)
            {
                // Blank addresses are ignored. The log line is written only when an entry was
                // actually removed.
                if (string.IsNullOrWhiteSpace(accountEmail)) return;
                if (_cache.TryRemove(accountEmail, out var e))
                    Serilog.Log.Information("[UidValidity] UIDVALIDITY 변경 감지 — 캐시 폐기(재웜 예정): {Email} (구값 {Old})", accountEmail, e.Value);
            }

            /// <summary>
            /// Resolves in up to four stages and stops at the first success. Stage one is stored
            /// sync state with a nonzero validity. Stage two is the folder resolver, which uses the
            /// all-mail folder or else the inbox. Stage three is a deep all-mail search, run only
            /// if stage two set nothing. Stage four is a plain inbox lookup accepted only inside
            /// 1..0xFFFFFFFE. Every success caches an entry and runs both baseline migrations.
            /// </summary>
            private async Task WarmAsync(string accountEmail)
            {
                // If a warm-up for this account is already running, this call returns at once. The
                // finally block removes the marker on every exit path, so a later call can warm
                // again.
                if (!_inFlight.TryAdd(accountEmail, 0)) return;
                try
                {
                    var cached = _syncState.LoadState(accountEmail);
                    // A stored validity of 0 or null is ignored, so such accounts always go to the
                    // server.
                    if (cached?.UidValidity is > 0u and var v)
                    {
                        // FromAllMail is decided by the stored folder role. A missing role counts
                        // as not all-mail, so the entry stays open to the one-minute recheck.
                        var allMail = !string.IsNullOrWhiteSpace(cached.FolderRole) && Mail.FolderClassification.IsAllMail(cached.FolderRole);
                        _cache[accountEmail] = new CacheEntry(v, allMail, DateTime.UtcNow);
                        // 캐시 경로도 no-all-mail 이면 잠정 baseline 마이그레이션
                        if (!allMail) MigrateProvisionalBaseline(accountEmail, ProvisionalInboxUidValidity, v);
                        // Runs on this path too, so a legacy validity of 1 is upgraded even when
                        // no server call is made.
                        MigrateLegacyStubBaseline(accountEmail, v);
                        return;
                    }

                    // Set from inside the session callbacks below. A null value after the
                    // callbacks means no folder produced a validity.
                    uint? realValidity = null;
                    // Becomes true only when the resolver finds no all-mail folder and the inbox
                    // supplies the value.
                    var inboxOnly = false;
                    try
                    {
                        // The callback runs inside MailConnections' transient-retry session
                        // helper. Both branches save the resolved validity and folder role to sync
                        // state, so the next warm-up can finish at stage one without a server
                        // call.
                        await Lanrera.Windows.Services.MailConnections.WithSessionTransientRetryAsync(accountEmail, async session =>
                        {
                            // The resolver's envelope of folders. Only its all-mail entry is
                            // looked up below.
                            var folders = await Lanrera.Windows.Imap.ImapFolderResolver.ResolveFoldersEnvelopeAsync(session, session.Client);
                            folders.AllInbound.TryGetValue(Lanrera.Windows.Mail.FolderClassification.FolderRoles.AllMail, out var allMailFolder);
                            if (allMailFolder == null)
                            {
                                // No all-mail folder among the resolved folders, so the inbox's
                                // validity is used and stored with the Inbox role.
                                await session.Client.Inbox.OpenAsync(MailKit.FolderAccess.ReadOnly);
                                realValidity = session.Client.Inbox.UidValidity;
                                inboxOnly = true;
                                // Loads fresh state inside the callback and creates a new
                                // MailSyncState when none exists. Only UidValidity and FolderRole
                                // are overwritten, so other stored fields are kept.
                                var inboxCacheState = _syncState.LoadState(accountEmail) ?? new Lanrera.Windows.Models.MailSyncState();
                                inboxCacheState.UidValidity = realValidity;
                                inboxCacheState.FolderRole = Lanrera.Windows.Mail.FolderClassification.FolderRoles.Inbox;
                                // The state is persisted before the callback returns. A later call
                                // then finds this inbox value at stage one.
                                await _syncState.SaveStateAsync(accountEmail, inboxCacheState);
                                return;
                            }

                            // The inbox is opened before the all-mail folder. Both realValidity
                            // and the stored state take the all-mail folder's value.
                            await session.Client.Inbox.OpenAsync(MailKit.FolderAccess.ReadOnly);
                            // Opening all-mail second leaves it as the folder whose validity is
                            // read on the next line.
                            await allMailFolder.OpenAsync(MailKit.FolderAccess.ReadOnly);
                            realValidity = allMailFolder.UidValidity;
                            // Same load-or-create step as the inbox branch. Only UidValidity and
                            // FolderRole change.
                            var cacheState = _syncState.LoadState(accountEmail) ?? new Lanrera.Windows.Models.MailSyncState();
                            cacheState.UidValidity = allMailFolder.UidValidity;
                            cacheState.FolderRole = Lanrera.Windows.Mail.FolderClassification.FolderRoles.AllMail;
                            // Saves the all-mail validity and role, so a later warm-up can finish
                            // at stage one.
                            await _syncState.SaveStateAsync(accountEmail, cacheState);
                        });

                        // resolver 범위로 못 찾은 경우 한정 — 최후 탐색(deep MailFolder 재귀)
                        if (realValidity == null)
                        {
                            // Runs in a second session. If the deep search finds nothing,
                            // realValidity stays null and control falls to the inbox fallback.
                            await Lanrera.Windows.Services.MailConnections.WithSessionTransientRetryAsync(accountEmail, async session =>
                            {
                                // Last-resort recursive search for the all-mail folder. A null
                                // result returns without writing anything.
                                var all = await Lanrera.Windows.Imap.ImapFolderResolver.FindAllMailFolderDeepAsync(session.Client);
                                if (all == null) return;
                                // The folder found is opened read-only and its validity is read
                                // once it is open.
                                await all.OpenAsync(MailKit.FolderAccess.ReadOnly);
                                realValidity = all.UidValidity;
                                // Load-or-create as in the earlier branches. Only the validity and
                                // the AllMail role are overwritten.
                                var cacheState = _syncState.LoadState(accountEmail) ?? new Lanrera.Windows.Models.MailSyncState();
                                cacheState.UidValidity = all.UidValidity;
                                cacheState.FolderRole = Lanrera.Windows.Mail.FolderClassification.FolderRoles.AllMail;
                                // Stored with the AllMail role, so later stage-one reads mark the
                                // entry FromAllMail.
                                await _syncState.SaveStateAsync(accountEmail, cacheState);
                            });
                        }
                        // 일시 장애로 세션을 얻지 못했으면 실패로 본다.
                        else if (Lanrera.Windows.Services.MailConnections.WasLastConnectSessionNull)
                            realValidity = null;
                    }
                    catch (Exception ex)
                    {
                        // Any failure in stages two and three is logged at Debug and swallowed.
                        // realValidity then holds whatever was set before the throw.
                        Serilog.Log.Debug(ex, "[UidValidity] resolver 실패: {Email}", accountEmail);
                    }

                    // Accepts any nonzero value. Because inboxOnly is false after a deep-search
                    // hit, that case is marked FromAllMail.
                    if (realValidity is > 0u and var real)
                    {
                        // Entries from an all-mail folder are marked FromAllMail, so they are never
                        // rechecked by Get. Inbox-only entries stay open to the recheck.
                        _cache[accountEmail] = new CacheEntry(real, !inboxOnly, DateTime.UtcNow);
                        // Both migrations run whichever folder supplied the value. Each rewrites a
                        // baseline only if it still holds its own placeholder validity.
                        MigrateProvisionalBaseline(accountEmail, ProvisionalInboxUidValidity, real);
                        MigrateLegacyStubBaseline(accountEmail, real);
                        // Logs the accepted validity in both hex and decimal.
                        Serilog.Log.Information("[UidValidity] UIDVALIDITY 실제값 캐시 완료: {Email} → 0x{Hex:X} (decimal {Dec})", accountEmail, real, real);
                        return;
                    }

                    // 실패했어도 캐시하면 wire=0 영구 고착. inbox 조회는 실제 UIDVALIDITY 를 반환 → validity 캐시.
                    try
                    {
                        // Filled inside the callback but not read afterwards.
                        Lanrera.Windows.Models.MailSyncState fallbackCached = null;
                        uint? inboxValidity = null;
                        // A third session that only opens the inbox. Unlike the stages above, it
                        // writes nothing to sync state.
                        await Lanrera.Windows.Services.MailConnections.WithSessionTransientRetryAsync(accountEmail, async session =>
                        {
                            fallbackCached = _syncState.LoadState(accountEmail);
                            await session.Client.Inbox.OpenAsync(MailKit.FolderAccess.ReadOnly);
                            inboxValidity = session.Client.Inbox.UidValidity;
                        });
                        // 0 과 0xFFFFFFFF 는 실값으로 보지 않고 캐시하지 않는다.
                        if (inboxValidity is >= 0x00000001u and <= 0xFFFFFFFEu)
                        {
                            // Cached with FromAllMail false, so Get re-resolves it once it is more
                            // than a minute old.
                            _cache[accountEmail] = new CacheEntry(inboxValidity.Value, false, DateTime.UtcNow);
                            // The inbox value replaces a provisional baseline validity, and a
                            // legacy stub of 1, in the same way as the successful path.
                            MigrateProvisionalBaseline(accountEmail, ProvisionalInboxUidValidity, inboxValidity.Value);
                            MigrateLegacyStubBaseline(accountEmail, inboxValidity.Value);
                            // Logs the accepted inbox validity in hex and decimal before
                            // returning.
                            Serilog.Log.Information("[UidValidity] inbox UIDVALIDITY 조회 성공 → 0x{Hex:X} (decimal {Dec}) 캐시 완료", inboxValidity.Value, inboxValidity.Value);
                            return;
                        }

                        // Reached when the inbox value is null, 0 or 0xFFFFFFFF. Nothing is
                        // cached, so the next Get starts another warm-up.
                        Serilog.Log.Warning("[PATCH-PERSIST-VALIDITY-FB-NULL-SKIP] inbox UIDVALIDITY fallback 召德 실패 → 값 캐시 생략(wire=0 잠정 고착 방지): {Email}", accountEmail);
                    }
                    catch (Exception inboxEx)
                    {
                        // Exceptions from this fallback are logged as warnings and swallowed.
                        // Nothing is cached, and the finally block still clears the in-flight
                        // marker.
                        Serilog.Log.Warning(inboxEx, "[PATCH-PERSIST-VALIDITY-FB-NULL-SKIP] inbox UIDVALIDITY 조회 예외(실제 서버값 아님) → 잠정 baseline 강제 금지(best-effort). wire=0 유지 → 결정점⑤ 가드+다음 폴링 실값 승격: {Email}", accountEmail);
                    }
                }
                finally { _inFlight.TryRemove(accountEmail, out _); }
            }

            /// <summary>
            /// The validity a baseline holds while the inbox's real UIDVALIDITY is not known yet. It is
            /// 0xFFFFFFFF because that is never taken as a real value here (see the inbox fallback), 0
            /// is refused by SetBaseline and 1 is the legacy stub.
            /// </summary>
            private const uint ProvisionalInboxUidValidity = 0xFFFFFFFFu;

            private readonly partial record struct CacheEntry(uint Value, bool FromAllMail, DateTime CheckedAtUtc);

            /// <summary>레거시 경로(%AppData%)의 stub validity=1 + 알려진 uid 를 실제 validity 로 승격.</summary>
            private void MigrateLegacyStubBaseline(string accountEmail, uint realValidity)
            {
                // A real validity of 1 equals the stub value, so there is nothing to upgrade.
                if (realValidity == 1) return;
                // No baseline recorded for the account means there is nothing to migrate.
                var bl = _sessions.Baseline(accountEmail);
                if (bl is null) return;
                if (bl.UidValidity != 1) return; // stub 만 승격 대상
                // Keeps the baseline uid and replaces only its validity. For example, uid 500 with
                // validity 1 and a real value of 12345 becomes uid 500 with validity 12345.
                _sessions.SetBaseline(accountEmail, bl.Uid, realValidity);
                Serilog.Log.Information("[UidValidity] 레거시 baseline 마이그레이션: {Email} validity {Old} → {New} (uid={Uid} 보존)",
                    accountEmail, bl.UidValidity, realValidity, bl.Uid);
            }
            /// <summary>inbox 잠정 baseline 을 실제 inbox UIDVALIDITY 로 승격.</summary>
            private void MigrateProvisionalBaseline(string accountEmail, uint provisional, uint real)
            {
                // Baselines holding any other validity are left alone. This makes the call safe to
                // repeat after every successful resolve.
                var bl = _sessions.Baseline(accountEmail);
                if (bl is null) return;
                if (bl.UidValidity != provisional) return; // 잠정 자리에만
                // Keeps the uid and swaps the placeholder for the real value. For example, uid 500
                // at 0xFFFFFFFF with a real value of 12345 becomes uid 500 at 12345.
                _sessions.SetBaseline(accountEmail, bl.Uid, real);
                Serilog.Log.Information("[UidValidity] inbox 잠정 baseline 승격: {Email} validity {Old} → {New} (uid={Uid} 보존)",
                    accountEmail, provisional, real, bl.Uid);
            }
        }
    }
}
