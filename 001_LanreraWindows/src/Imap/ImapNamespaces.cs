using MailKit;
using MailKit.Net.Imap;

namespace Lanrera.Windows.Imap;

/// <summary>
/// IMAP NAMESPACE 응답으로 얻은 개인 네임스페이스 루트 폴더를 돌려주는 단일 진입점.
///
/// 공유 사서함처럼 폴더가 개인 네임스페이스 아래에 있는 서버에서는 빈 이름의
/// 폴더를 루트로 쓰는 방식이 깨지므로, 어떤 호출처든 이 진입점을 통하게 한다.
/// </summary>
public static class ImapNamespaces
{
    /// <summary>개인 네임스페이스 루트. 미지정이면 명시적 예외.</summary>
    public static IMailFolder PersonalRoot(ImapClient client)
    {
        if (client is null) throw new ArgumentNullException(nameof(client));
        // Only the first personal namespace is used; any others are ignored.
        var ns = client.PersonalNamespaces.FirstOrDefault()
            ?? throw new InvalidOperationException(
                "IMAP 서버가 개인 네임스페이스를 주지 않았다 — 폴더 목록을 읽을 수 없다. " +
                "(NAMESPACE 응답이 비었다. 서버 설정이나 계정 권한 문제일 수 있다.)");
        // The namespace returned by the server is used as the root folder, instead of a folder
        // with an empty name.
        return client.GetFolder(ns);
    }

    /// <summary>null-safe 버전 — 클라이언트나 네임스페이스가 없으면 null.</summary>
    public static IMailFolder? TryPersonalRoot(ImapClient? client)
    {
        var ns = client?.PersonalNamespaces.FirstOrDefault();
        // The client! assertion holds because ns can only be non-null when client is non-null.
        return ns is null ? null : client!.GetFolder(ns);
    }
}
