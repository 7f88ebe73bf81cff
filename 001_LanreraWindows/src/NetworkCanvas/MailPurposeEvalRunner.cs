/*
 * Runs a one-time evaluation, only when an environment variable names a folder. It waits up to ten
 * minutes for a signed-in user, then loads the holdout_ko and holdout_en arrays from that folder.
 * It classifies them twice through the AI client, once with subjects only and once with bodies
 * included. Labels, token usage and timing for each mode, plus per-mail metadata, go to
 * mini_results_app.json in the same folder. The index given to each mail at load time is what
 * links a label back to its meta entry.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Serilog;
using Microsoft.Extensions.Hosting;
using Lanrera.Windows.Manager;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>목적 줄 시험용 그릇(holdout_ko·holdout_en)을 실제 앱 경로로 분류해
/// 답을 파일로 남긴다 — <c>LANRERA_PURPOSE_EVAL_DIR</c>가 있을 때만 동작. 한 번만, 로그인된 뒤에 돈다.</summary>
public sealed class MailPurposeEvalRunner : BackgroundService
{
    public const string DirEnv = "LANRERA_PURPOSE_EVAL_DIR";

    private readonly MailPurposeAiClient _ai;
    private readonly SessionManager _session;

    public MailPurposeEvalRunner(MailPurposeAiClient ai, SessionManager session)
    {
        _ai = ai;
        _session = session;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var dir = Environment.GetEnvironmentVariable(DirEnv);
        // With the variable unset or blank, the service returns at once and does nothing.
        if (string.IsNullOrWhiteSpace(dir))
            return;

        try
        {
            // 로그인을 기다린다 — 로그인 전에는 시험의 답을 받을 수 없다.
            var deadline = DateTime.UtcNow.AddMinutes(10);
            // Polls every two seconds and checks the deadline before each wait, so giving up takes
            // at most about ten minutes plus one delay.
            while (string.IsNullOrEmpty(_session.CurrentUserEmail))
            {
                if (DateTime.UtcNow > deadline)
                {
                    Log.Warning("[목적시험] 10분 안에 로그인이 안 돼 시험을 건너뜀");
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken).ConfigureAwait(false);
            }

            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);

            var (mails, meta) = LoadMails(dir);
            Log.Information("[목적시험] 시작 — 블라인드 {N}통 · 두 방식(제목만 / 본문까지) · 정답은 보내지 않음", mails.Count);

            var runs = new Dictionary<string, object>();
            // Modes run one after another, subject first and then body, and each result is stored
            // under its mode name.
            foreach (var (mode, tt) in new[] { ("subject", false), ("body", true) })
                runs[mode] = await RunMode(mails, tt, mode, stoppingToken).ConfigureAwait(false);

            var path = Path.Combine(dir, "mini_results_app.json");
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                path = "gpt-5.4-mini (서버 classify_mail_purpose)",
                runs,
                mails = meta
            }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true }));

            Log.Information("[목적시험] 끝 — {Path}", path);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A malformed holdout file or a failed classification ends up here, and the run ends
            // without writing results.
            Log.Warning(ex, "[목적시험] 실패");
        }
    }

    /// <summary>
    /// Korean is read before English, so Korean mails get the lower ids.
    /// </summary>
    private static readonly string[] Files = ["holdout_ko.json", "holdout_en.json"];

    /// <summary>시험 폴더에서 holdout_ko·holdout_en 그릇을 읽는다. 없는 파일은 로그만 남기고 건너뛴다.</summary>
    private static (List<PurposeAiMail> Mails, List<object> Meta) LoadMails(string dir)
    {
        var mails = new List<PurposeAiMail>();
        var meta = new List<object>();
        foreach (var f in Files)
        {
            var fp = Path.Combine(dir, f);
            // A missing file is only skipped, so with both files absent the run still proceeds
            // with zero mails.
            if (!File.Exists(fp))
            {
                Log.Warning("[목적시험] {File} 없음", f);
                continue;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(fp));
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // Returns an empty string for a missing or non-string property, so a null or
                // numeric field becomes "".
                string S(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                // Only the JSON literal true counts, so a string such as "true" is read as not
                // replied.
                var replied = e.TryGetProperty("replied", out var rv) && rv.ValueKind == JsonValueKind.True;
                // The id is mails.Count before the add, so ids run 0, 1, 2… across both files;
                // with three Korean mails, the first English mail gets id 3, which matches its
                // position in meta.
                mails.Add(new PurposeAiMail(mails.Count, S("from"), S("display"), S("subject"),
                    SenderDigestBuilder.Lines(S("body")), replied));
                meta.Add(new { file = f, from = S("from"), subject = S("subject") });
            }
        }

        return (mails, meta);
    }

    private async Task<object> RunMode(List<PurposeAiMail> mails, bool includeBody, string mode, CancellationToken ct)
    {
        var t0 = DateTime.UtcNow;
        var outcome = await _ai.ClassifyAsync(mails, includeBody, ct).ConfigureAwait(false);
        var u = outcome.Usage;
        Log.Information("[목적시험] {Mode} — 답 {A}/{N} · 호출 {C}(실패 {F}) · 입력 {P} · 출력 {O}(추론 {R}) · {S:F0}초",
            mode, outcome.Labels.Count, mails.Count, u.Calls, u.FailedCalls,
            u.PromptTokens, u.CompletionTokens, u.ReasoningTokens, (DateTime.UtcNow - t0).TotalSeconds);
        // Label keys are turned into invariant strings because JSON object keys must be strings;
        // the label count can fall below the mail count, as the A/N log shows.
        return new
        {
            labels = outcome.Labels.ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => kv.Value),
            usage = new
            {
                prompt = u.PromptTokens,
                completion = u.CompletionTokens,
                reasoning = u.ReasoningTokens,
                cached = u.CachedTokens,
                calls = u.Calls,
                failedCalls = u.FailedCalls
            },
            seconds = (DateTime.UtcNow - t0).TotalSeconds
        };
    }
}
