using MailKit;
using MailKit.Net.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Services;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Imap;

/// <summary>
/// 세션의 IMAP 폴더를 역할(FolderRoleMapper 의 토큰: inbox, sent, all_mail ...)로 찾는다.
/// 기본 범위는 개인 namespace 의 최상위와 그 한 단계 아래 — 더 깊은 곳의 전체보관함은 FindAllMailFolderDeepAsync 가 찾는다.
/// </summary>
public static class ImapFolderResolver
{
    /// <summary>역할별 폴더 — 같은 역할이 둘이면 먼저 찾은 쪽(INBOX 는 늘 client.Inbox).</summary>
    public sealed record FolderEnvelope(IReadOnlyDictionary<string, IMailFolder> AllInbound);

    public static async Task<FolderEnvelope> ResolveFoldersEnvelopeAsync(MailConnections.Session session, ImapClient client,
        CancellationToken ct = default)
    {
        var byRole = new Dictionary<string, IMailFolder>(StringComparer.OrdinalIgnoreCase) { ["inbox"] = client.Inbox };
        var top = await ImapNamespaces.PersonalRoot(client).GetSubfoldersAsync(false, ct).ConfigureAwait(false);
        foreach (var folder in top)
        {
            Add(byRole, folder);
            if (folder.Attributes.HasFlag(FolderAttributes.HasChildren))
                foreach (var child in await folder.GetSubfoldersAsync(false, ct).ConfigureAwait(false))
                    Add(byRole, child);
        }
        Log.Debug("[FolderResolver] 역할 {Roles} ({Account})", string.Join(",", byRole.Keys.OrderBy(k => k, StringComparer.Ordinal)),
            ActionLog.Account(session.AccountEmail));
        return new FolderEnvelope(byRole);
    }

    /// <summary>개인 namespace 전체를 내려가며 전체보관함(\All, 없으면 이름)을 찾는다. 없으면 null.</summary>
    public static async Task<IMailFolder?> FindAllMailFolderDeepAsync(ImapClient client, CancellationToken ct = default)
        => await FindDeepAsync(ImapNamespaces.PersonalRoot(client), ct).ConfigureAwait(false);

    private static async Task<IMailFolder?> FindDeepAsync(IMailFolder parent, CancellationToken ct)
    {
        foreach (var folder in await parent.GetSubfoldersAsync(false, ct).ConfigureAwait(false))
        {
            if (!folder.Attributes.HasFlag(FolderAttributes.NoSelect)
                && FolderRoleMapper.FromMailFolder(folder) == Mail.FolderClassification.FolderRoles.AllMail)
                return folder;
            if (folder.Attributes.HasFlag(FolderAttributes.HasChildren)
                && await FindDeepAsync(folder, ct).ConfigureAwait(false) is { } found)
                return found;
        }
        return null;
    }

    private static void Add(Dictionary<string, IMailFolder> byRole, IMailFolder folder)
    {
        if (folder.Attributes.HasFlag(FolderAttributes.NoSelect)) return;
        if (FolderRoleMapper.FromMailFolder(folder) is { } role) byRole.TryAdd(role, folder);
    }
}
