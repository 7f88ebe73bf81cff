using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;

namespace Lanrera.Windows.Imap;

/// <summary>계정의 저장된 공급자로 백엔드를 고른다: microsoft/outlook → Graph, 그 외 전부(google 포함) → IMAP.
/// UI 핸들러는 백엔드 타입을 모른 채 <see cref="IMailboxBackend"/>만 쓴다.</summary>
public sealed class MailBackendResolver
{
    private readonly UserManager _users;
    private readonly GraphMailboxBackend _graph;
    private readonly ImapMailboxBackend _imap;

    public MailBackendResolver(UserManager users, GraphMailboxBackend graph, EmailOperationsManager ops, ImapLogger log)
    {
        _users = users;
        _graph = graph;
        // One IMAP backend is built here and shared for all accounts; it holds no per-account
        // state.
        _imap = new ImapMailboxBackend(ops, users, log);
    }

    /// <summary>계정의 저장된 공급자 기준 백엔드(공급자가 없으면 IMAP).</summary>
    public async Task<IMailboxBackend> BackendForAsync(string account, CancellationToken ct = default)
    {
        var profile = await _users.GetAsync(account, ct);
        string? provider = profile?.Provider?.ToLowerInvariant();
        // Comparison is on the lowercased provider, so "Microsoft" and "OUTLOOK" also select
        // Graph; null or any other value gets IMAP.
        if (provider == "microsoft" || provider == "outlook")
            return _graph;
        return _imap;
    }
}
