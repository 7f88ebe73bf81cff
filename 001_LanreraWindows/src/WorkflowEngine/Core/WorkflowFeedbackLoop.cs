using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Feedback from what the user did with an AI draft: how much of it was edited before sending.
/// </summary>
public sealed class WorkflowFeedbackLoop
{
    /// <summary>Texts are compared on at most this many characters each, to bound the cost.</summary>
    private const int MaxCompareChars = 4000;

    /// <summary>
    /// Share of the text the user changed: the edit distance between draft and sent text over the
    /// longer length (0 = sent as drafted, 1 = rewritten). Two empty texts give 0.
    /// </summary>
    public static double EditRatio(string? draft, string? sent)
    {
        var a = (draft ?? string.Empty).Trim();
        var b = (sent ?? string.Empty).Trim();
        if (a.Length > MaxCompareChars) a = a[..MaxCompareChars];
        if (b.Length > MaxCompareChars) b = b[..MaxCompareChars];
        var longer = Math.Max(a.Length, b.Length);
        if (longer == 0) return 0;
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        return (double)prev[b.Length] / longer;
    }

    /// <summary>Sign-out: the loop keeps no per-account state in memory, so there is nothing to drop.</summary>
    public void ClearAllForLogout() => Log.Debug("[WorkflowFeedbackLoop] 로그아웃 — 보관 상태 없음");
}
