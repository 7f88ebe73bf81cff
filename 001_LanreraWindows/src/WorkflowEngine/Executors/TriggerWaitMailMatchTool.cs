/*
 * Decides whether a mail that arrived during a wait matches the wait's sender and subject filters,
 * and builds a key that identifies that mail.
 */
namespace Lanrera.Windows.WorkflowEngine.Executors;

// 대기 시작 이후 도착 메일과 동일 식별·발신자·제목 조건 판정의 순수 로직.
public static class TriggerWaitMailMatchTool
{
    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// Only the incoming values are trimmed and lowered, so waitSender and waitSubjectKeyword must
    /// already be lowercase; an empty filter skips that check.
    /// </summary>
    public static bool MatchesWaitMail(string? senderEmail, string? subject, string waitSender, string waitSubjectKeyword)
    {
        if (waitSender.Length > 0 && !Normalize(senderEmail).Contains(waitSender, StringComparison.Ordinal))
            return false;
        if (waitSubjectKeyword.Length > 0 && !Normalize(subject).Contains(waitSubjectKeyword, StringComparison.Ordinal))
            return false;
        return true;
    }

    public static string MessageIdentity(string? id, long uid, string? accountEmail)
    {
        if (!string.IsNullOrEmpty(id)) return id;
        var account = accountEmail ?? string.Empty;
        return $"{account}#{uid}";
    }
}
