using MailKit;
using MailKit.Net.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Services;
using Lanrera.Windows.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanrera.Windows.Imap;

/// <summary>
/// 세션의 IMAP 폴더를 역할(FolderRoleMapper 의 토큰: inbox, sent, all_mail ...)로 찾는다 —
/// 분류는 SpecialFolderDiscovery, 깊은 탐색은 SpecialFolderPathResolver 의 폴더 목록을 쓴다.
/// </summary>
public static class ImapFolderResolver
{
    /// <summary>역할별 폴더(같은 역할이 둘이면 SpecialFolderDiscovery 가 고른 쪽).</summary>
    public sealed record FolderEnvelope(IReadOnlyDictionary<string, IMailFolder> AllInbound);

    public static async Task<FolderEnvelope> ResolveFoldersEnvelopeAsync(MailConnections.Session session, ImapClient client,
        CancellationToken ct = default)
    {
        var discovery = AppServices.Get<SpecialFolderDiscovery>() ?? new SpecialFolderDiscovery(new ImapLogger(NullLoggerFactory.Instance));
        return new FolderEnvelope(await discovery.DiscoverAsync(client, session.AccountEmail, ct).ConfigureAwait(false));
    }

    /// <summary>개인 namespace 전체를 내려가며 전체보관함(\All, 없으면 이름)을 찾는다. 없으면 null.</summary>
    public static async Task<IMailFolder?> FindAllMailFolderDeepAsync(ImapClient client, CancellationToken ct = default)
    {
        var listing = await SpecialFolderPathResolver.CollectAllAsync(ImapNamespaces.PersonalRoot(client), ct).ConfigureAwait(false);
        return listing.Folders?.FirstOrDefault(f => !f.Attributes.HasFlag(FolderAttributes.NoSelect)
            && FolderRoleMapper.FromMailFolder(f) == Mail.FolderClassification.FolderRoles.AllMail);
    }
}
