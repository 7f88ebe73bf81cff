/*
 * Filters and deduplicates recipient candidates. ExcludingAccount drops one account's address, and
 * Merge collapses repeated addresses, then ranks the remaining candidates by descending score.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using SmartReader;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed record RecipientCandidate(string Email, string Name, double Score, string SourceTag);

public static class RecipientMergeTool
{
    public static IReadOnlyList<RecipientCandidate> ExcludingAccount(IReadOnlyList<RecipientCandidate> candidates, string account)
    {
        var own = (account ?? string.Empty).ToLowerInvariant().Trim();
        if (own.Length == 0)
        {
            // A null, empty or blank account filters nothing and returns the same list instance.
            return candidates;
        }

        return candidates.Where(c => c.Email.ToLowerInvariant().Trim() != own).ToList();
    }

    public static IReadOnlyList<RecipientCandidate> Merge(IReadOnlyList<RecipientCandidate> candidates)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<RecipientCandidate>();
        foreach (var c in candidates)
        {
            var key = c.Email.ToLowerInvariant();
            // The first occurrence of each lowercased, untrimmed email wins. For example, "A@x"
            // then "a@x" keeps only the first, and the stable sort below keeps input order among
            // equal scores.
            if (!seen.Add(key)) continue;
            list.Add(c);
        }

        return list.OrderByDescending(c => c.Score).ToList();
    }
}
