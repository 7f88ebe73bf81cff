namespace Lanrera.Windows.WorkflowEngine.Core;

using System.Text.RegularExpressions;

/// <summary>
/// 메일 본문 작성과 메일 제목 생성을 맡는 AI 작문 도구.
/// </summary>
public static class ComposeAITool
{
    // 응답 첫 줄의 "Subject:" 줄 제거 — 제목이 본문에 섞여 들어가지 않게 한다.
    private static readonly Regex SubjectLineRegex = new(@"^\s*Subject:\s*[^\n]*\n*", RegexOptions.Compiled);

    /// <summary>응답이 비었을 때의 실패 사유 표지.</summary>
    public const string EmptyResponseReason = "empty_response";

    /// <summary>
    /// 본문 작성 — prompt와 메일 문맥(EmailEntitySnapshot)을 AI 클라이언트에 건네고,
    /// 응답 첫 줄의 제목 줄을 지운다.
    /// 실패 종류를 FailureReason에 적는다(null = 본문 생김, EmptyResponseReason = 빈 응답, 그 밖 = 클라이언트가 준 사유).
    /// </summary>
    public static async Task<(string Body, string? FailureReason)> ComposeBodyDetailedAsync(string prompt, EmailEntitySnapshot emailContext, ReplyForwardIntent intent, IWorkflowAiClient ai, CancellationToken ct = default)
    {
        var outcome = await ai.RequestCompositionOutcomeAsync(prompt, emailContext, intent, ct).ConfigureAwait(false);
        if (outcome.FailureReason is { } reason)
        {
            return (string.Empty, reason);
        }
        var raw = outcome.TextOrEmpty;
        // Whitespace-only text counts as empty here, unlike the calendar tool which checks only
        // for empty.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return (string.Empty, EmptyResponseReason);
        }
        // 응답이 "Subject: ..." 첫 줄을 싣는 경우가 있어 본문에 섞이지 않게 지운다.
        return (SubjectLineRegex.Replace(raw, string.Empty), null);
    }

    /// <summary>
    /// 메일 제목 생성 — titleContext와 본문으로 제목 한 줄을 받는다. 빈 응답은 null.
    /// </summary>
    public static async Task<string?> GenerateSubjectAsync(string titleContext, string body, IWorkflowAiClient ai, CancellationToken ct = default)
    {
        using var obs = AiObservation.Use("subject");
        var subject = await ai.RequestMailSubjectGenerationAsync(titleContext, body, ct).ConfigureAwait(false);
        // Only null or empty maps to null; whitespace is returned unchanged.
        return string.IsNullOrEmpty(subject) ? null : subject;
    }
}
