using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Trace;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap.Idle;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Utilities;
using Polly;
using Serilog;
using Microsoft.Extensions.Http;
using System;
using System.Net.Http;
using System.Threading;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Manager.Networking;

namespace Lanrera.Windows.Bootstrap;

internal static partial class HostBuilderFactory
{
    public static IHostBuilder Create(string[] args, Action<IServiceCollection>? platform = null)
    {
        // These run before the host builder is created, so the header and tracing are in place
        // before any registration code logs.
        SessionLogHeader.Write();
        LanreraTrace.Install();
        return Host.CreateDefaultBuilder(args)
            .UseSerilog()
            .ConfigureServices((ctx, services) =>
            {
                ConfigureCore(services);
                ConfigureData(services);
                ConfigureHttp(services);
                ConfigureAuth(services);
                ConfigureImap(services);
                ConfigureWebSocketAndAi(services);
                ConfigureDomain(services);
                ConfigureWorkflow(services);
                ConfigureMcp(services);
                ConfigureInsights(services);
                // The platform callback runs after the core, feature and insight groups, so its
                // registrations come later in the collection than theirs.
                platform?.Invoke(services);
                // A missing secret protector is only logged as an error; startup continues.
                if (!services.Any(d => d.ServiceType == typeof(ISecretProtector)))
                    Log.Error("[부트] 플랫폼이 비밀 보호 어댑터(ISecretProtector)를 등록하지 않았다 — 토큰/자격증명 저장이 실패한다");
                ConfigureCalendarSidebar(services);
                ConfigureTelemetry(services);
                ConfigureUpdate(services);
                ConfigureViewModels(services);
            });
    }

    // ── 엔진 코어 ─────────────────────────────────────────────────
    private static void ConfigureCore(IServiceCollection services)
    {
        services.AddSingleton<EventBus>();
        services.AddSingleton<IChangeNotifier, EfChangeNotifier>();
        services.AddSingleton<AppPaths>();
        services.AddSingleton<LocalizationManager>();
        services.AddSingleton<ImagePipeline>();
        services.AddSingleton<EmailLocale>();
        services.AddSingleton<StringNormalizer>();
        services.AddSingleton<DateExtensions>();
        services.AddSingleton(_ => LanreraThemeManager.Shared);
        services.AddSingleton(_ => LanreraColorStore.Shared);
        services.AddSingleton(_ => ThemeSuggestionManager.Shared);
    }

    // ── 영속 저장소 ───────────────────────────────────────────────
    private static void ConfigureData(IServiceCollection services)
    {
        // The connection string is built each time a context is created, from the user store path
        // of the registered AppPaths.
        services.AddDbContextFactory<UserDbContext>(
            (sp, opts) => opts.UseSqlite($"Data Source={sp.GetRequiredService<AppPaths>().UserStorePath}"));
        services.AddSingleton(sp =>
        {
            // ActivatorUtilities fills the constructor from the container; the instance is then
            // configured before it is returned as the singleton.
            var persistence = ActivatorUtilities.CreateInstance<PersistenceController>(sp);
            persistence.StoreOwnerKeyProvider = StoreOwnerKeyFrom(sp);
            // GetService yields null when no ledger is registered, so the unmark is skipped.
            // Exceptions are logged by type name only and never propagate back to the event
            // raiser.
            persistence.MailStoreReplaced += address =>
            {
                try
                {
                    sp.GetService<AiProposal.Services.IAiBackfillLedger>()?.Unmark([address]);
                }
                catch (Exception exception)
                {
                    Log.Warning("[Persistence] 주인 바뀜 — AI 백필 원장 정리 실패(다음 백필 판정이 그대로 건너뛸 수 있다) error={Kind}",
                        exception.GetType().Name);
                }
            };
            return persistence;
        });
        services.AddSingleton<IUserRepository, UserRepository>();
        services.AddSingleton<ISyncMetadataRepository, SyncMetadataRepository>();
        // Email and inbox repositories are transient, so every resolution gets a new instance,
        // unlike the singleton user and sync metadata repositories.
        services.AddTransient<IEmailRepository, EmailRepository>();
        services.AddTransient<IInboxRepository, InboxRepository>();
        services.AddSingleton<IInsightRepository, InsightRepository>();
    }

