using MailKit;
using Lanrera.Windows.Imap.Sync;
using Serilog;

namespace Lanrera.Windows.Imap;

/// <summary>
/// IMAP 폴더 경로에서 inbox_type 파생 + 시스템 폴더 스킵 판정.
///
/// 예시 시나리오:
///   - Folder "[Gmail]/Sent Mail"  → inbox_type "Sent mail"
///   - Folder "WOOPA"              → inbox_type "WOOPA"  (원형 유지)
///   - Folder "Gmail"              → inbox_type "Gmail"
///   - Folder "INBOX"              → inbox_type "Inbox"
/// </summary>
public static class InboxTypeResolver
{
    /// <summary>
    /// 시스템 폴더(INBOX 또는 Gmail [Gmail]/ prefix) 여부.
    /// 시스템 폴더는 사용자 원절대경로 보존 규칙에서 제외되어 고정 capitalized 값 매핑.
    /// </summary>
    public static bool IsSystemFolder(string folderPath)
    {
        // Comparison is case-insensitive, so "INBOX", "Inbox" and "[GMAIL]/Drafts" all count as
        // system folders.
        var lower = folderPath.ToLowerInvariant();
        return lower == "inbox" || lower.StartsWith("[gmail]/");
    }

    /// <summary>
    /// IMAP 폴더 스캔 루프에서 skip 해야 할 폴더인지 (NoSelect + NonExistent).
    /// </summary>
    public static bool ShouldSkipFolder(IMailFolder folder)
    {
        // A folder is skipped if either flag is set; NoSelect folders cannot be opened and
        // NonExistent ones are only hierarchy placeholders.
        return folder.Attributes.HasFlag(FolderAttributes.NoSelect)
            || folder.Attributes.HasFlag(FolderAttributes.NonExistent);
    }

    /// <summary>
    /// 폴더 경로 + (sender_email, logged_in_account) 쌍에서 저장할 inbox_type 문자열을 결정.
    /// Gmail 하이브리드 서버(라벨 = 폴더)에서는 <c>gmailLabels</c> 가 전달되면 X-GM-LABELS 가 폴더보다 우선.
    ///
    /// 주소 라벨 → 계정 역할 치환 제거.
    ///   - Gmail 라벨: 정규화된 라벨 중 all_mail 을 뺀 나머지를 쉼표로 결합, 남는 라벨이 없으면 발신자 기준
    ///   - IMAP 시스템 폴더: 한 폴더에 보낸·받음이 섞여 폴더명으로 단일 라벨 로컬라이즈 불가 — 발신자가 계정이면 Sent, 아니면 Received
    ///   - 로그인 계정 로컬 라벨: 경로 캡처 (WOOPA 등)
    ///
    /// 시스템 라벨 INCLUDE 정책:
    ///   - All Mail(gmailLabels 없는 폴백 경로) → 발신자가 계정이면 Sent, 아니면 Received
    ///   - 주소 라벨로 From을 치환하지 않음
    /// </summary>
    public static string Resolve(
        string folderPath,
        string senderEmail,
        string currentUserEmail,
        string[]? gmailLabels = null,
        GmailLabelNormalizer? normalizer = null)
    {
        // 하이브리드 Gmail 라벨 경로. X-GM-LABELS 가 폴더보다 우선한다.
        if (gmailLabels is not null && gmailLabels.Length > 0 && normalizer is not null)
        {
            // Labels are normalized before filtering, so the "all_mail" check works on normalized
            // names rather than raw X-GM-LABELS values.
            var systemLabels = normalizer.Normalize(gmailLabels)
                .Where(l => !string.Equals(l, "all_mail", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // If every label was all_mail, control falls through to the sender rule instead of
            // returning an empty string.
            if (systemLabels.Length > 0)
            {
                // Order follows the normalizer output, e.g. ["inbox", "important"] becomes
                // "inbox,important".
                return string.Join(",", systemLabels);
            }

            // all_mail 외 라벨이 없으면 발신자 기준 inbox type 을 반환한다.
            return SenderIsSelf(senderEmail, currentUserEmail) ? "Sent" : "Received";
        }

        var lower = folderPath.ToLowerInvariant();
        if (IsSystemFolder(folderPath))
        {
            // IMAP 시스템 폴더(All Mail) — 서버가 보낸/받은 메일을 한 폴더에 섞어 두므로
            // 폴더명으로 단일 라벨을 붙일 수 없다. 발신자 ≠ 계정 = 받은, 발신자 = 계정 = 보낸.
            var normalized = folderPath.StartsWith("[Gmail]/", StringComparison.OrdinalIgnoreCase)
                ? folderPath.Substring("[Gmail]/".Length)
                : folderPath;
            // Only the [Gmail]/ prefix is stripped, so "INBOX" reaches this check unchanged and
            // does not match "all mail".
            if (string.Equals(normalized, "all mail", StringComparison.OrdinalIgnoreCase))
                return SenderIsSelf(senderEmail, currentUserEmail) ? "Sent" : "Received";

            // "INBOX" gives "Inbox" and "[Gmail]/Sent Mail" gives "Sent mail".
            return Capitalize(normalized);
        }

        // 로그인 계정 로컬 라벨 (WOOPA, Gmail, etc)은 경로 그대로 보존한다.
        if (!string.IsNullOrEmpty(lower))
            return folderPath;

        // This is reached only when the folder path is empty.
        if (!SenderIsSelf(senderEmail, currentUserEmail))
            return "Received";

        return "Sent";
    }

    /// <summary>
    /// An empty sender never matches, so mail with no sender counts as Received even if the user
    /// email is empty too.
    /// </summary>
    private static bool SenderIsSelf(string sender, string user)
        => !string.IsNullOrEmpty(sender) && string.Equals(sender, user, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// inbox_type 저강도 정규화 (첫 글자 대문자, 나머지 소문자).
    /// SPEC §3.9.4 유지.
    /// </summary>
    private static string Capitalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // s[^(s.Length - 1)..] starts at index 1, so a one-character string becomes just its
        // upper-cased first letter. For example, "sPAM" becomes "Spam".
        return char.ToUpperInvariant(s[0]) + s[^(s.Length - 1)..]
            .ToLowerInvariant();
    }
}
