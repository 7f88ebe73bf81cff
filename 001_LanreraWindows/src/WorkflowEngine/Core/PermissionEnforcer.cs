/*
 * Holds the permission policy for one workflow and enforces it during a run. WorkflowPermissions
 * is the policy: allowed scopes, an optional allow-list of API hosts and per-run limits, with
 * three preset factories. PermissionEnforcer wraps one policy and does three jobs. It rejects node
 * types whose required scopes are missing, rejects URLs outside the host list, and counts usage
 * under a lock, throwing a permission-denied workflow exception once a count passes its limit. The
 * counters only go up, and the class has no reset, so one enforcer's counts cover one run.
 */
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class WorkflowPermissions
{
    public required HashSet<PermissionScope> AllowedScopes { get; init; }
    public IReadOnlyList<string> AllowedApiDomains { get; init; } = Array.Empty<string>();
    public int MaxMailSendPerRun { get; init; }
    public int MaxApiCallsPerRun { get; init; }
    public int MaxFileOperationsPerRun { get; init; }
    public int MaxWebCrawlPagesPerRun { get; init; }

    /// <summary>
    /// Each get builds a new instance with its own scope set, so changing one preset's set never
    /// affects another enforcer.
    /// </summary>
    public static WorkflowPermissions Unrestricted => new()
    {
        AllowedScopes = Enum.GetValues<PermissionScope>().ToHashSet(),
        MaxMailSendPerRun = int.MaxValue,
        MaxApiCallsPerRun = int.MaxValue,
        MaxFileOperationsPerRun = int.MaxValue,
        MaxWebCrawlPagesPerRun = int.MaxValue,
        AllowedApiDomains = Array.Empty<string>()
    };

    public static WorkflowPermissions Standard => new()
    {
        AllowedScopes = Enum.GetValues<PermissionScope>().ToHashSet(),
        MaxMailSendPerRun = 100,
        MaxApiCallsPerRun = 50,
        MaxFileOperationsPerRun = 30,
        MaxWebCrawlPagesPerRun = 50,
        AllowedApiDomains = Array.Empty<string>()
    };

    public static WorkflowPermissions ReadOnly => new()
    {
        AllowedScopes = new HashSet<PermissionScope>
        {
            PermissionScope.ReadMail,
            PermissionScope.DataSheet,
            PermissionScope.Document
        },
        MaxMailSendPerRun = 0,
        MaxApiCallsPerRun = 10,
        MaxFileOperationsPerRun = 0,
        MaxWebCrawlPagesPerRun = 0,
        AllowedApiDomains = Array.Empty<string>()
    };

    public bool IsAllowed(PermissionScope scope) => AllowedScopes.Contains(scope);

    public bool IsApiDomainAllowed(string urlString)
    {
        // An empty allow-list means no host restriction: every string passes, even one that is not
        // a valid absolute URI.
        if (AllowedApiDomains.Count == 0)
        {
            return true;
        }

        // Once the list is non-empty, a string that does not parse as an absolute URI is refused.
        if (!Uri.TryCreate(urlString, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        string host = uri.Host;
        // Matches the exact host or any subdomain of an allowed entry. With "a.b" allowed, "x.a.b"
        // passes but "xa.b" does not, because the suffix must include the leading dot. The
        // comparison is ordinal, so letter case must match.
        return AllowedApiDomains.Any(allowed =>
            host == allowed || host.EndsWith("." + allowed, StringComparison.Ordinal));
    }
}

public sealed class PermissionEnforcer
{
    private readonly WorkflowPermissions _permissions;
    private readonly object _lock = new();
    /// <summary>
    /// Usage counters are read and written only inside _lock, both in RecordAndCheckLimit and in
    /// UsageSummary.
    /// </summary>
    private int _mailSendCount;
    private int _apiCallCount;
    private int _fileOpCount;
    private int _webCrawlCount;

    public WorkflowPermissions CurrentPermissions => _permissions;

    public PermissionEnforcer(WorkflowPermissions permissions) => _permissions = permissions;

    /// <summary>
    /// Throws on the first required scope the policy lacks, so only one missing scope is reported
    /// even when several are absent.
    /// </summary>
    public void CheckPermission(WorkflowNodeType nodeType)
    {
        foreach (PermissionScope scope in nodeType.RequiredPermissions())
        {
            if (!_permissions.IsAllowed(scope))
            {
                throw WorkflowExecutionException.PermissionDenied(scope.ToString(), $"워크플로우에 '{scope}' 권한이 없습니다");
            }
        }
    }

    public void CheckApiDomain(string urlString)
    {
        if (!_permissions.IsApiDomainAllowed(urlString))
        {
            // The message shows the parsed host for an absolute URI and falls back to the raw
            // string otherwise.
            string domain = Uri.TryCreate(urlString, UriKind.Absolute, out Uri? uri) ? uri.Host : urlString;
            throw WorkflowExecutionException.PermissionDenied("ExternalApi", $"허용되지 않은 API 도메인: {domain}");
        }
    }

    public void RecordAndCheckLimit(PermissionScope scope, int count = 1)
    {
        // Zero or negative counts are raised to 1, so each call consumes at least one unit.
        count = Math.Max(count, 1);

        lock (_lock)
        {
            // Mail scopes add the whole count, while the API, file and crawl families add one per
            // call whatever count is. Any other scope is not counted and never throws. Example
            // with Standard: SendMail 60, then BulkMail 41, totals 101, which exceeds 100 and
            // throws.
            switch (scope)
            {
                case PermissionScope.SendMail:
                case PermissionScope.BulkMail:
                    // The counter is raised before the comparison and stays raised after the
                    // throw, so once over the limit every later call in that family throws too.
                    _mailSendCount += count;
                    if (_mailSendCount > _permissions.MaxMailSendPerRun)
                    {
                        throw WorkflowExecutionException.PermissionDenied(scope.ToString(), InsightLocalizer.L("wf.permission.limit.mail", _permissions.MaxMailSendPerRun));
                    }
                    break;

                case PermissionScope.ExternalApi:
                    _apiCallCount++;
                    if (_apiCallCount > _permissions.MaxApiCallsPerRun)
                    {
                        throw WorkflowExecutionException.PermissionDenied(scope.ToString(), InsightLocalizer.L("wf.permission.limit.api", _permissions.MaxApiCallsPerRun));
                    }
                    break;

                case PermissionScope.FileRead:
                case PermissionScope.FileWrite:
                    _fileOpCount++;
                    if (_fileOpCount > _permissions.MaxFileOperationsPerRun)
                    {
                        throw WorkflowExecutionException.PermissionDenied(scope.ToString(), InsightLocalizer.L("wf.permission.limit.file", _permissions.MaxFileOperationsPerRun));
                    }
                    break;

                case PermissionScope.WebCrawl:
                    _webCrawlCount++;
                    if (_webCrawlCount > _permissions.MaxWebCrawlPagesPerRun)
                    {
                        throw WorkflowExecutionException.PermissionDenied(scope.ToString(), InsightLocalizer.L("wf.permission.limit.crawl", _permissions.MaxWebCrawlPagesPerRun));
                    }
                    break;
            }
        }
    }

    public IReadOnlyDictionary<string, int> UsageSummary
    {
        get
        {
            lock (_lock)
            {
                // Returns a new dictionary copied inside the lock, so the four values are read
                // together and later recording does not change them.
                return new Dictionary<string, int>
                {
                    ["mail_send"] = _mailSendCount,
                    ["api_calls"] = _apiCallCount,
                    ["file_ops"] = _fileOpCount,
                    ["web_crawl"] = _webCrawlCount,
                };
            }
        }
    }
}