    // 저장소 주인 키 공급자 — 식별 중 재진입은 null 로 끊는다.
    private static Func<string?> StoreOwnerKeyFrom(IServiceProvider sp)
    {
        // Both locals are captured by the returned closure. The repository is resolved lazily on
        // first use and then reused, and resolving acts as a 0/1 in-progress flag.
        IUserRepository? users = null;
        var resolving = 0;
        return () =>
        {
            // If a call is already in progress, whether a re-entrant call on the same thread or a
            // concurrent one, the caller gets null instead of waiting or recursing.
            if (Interlocked.CompareExchange(ref resolving, 1, 0) != 0)
                return null;
            try
            {
                users ??= sp.GetRequiredService<IUserRepository>();
                return StoreOwnerName(users);
            }
            catch (Exception exception)
            {
                Log.Warning("[Persistence] 저장소 주인 식별 실패 error={Kind}",
                    exception.GetType().Name);
                // A failed lookup yields null, the same as "no owner", so callers cannot tell the
                // two apart.
                return null;
            }
            finally
            {
                // The flag is cleared in finally, so a later call can try again even after an
                // exception.
                Interlocked.Exchange(ref resolving, 0);
            }
        };
    }

    // 저장소 주인 = 사용자 저장소의 주 계정(없으면 첫 계정). 저장소 조회는 풀 스레드에서 기다린다 —
    // UI 스레드에서 불려도 동기화 문맥에 막히지 않게.
    private static string? StoreOwnerName(IUserRepository users)
    {
        // Blocking on Task.Run makes the async listing continue on the thread pool rather than on
        // a captured synchronization context.
        var all = Task.Run(() => users.ListAllAsync()).GetAwaiter().GetResult();
        // Accounts with a blank email are skipped. For example, with [a@ not primary, primary with
        // blank email, c@ primary] the result is c@; with no primary it is a@; with none it is
        // null.
        var owner = all.FirstOrDefault(u => u.IsPrimary && !string.IsNullOrWhiteSpace(u.Email))
                    ?? all.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u.Email));
        return owner?.Email;
    }

    // ── HTTP(요청 빌딩블록) ─────────────────────────────────────────
    private static void ConfigureHttp(IServiceCollection services)
    {
        // The base URL is resolved once, at registration time, and captured by the client
        // configuration lambda.
        var baseUrl = ApiClient.ResolveBaseUrl();
        ServerEndpoints.ReportAtBoot();
        services.AddTransient<BearerAuthHandler>();
        services.AddTransient<ApiTraceHandler>();
        ExternalHttpObserver.Register(services);
        ExternalApiHttp.RegisterDefaultClient(services);
        var noRetry = Policy.NoOpAsync<HttpResponseMessage>();
        // Handlers added earlier wrap later ones, so the policy handler is innermost: its retries
        // resend below the trace and bearer handlers instead of passing through them again.
        services.AddHttpClient("lanrera-api", client =>
            {
                client.BaseAddress = new Uri(baseUrl);
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Lanrera-Windows/1.0");
            })
            .AddHttpMessageHandler<ApiTraceHandler>()
            .AddHttpMessageHandler<BearerAuthHandler>()
            .AddPolicyHandler(request => MayRetry(request)
                ? BffRetryPolicy(request)
                : noRetry);
        services.AddSingleton<ApiClient>();
    }

    internal static bool IsNoRetry(Uri uri) =>
        IsAiGeneration(uri) || IsDiagnosticsReport(uri) || IsDriveUpload(uri) || HasOwnRetryLadder(uri);

    internal static bool MayRetry(HttpRequestMessage request) =>
        MayRetry(request.Method, request.RequestUri, request.Headers.Contains("Idempotency-Key"));

    /// <summary>
    /// A null or relative URI fails every exclusion check, so only the method decides. For example,
    /// a GET with a null URI returns true.
    /// </summary>
    internal static bool MayRetry(HttpMethod method, Uri? uri, bool hasIdempotencyKey)
    {
        if (IsNoRetry(uri!))
            return false;
        // These methods are retried whatever the path, once the exclusions have passed; PATCH and
        // any other non-POST method falls through to false.
        if (method == HttpMethod.Get || method == HttpMethod.Head || method == HttpMethod.Options
            || method == HttpMethod.Put || method == HttpMethod.Delete)
            return true;
        if (method != HttpMethod.Post)
            return false;
        // For example, a POST matching a RetryWithKey rule is retried only when the request
        // carries an Idempotency-Key header.
        return ClassifyPost(uri!) switch
        {
            PostRetry.Retry => true,
            PostRetry.RetryWithKey => hasIdempotencyKey,
            _ => false, // 미등록 POST = 기본값 Once
        };
    }

    internal static PostRetry ClassifyPost(Uri uri)
    {
        if (uri is not { IsAbsoluteUri: true })
            return PostRetry.Once;
        var path = uri.AbsolutePath;
        foreach (var rule in PostRetryRegister)
        {
            if (PathMatches(rule.Path, path))
                return rule.Kind;
        }
        return PostRetry.Once; // 미등록 POST = 기본값 Once(한 번만)
    }

    private static bool PathMatches(string template, string path)
    {
        if (template.EndsWith("/*", StringComparison.Ordinal))
        {
            var prefix = template[..^1];
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        // Templates without a wildcard need the same number of segments. Template
        // "/mail/{id}/read" splits to ["", "mail", "{id}", "read"], so it matches "/mail/42/read"
        // but not "/mail//read" or "/mail/42".
        var locals = template.Split('/');
        var actual = path.Split('/');
        if (locals.Length != actual.Length)
            return false;
        for (var i = 0; i < locals.Length; i++)
        {
            var segment = locals[i];
            // Only braces that enclose at least one character count as a placeholder; "{}" is
            // compared literally.
            if (segment.Length > 2 && segment[0] == '{' && segment[^1] == '}')
            {
                if (actual[i].Length == 0)
                    return false;
                continue;
            }
            if (!string.Equals(segment, actual[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Matches on exact membership of the absolute path in OwnRetryLadderPaths, with no template
    /// matching.
    /// </summary>
    internal static bool HasOwnRetryLadder(Uri uri) =>
        uri is { IsAbsoluteUri: true } && OwnRetryLadderPaths.Contains(uri.AbsolutePath);

    /// <summary>
    /// Anything under "/llm/" is excluded by prefix; other AI endpoints must be listed exactly in
    /// AiNetworkPaths.
    /// </summary>
    internal static bool IsAiGeneration(Uri uri) =>
        uri is { IsAbsoluteUri: true }
        && (uri.AbsolutePath.StartsWith(LlmPathPrefix, StringComparison.OrdinalIgnoreCase)
            || AiNetworkPaths.Contains(uri.AbsolutePath));

    internal static bool IsDriveUpload(Uri uri) =>
        uri is { IsAbsoluteUri: true }
        && string.Equals(uri.AbsolutePath, "/email/drive/upload", StringComparison.OrdinalIgnoreCase);

    private static bool IsDiagnosticsReport(Uri uri) =>
        uri is { IsAbsoluteUri: true }
        && string.Equals(uri.AbsolutePath, "/api/diagnostics/report", StringComparison.OrdinalIgnoreCase);

    private const string LlmPathPrefix = "/llm/";

    // ── 인증 ────────────────────────────────────────────────────────
    // 앱 토큰(AccessTokenManager)과 IMAP 세션 자격증명(CredentialStorage)은 별개로 등록된다.
    private static void ConfigureAuth(IServiceCollection services)
    {
        // Every auth service is a singleton, so token and credential state is shared by all
        // consumers for the host's lifetime.
        services.AddSingleton<CredentialStorage>();
        services.AddSingleton<ICredentialHealthMonitor, CredentialHealthMonitor>();
        services.AddSingleton<AccessTokenManager>();
        services.AddSingleton<SessionTokenManager>();
        services.AddSingleton<ConsentManager>();
        services.AddSingleton<SessionManager>();
        services.AddSingleton<UserManager>();
        services.AddSingleton<LinkedEmailManager>();
        services.AddSingleton<DeepLinkManager>();
        services.AddSingleton<AuthManager>();
        services.AddSingleton<OrgApiClient>();
        services.AddSingleton<HostingApiClient>();
        services.AddSingleton<DataExportClient>();
        services.AddSingleton<DeviceSessionsClient>();
        services.AddSingleton<MailCredentialVerifier>();
    }

    // ── IMAP ────────────────────────────────────────────────────────
    private static void ConfigureImap(IServiceCollection services)
    {
        // IMAP services are singletons too, so one factory, idle manager, work pool and sync
        // coordinator are shared across the whole app.
        services.AddSingleton<LanreraImapClientFactory>();
        services.AddSingleton<CustomImapIdleManager>();
        services.AddSingleton<HeaderSyncWorkPool>();
        services.AddSingleton<DynamicBatchScheduler>();
        services.AddSingleton<BodyBatchDownloader>();
        services.AddSingleton<ImapOperationLifecycleManager>();
        services.AddSingleton<SpecialFolderDiscovery>();
        services.AddSingleton<SyncStateManager>();
        services.AddSingleton<FolderRoleMapper>();
        services.AddSingleton<GmailLabelNormalizer>();
        services.AddSingleton<EmailDeduplicator>();
        services.AddSingleton<CIDHeaderExtractor>();
        services.AddSingleton<SpecialFolderPathResolver>();
        services.AddSingleton<MailRetryManager>();
        services.AddSingleton<IMAPSessionManager>();
        services.AddSingleton<ParallelHeaderSyncManager>();
        services.AddSingleton<IMAPSyncCoordinator>();
        services.AddSingleton<BodyFetcher>();
        services.AddSingleton<AttachmentManager>();
        services.AddSingleton<RuntimeMetricCollector>();
        services.AddSingleton<EmailOperationsManager>();
        services.AddSingleton<FetchHelpers>();
        services.AddSingleton<BodySyncOrchestrator>();
        services.AddSingleton<SyncCacheManager>();
        services.AddSingleton<SpecialFolderIMAPManager>();
        services.AddSingleton<IMAPStorageManager>();
    }
}
