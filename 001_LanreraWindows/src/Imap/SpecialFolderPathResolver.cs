using System.Collections.Concurrent;
using MailKit;
using MailKit.Net.Imap;
using Lanrera.Windows.Logger;

namespace Lanrera.Windows.Imap;

// Session-cached resolver for the well-known mailbox paths (Drafts / Trash /
// Spam): cache-first, otherwise list the mailbox. Only a REAL list outcome is
// cached — a failed listing or a miss yields null WITHOUT caching so the next
// attempt re-lists.
public sealed class SpecialFolderPathResolver
{
    private readonly ImapLogger _log;
    /// <summary>
    /// The outer key is the trimmed, lower-cased account email; the inner key is the canonical type
    /// name Draft, Trash or Spam.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by canonical type; a type without an entry passes null to Reconstruct.
    /// </summary>
    private static readonly Dictionary<string, string> LabelIdentifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Draft"] = "DRAFT",
        ["Trash"] = "TRASH",
        ["Spam"] = "SPAM"
    };

    private static readonly Dictionary<string, string> DefaultFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Draft"] = "Drafts",
        ["Trash"] = "Trash",
        ["Spam"] = "Spam"
    };

    public SpecialFolderPathResolver(ImapLogger log) => _log = log;

    /// <summary>
    /// Null and blank emails share one empty key.
    /// </summary>
    private static string NormalizedEmailKey(string? email) =>
        (email ?? string.Empty).Trim().ToLowerInvariant();

    // Accept the raw named types: Drafts, Trash, Spam; junk=spam; unknown
    // → null (caller no-ops).
    private static string? CanonicalType(string raw) => raw.Trim().ToLowerInvariant() switch
    {
        "draft" or "drafts" => "Draft",
        "trash" => "Trash",
        "spam" or "junk" => "Spam",
        _ => null
    };

    public string? CachedPath(string rawType, string accountEmail)
    {
        var type = CanonicalType(rawType);
        if (type == null)
            return null;
        return _cache.TryGetValue(NormalizedEmailKey(accountEmail), out var byType) &&
               byType.TryGetValue(type, out var path)
            ? path
            : null;
    }

    public async Task<string?> ResolvePathAsync(
        string rawType, string accountEmail, ImapClient client, CancellationToken ct = default)
    {
        var res = await ResolvePathDetailedAsync(rawType, accountEmail, client, ct);
        if (res.Path == null && res.Miss != null)
            _log.Warn(
                "Special folder not found: {Email}/{Type} miss={Miss} code={Code} fails={Fails} folders={N}",
                Lanrera.Windows.ViewModels.ActionLog.Account(accountEmail), rawType,
                res.Miss, res.FailCode ?? "-", res.ListFailures, res.FolderCount);
        return res.Path;
    }

    // Same resolution with the miss REASON attached, so the caller can tell a
    // genuinely missing folder from list trouble. ResolvePathAsync above adapts
    // this for its path-only callers.
    public async Task<SpecialFolderResolution> ResolvePathDetailedAsync(
        string rawType, string accountEmail, ImapClient client, CancellationToken ct = default)
    {
        var type = CanonicalType(rawType);
        // An unknown type returns neither a path nor a miss reason, so ResolvePathAsync logs
        // nothing for it.
        if (type == null)
            return new(null, null, 0, 0, null);

        var cached = CachedPath(rawType, accountEmail);
        if (cached != null)
        {
            _log.Debug("Cached special folder path: {Email}/{Type} → {Path}", accountEmail, type, cached);
            // Cache hits carry no folder count or failure data.
            return new(cached, null);
        }

        var listing = await ListAllFoldersAsync(client, ct);
        return ResolveFromListing(type, accountEmail, listing);
    }

    // Resolution over an already-sampled listing: folder attributes first, then
    // label ids / default folder names. Only a found path is cached.
    internal SpecialFolderResolution ResolveFromListing(
        string type, string accountEmail, FolderListing listing)
    {
        var all = listing.Folders;
        // Null folders means even the personal root could not be obtained.
        if (all == null)
            return new(null, "list_failed", 0, listing.Failures, listing.FailCode);

        var emailKey = NormalizedEmailKey(accountEmail);

        var byFlags = FlagBasedPath(type, all);
        if (byFlags != null)
        {
            // A path found despite partial listing failures is still cached; only misses stay
            // uncached.
            Store(emailKey, type, byFlags);
            _log.Info(
                "Special folder via flags: {Email}/{Type} → {Path} list_fail={Fails}",
                accountEmail, type, byFlags, listing.Failures);
            return new(byFlags, null, all.Count, listing.Failures, listing.FailCode);
        }

        var names = all.Select(f => f.FullName).ToList();
        var byName = SpecialFolderPathMatcher.Reconstruct(
            type, null,
            DefaultFolderNames.GetValueOrDefault(type),
            LabelIdentifiers.GetValueOrDefault(type),
            names);
        if (byName != null)
        {
            Store(emailKey, type, byName);
            _log.Info(
                "Special folder via name match: {Email}/{Type} → {Path} list_fail={Fails}",
                accountEmail, type, byName, listing.Failures);
            return new(byName, null, all.Count, listing.Failures, listing.FailCode);
        }

        // Any failed level makes a miss count as list trouble, since the folder may sit in the
        // part that could not be listed.
        var miss = listing.Failures > 0 ? "list_failed" : "not_found";
        return new(null, miss, all.Count, listing.Failures, listing.FailCode);
    }

    private static async Task<FolderListing> ListAllFoldersAsync(ImapClient client, CancellationToken ct)
    {
        IMailFolder root;
        try
        {
            root = ImapNamespaces.PersonalRoot(client);
        }
        catch (Exception ex)
        {
            // A failure to obtain the root yields a null listing with one failure, which
            // ResolveFromListing reports as list_failed.
            return new(null, 1, ex.GetType().Name);
        }
        return await CollectAllAsync(root, ct);
    }

    // MailKit's GetSubfolders lists ONE level, so the hierarchy is walked: each
    // folder that reports children is enumerated before the next sibling. A
    // failing level is counted and skipped.
    internal static async Task<FolderListing> CollectAllAsync(IMailFolder root, CancellationToken ct)
    {
        var all = new List<IMailFolder>();
        var failures = 0;
        string? failCode = null;
        await WalkAsync(root);
        return new(all, failures, failCode);

        async Task WalkAsync(IMailFolder node)
        {
            try
            {
                foreach (var child in await node.GetSubfoldersAsync(StatusItems.None, false, ct))
                {
                    all.Add(child);
                    // Children are walked only when the server reports HasChildren, so a folder
                    // without that attribute is listed but not descended into.
                    if (child.Attributes.HasFlag(FolderAttributes.HasChildren))
                        await WalkAsync(child);
                }
            }
            catch (Exception ex)
            {
                // Only the first exception type is kept. A failure, cancellation included, skips
                // the rest of this node's level but keeps children already added, and the parent
                // carries on with its siblings.
                failures++;
                failCode ??= ex.GetType().Name;
            }
        }
    }

    // Provider-agnostic match via the folder attributes reported by LIST.
    private static string? FlagBasedPath(string type, List<IMailFolder> folders)
    {
        var target = type switch
        {
            "Draft" => FolderAttributes.Drafts,
            "Trash" => FolderAttributes.Trash,
            "Spam" => FolderAttributes.Junk,
            _ => FolderAttributes.None
        };
        if (target == FolderAttributes.None)
            return null;
        // Folders are in depth-first order with parents before children, so the first flagged
        // folder in that order wins.
        return folders.FirstOrDefault(f => f.Attributes.HasFlag(target))?.FullName;
    }

    private void Store(string emailKey, string type, string path)
    {
        var byType = _cache.GetOrAdd(
            emailKey, _ => new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        // A later resolution overwrites the cached path for this account and type.
        byType[type] = path;
    }
}

// Outcome of a resolution: either the path, or the reason there is none
// (Miss is null when a path was found).
public readonly record struct SpecialFolderResolution(
    string? Path,
    string? Miss,
    int FolderCount = 0,
    int ListFailures = 0,
    string? FailCode = null)
{
    /// <summary>
    /// These are the same strings as the literals used for Miss in ResolveFromListing.
    /// </summary>
    public const string NotFound = "not_found";
    public const string ListFailed = "list_failed";
}

internal readonly record struct FolderListing(
    List<IMailFolder>? Folders,
    int Failures,
    string? FailCode);
