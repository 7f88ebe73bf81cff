namespace Lanrera.Windows.WorkflowEngine.Core;

using System.Globalization;
using System.Text;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;

/// <summary>
/// 첨부 파일 선별 도구.
///
/// 메일 제목(200자)·수신자(200자)·본문 토막(800자)을 문맥으로 AI에 건네
/// 후보 파일 번호 목록을 받는다. fail-closed: 요청 실패는
/// 첨부 생략이 아니라 발송 중단(null)으로 돌아온다.
///
/// 응답 번호의 수용 기준:
///   - 숫자로 읽히지 않는 항목과 범위를 벗어난 번호는 버린다.
///   - 범위 안 번호는 처음 등장순으로, 중복 없이 경로 목록에 담는다.
///   - "none" 또는 빈 응답은 빈 목록이다.
/// </summary>
public static class FileAttachmentSelectTool
{
    const string NoneToken = "none";

    /// <summary>
    /// 선별 — 답 번호가 가리키는 후보의 경로 목록. "none"은 빈 목록. 요청 실패·취소는 null(발송 중단 신호).
    /// </summary>
    public static async Task<IReadOnlyList<string>?> SelectMatchesAsync(
        WorkflowActionSender send,
        string mailSubject,
        string mailBodySnippet,
        string recipients,
        IReadOnlyList<FileSearchTool.Match> candidates,
        CancellationToken ct = default)
    {
        // A null list is treated as empty, and no candidates means no request and an empty list,
        // not null.
        var cands = candidates ?? Array.Empty<FileSearchTool.Match>();
        if (cands.Count == 0)
        {
            return Array.Empty<string>();
        }

        var candList = new StringBuilder();
        for (int i = 0; i < cands.Count; i++)
        {
            if (i > 0)
            {
                candList.Append('\n');
            }
            // Numbers are 1-based to match the reply format; a reply n maps to cands[n - 1].
            candList.Append(i + 1).Append(". ").Append(cands[i].Name);
        }

        const string selectSystemPrompt = "Output only comma-separated numbers. If none, output none.";
        var prompt = $"""
            Choose which files to attach to the email being composed.
            Subject: {Prefix(mailSubject ?? string.Empty, 200)}
            Recipients: {Prefix(recipients ?? string.Empty, 200)}
            Body: {Prefix(mailBodySnippet ?? string.Empty, 800)}

            Candidate files:
            {candList}

            Output only the numbers of the files to attach, comma-separated (e.g. 1,3). If none, output "none".
            """;

        LlmCallOutcome result;
        using (AiObservation.Use("file_pick", guideId: "file.attach.select", guideText: selectSystemPrompt))
        {
            result = await send(prompt, "workflow_ask", EmailEntitySnapshot.Empty, selectSystemPrompt, ct).ConfigureAwait(false);
        }
        if (result.FailureReason is { } failure)
        {
            // 취소는 실패가 아니므로 Debug로만 남기고 발송을 중단한다.
            if (failure == "cancelled")
            {
                // Only the exact reason "cancelled" is logged at Debug; any other reason is a
                // warning, but both return null.
                Serilog.Log.Debug("[FileAttachmentSelectTool] 첨부 선별 취소({Reason}) — 실행 취소 · 노드 시간 초과로 응답을 기다리지 않았다(실패 아님) · 발송 중단", failure);
            }
            else
            {
                // fail-closed: 선별 실패는 경고 후 발송 중단(null)
                Serilog.Log.Warning("[FileAttachmentSelectTool] 첨부 선별 실패({Reason}) — 발송 중단(fail-closed)", failure);
            }
            return null;
        }

        // Lowercasing makes "None" or "NONE" match the none token.
        var norm = result.TextOrEmpty.Trim().ToLowerInvariant();
        if (norm.Length == 0 || string.Equals(norm, NoneToken, StringComparison.Ordinal))
        {
            // "none" / 빈 응답 = 0개 첨부
            if (norm.Length > 0)
            {
                // An empty reply skips the format check pass; only an explicit "none" is recorded
                // as well-formed.
                AiObservation.CheckPassed("file_pick", "list.format");
            }
            AiObservation.CheckSkipped("file_pick", "candidate.known");
            return Array.Empty<string>();
        }

        // 쉼표·공백·줄바꿈으로 자른 항목 중 범위 안 정수만 해독 · 첫 등장순 · 중복 제거
        var seen = new HashSet<int>();
        var paths = new List<string>();
        int unknown = 0;
        // Splitting on spaces too means "1, 3" and "1 3" both read as 1 and 3; tabs or semicolons
        // stay inside a token.
        foreach (var raw in norm.Split(new[] { ',', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 1 && n <= cands.Count)
            {
                if (seen.Add(n))
                {
                    paths.Add(cands[n - 1].Path);
                }
            }
            else if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                unknown++; // 범위 밖 숫자 — 버리고 센다.
            }
            // 숫자가 아닌 항목은 해독하지 않고 버린다.
        }
        // Out-of-range numbers fail the check even when some valid paths were found, and those
        // paths are still returned.
        if (unknown > 0)
        {
            AiObservation.CheckFailed("file_pick", "candidate.known", $"1~{cands.Count}", $"범위 밖 {unknown}개");
        }
        else if (paths.Count == 0)
        {
            // Only non-numeric tokens reach here, e.g. "first file", which yields an empty list
            // rather than null.
            AiObservation.CheckFailed("file_pick", "list.format", "번호,번호 | none", "해독 0개 " + LogPrivacy.Shape(norm));
        }
        else
        {
            AiObservation.CheckPassed("file_pick", "candidate.known");
            AiObservation.CheckPassed("file_pick", "list.format");
        }
        return paths;
    }

    static string Prefix(string s, int n) => TextClip.Prefix(s, n);
}
