using System.Linq;
using System.Net.Sockets;
using System.Threading.Channels;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>The result of link discovery for one branch. <see cref="Links" /> carries the kept child URLs;
/// <see cref="NoneRelevant" /> carries the candidate count when links were found but all were judged irrelevant.
/// Absence of links is <see cref="NoLinks" />.</summary>
internal readonly struct LinkDiscoveryOutcome : IEquatable<LinkDiscoveryOutcome>
{
    /// <summary>
    /// NoLinks is the default value, so default(LinkDiscoveryOutcome) equals NoLinks.
    /// </summary>
    internal enum Kind
    {
        NoLinks,
        Links,
        NoneRelevant,
    }

    private readonly Kind _kind;
    private readonly IReadOnlyList<string>? _urls;
    private readonly LinkDiscoverySource? _via;
    private readonly int _candidates;

    /// <summary>
    /// A single empty instance is shared by every outcome that has no URLs.
    /// </summary>
    private static readonly IReadOnlyList<string> EmptyUrls = new List<string>(0);

    public static readonly LinkDiscoveryOutcome NoLinks = new(Kind.NoLinks, null, null, 0);

    public Kind Which => _kind;

    /// <summary>
    /// NoLinks and NoneRelevant store no list, so this returns a shared empty list and callers
    /// never get null.
    /// </summary>
    public IReadOnlyList<string> Urls => _urls ?? EmptyUrls;

    /// <summary>Which surface produced <see cref="Urls" /> (only meaningful for <see cref="Kind.Links" />).</summary>
    public LinkDiscoverySource? Via => _via;

    /// <summary>The candidate count behind a <see cref="Kind.NoneRelevant" /> miss (0 otherwise).</summary>
    public int Candidates => _candidates;

    /// <summary>
    /// Construction goes only through NoLinks, Links and NoneRelevant, which keep each kind's
    /// fields consistent: only Links carries URLs and a source, and only NoneRelevant carries a
    /// count.
    /// </summary>
    private LinkDiscoveryOutcome(Kind which, IReadOnlyList<string>? urls, LinkDiscoverySource? via, int candidates)
    {
        _kind = which;
        _urls = urls;
        _via = via;
        _candidates = candidates;
    }

    /// <summary>
    /// An empty or null list becomes NoLinks, so a Links value always holds at least one URL and a
    /// source.
    /// </summary>
    public static LinkDiscoveryOutcome Links(IReadOnlyList<string> urls, LinkDiscoverySource via)
        => urls is { Count: > 0 } ? new LinkDiscoveryOutcome(Kind.Links, urls, via, 0) : NoLinks;

    /// <summary>
    /// A negative count is clamped to 0, so Candidates is never negative.
    /// </summary>
    public static LinkDiscoveryOutcome NoneRelevant(int candidates)
        => new(Kind.NoneRelevant, null, null, candidates < 0 ? 0 : candidates);

    /// <summary>Whether there is a child set to dispatch. False for both <see cref="Kind.NoLinks" /> and
    /// <see cref="Kind.NoneRelevant" />.</summary>
    public bool IsLinks => Which == Kind.Links;

    /// <summary>
    /// The Count check runs before the element-by-element ordinal comparison, so lists of different
    /// lengths are rejected without walking them.
    /// </summary>
    public bool Equals(LinkDiscoveryOutcome other)
        => Which == other.Which && Via == other.Via && Candidates == other.Candidates && Urls.Count == other.Urls.Count
           && Urls.SequenceEqual(other.Urls, StringComparer.Ordinal);

    public override bool Equals(object? obj) => obj is LinkDiscoveryOutcome other && Equals(other);

    /// <summary>
    /// The hash leaves out URL contents but stays consistent with Equals, since equal values always
    /// have equal counts and the same kind, source and candidate count.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine((int)Which, Via, Candidates, Urls.Count);
}

/// <summary>A scheduled fetch in the crawl frontier: its URL, the role that sets its dispatch, its depth for depth-limit
/// accounting (entry root = 0, child = parent+1), and a monotonically-increasing <see cref="Order" /> assigned at enqueue.</summary>
internal sealed record FrontierItem(string Url, WebCrawlRole Role, int Depth, int Order)
{
    /// <summary>User-specified (the entry root, depth 0) vs recursive (a child a visited page promoted).</summary>
    public string OriginLabel => Depth == 0 ? "user" : "recursive";
}

/// <summary>One worker's result together with the discovery-side outcome of processing its row: the child URLs, the role
/// stored for this URL (<see cref="EffectiveRole" />), the discovery surface, and the candidate count of a none-relevant miss.</summary>
internal sealed record BranchOutcome(
    FrontierItem Item,
    CrawlResultRow Row,
    IReadOnlyList<string> Children,
    WebCrawlRole EffectiveRole,
    LinkDiscoverySource? Discovery,
    int? NoneRelevantCand);

/// <summary>The time/page budget for one frontier run: per-item dispatch reserves, the per-downstream-stage reserve,
/// parallelism, and the three caps.</summary>
internal sealed record FrontierConfig(
    int PageQuota,
    int MaxDepth,
    int Delay,
    bool HasSummary,
    bool HasGoal,
    TimeSpan FetchReserve,
    TimeSpan LlmReserve,
    TimeSpan DownstreamReserve,
    int MaxCrawlParallelism,
    // The count cliff: once admissions+attempts reach this, stop admitting.
    int TraversePageCap,
    // The failed/skipped slack added back once the count cliff trips.
    int CollectAttemptSlack,
    // The hard total frontier pop-attempt cap (admissions + redundant-URL skips).
    int FrontierTotalCap);

/// <summary>The production <see cref="IWebCrawlVisiting" />: the <see cref="WebCrawlVisitedStore" /> bound to one node's
/// persistent identity.</summary>
internal sealed class LiveWebCrawlVisiting : IWebCrawlVisiting
{
    private readonly string _workflowId;
    private readonly string _nodeId;

    /// <summary>
    /// Every call on this instance is scoped to this workflow and node pair, so separate nodes keep
    /// separate visited state.
    /// </summary>
    public LiveWebCrawlVisiting(string workflowId, string nodeId)
    {
        _workflowId = workflowId;
        _nodeId = nodeId;
    }

    public void Enqueue(IReadOnlyList<string> urls, int depth) => WebCrawlVisitedStore.Enqueue(_workflowId, _nodeId, urls, depth);

    /// <summary>
    /// The result of the store's Claim is passed back unchanged.
    /// </summary>
    public bool Claim(string url, int depth) => WebCrawlVisitedStore.Claim(_workflowId, _nodeId, url, depth);

    public void Finish(string url, bool success, string? error) => WebCrawlVisitedStore.Finish(_workflowId, _nodeId, url, success, error);

    public void Release(string url) => WebCrawlVisitedStore.Release(_workflowId, _nodeId, url);

    public void Record(IReadOnlyList<string> urls) => WebCrawlVisitedStore.Record(_workflowId, _nodeId, urls);

    public HashSet<string> Visited() => WebCrawlVisitedStore.Visited(_workflowId, _nodeId);

    public Dictionary<string, int> Stats() => WebCrawlVisitedStore.Stats(_workflowId, _nodeId);
}
