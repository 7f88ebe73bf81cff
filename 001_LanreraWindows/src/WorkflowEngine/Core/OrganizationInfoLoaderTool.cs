using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models.NetworkCanvas;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

// Lanrera.Windows.WorkflowEngine.Core.OrganizationInfoLoaderTool — 도메인으로 조직 정보 조회
//
// 정책: 전역 온라인 검색 없음. 로컬 SQLite(NetworkOrganizationMemberships ⋈ NetworkContacts ⋈ NetworkOrganizations).

/// <summary>도메인으로 조직 정보 조회. 온라인 검색 없음 — 로컬 DB만.</summary>
public static class OrganizationInfoLoaderTool
{
    /// <summary>연락처 이메일의 도메인(@domain 접미)으로 조직명·ID 를 조회한다.</summary>
    public static async Task<(string Name, string Id)?> FetchAsync(
        EmailDbContext ctx, string domain, CancellationToken ct = default)
    {
        // A null context or empty domain returns null without touching the database.
        if (ctx == null || string.IsNullOrEmpty(domain)) return null;
        var suffix = "@" + domain.ToLowerInvariant();
        try
        {
            // If several organisations share the domain, FirstOrDefault takes whichever row the
            // database returns first, since there is no ordering.
            var pair = await ctx.NetworkOrganizationMemberships
                .AsNoTracking()
                .Where(m => m.Contact != null && m.Organization != null
                            && m.Contact.PrimaryEmail.ToLower().EndsWith(suffix))
                .Select(m => new { m.Organization!.Name, m.Organization.Id })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            return pair == null ? null : (pair.Name, pair.Id.ToString());
        }
        catch (Exception ex)
        {
            // Query failures are logged and turned into null, so callers cannot tell an error from
            // no match.
            Log.Warning(ex, "[OrganizationInfoLoaderTool] 조직 정보 조회 실패 — domain={Domain}", domain);
            return null;
        }
    }
}
