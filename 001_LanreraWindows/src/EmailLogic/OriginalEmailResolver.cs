using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// Strips the routing scheme from a resolved reference token and looks the original
/// <see cref="EmailEntity"/> up in the local DB.
/// </summary>
public sealed class OriginalEmailResolver : IOriginalEmailResolver
{
    public string? ResolveId(string token)
    {
        // Throws on a null token; only the first matching prefix is stripped, and an empty result
        // after a prefix is returned as "" rather than null.
        var t = token.Trim();
        if (t.StartsWith("anchor:", StringComparison.Ordinal)) return t["anchor:".Length..];
        if (t.StartsWith("mid:", StringComparison.Ordinal)) return t["mid:".Length..];
        if (t.StartsWith("uri:", StringComparison.Ordinal)) return t["uri:".Length..];
        // A token of only whitespace resolves to null, so ResolveOriginal returns null without
        // querying.
        return t.Length == 0 ? null : t;
    }

    /// <summary>Resolve the original by AnchorURI (preferred), then RfcMessageID, then Id.</summary>
    public EmailEntity? ResolveOriginal(string token, EmailDbContext? context)
    {
        if (context == null) return null;
        var id = ResolveId(token);
        if (id == null) return null;
        // Three separate queries in priority order; the first match wins even if a later column
        // would match a different email.
        var anchor = context.Emails.AsNoTracking().Include(e => e.Body).FirstOrDefault(e => e.AnchorURI == id);
        if (anchor != null) return anchor;
        var rfc = context.Emails.AsNoTracking().Include(e => e.Body).FirstOrDefault(e => e.RfcMessageID == id);
        if (rfc != null) return rfc;
        return context.Emails.AsNoTracking().Include(e => e.Body).FirstOrDefault(e => e.Id == id);
    }
}
