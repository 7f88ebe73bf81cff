using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Repositories;
using Serilog;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.Views.EmailControl;

/// <summary>
/// AI 이메일 초안 생성 요청 정보.
/// </summary>
public sealed record AIDraftRequest(
    IReadOnlyList<string> Recipients,
    string Subject,
    string ExistingBody,
    string AccountEmail,
    EmailEntitySnapshot? OriginalEmailSnapshot,
    bool IsBodyEmpty,
    string UserPrompt,
    bool IsReplyMode
);

/// <summary>
/// 원본 메일 HTML 인용 문자열 생성기.
/// </summary>
public static class OriginalMessageQuote
{
    /// <summary>
    /// 원본 메일 인용 HTML을 생성합니다.
    /// </summary>
    public static string Html(Models.EmailEntity email)
    {
        string sender = Escape(email.Sender);
        string address = Escape(email.Email);
        string to = Escape(email.ToRecipients);
        string cc = Escape(email.Body?.CcRecipients);
        string subject = Escape(CleanSubject(email.Subject ?? email.Body?.Subject ?? "(no subject)"));
        // A missing timestamp falls back to the current local time, so the Sent line always shows
        // a value.
        string date = Escape(MailQuoteTool.FormatQuoteDate(email.Timestamp ?? DateTime.Now, Lanrera.Windows.Insights.InsightLocalizer.Culture));
        // 원본 HTML body가 있으면 사용, 없으면 plain text
        string body = email.Body?.ImapHtmlBody is { } html && !string.IsNullOrWhiteSpace(html)
            ? html
            : (email.Body?.ImapPlainBody is { } plain && !string.IsNullOrWhiteSpace(plain)
                ? "<pre style=\"white-space:pre-wrap;margin:0;\">" + Lanrera.Windows.EmailControl.Html.HtmlSanitizerUtil.EscapeHtml(plain) + "</pre>"
                : "");

        // Every header value has already been HTML-escaped. The HTML body is inserted raw, while a
        // plain-text body is escaped and wrapped in a pre element.
        return $@"<div style=""padding:8px 0;border-top:1px solid #ccc;margin-top:12px;"">
<p style=""color:#666;font-size:13px;"">
-----Original Message-----<br>
From: ""{sender}"" &lt;{address}&gt;<br>
To: &lt;{to}&gt;<br>
Cc: {cc}<br>
Sent: {date}<br>
Subject: {subject}<br>
</p>
<div style=""padding:4px 0;"">
{body}
</div>
</div>";
    }

    public static string CleanSubject(string raw)
    {
        // Asterisk pairs are removed, and everything from the first " - " onward is cut off. For
        // example, "**Q3 plan** - Team" becomes "Q3 plan".
        string s = (raw ?? string.Empty).Replace("**", "");
        int idx = s.IndexOf(" - ", StringComparison.Ordinal);
        if (idx >= 0) s = s[..idx];
        return s.Trim();
    }

    private static string Escape(string s) => Lanrera.Windows.EmailControl.Html.HtmlSanitizerUtil.EscapeHtml(s ?? string.Empty);
}

/// <summary>
/// 보낸메일함에서 추출한 문체 샘플의 최소 단위.
/// </summary>
public sealed record WritingStyleSample(
    string Subject,
    string? PlainBody,
    string? RecipientEmail,
    DateTime? Timestamp
);

/// <summary>
/// 사용자의 보낸메일함 본문에서 뽑은 문체 분석 결과.
/// 이 타입을 <c>Build*Prompt*</c> 계열 함수에서 그대로 소비한다.
/// </summary>
public sealed record WritingStyleContext(
    IReadOnlyList<WritingStyleSample> Samples,
    string? GreetingPattern,
    string? ClosingPattern,
    string? FormalityHint
);

/// <summary>
/// AI 기반 이메일 초안 생성 서비스.
/// 시스템 프롬프트를 구성하고 <c>ai_draft</c> 요청을 보낸 뒤 결과를 다듬어 반환한다.
/// </summary>
public static class AIDraftingService
{
    public const string Action = "ai_draft";

    internal const string SystemPromptBase = """
You are a professional email writing assistant.
Analyze the user's previous email style precisely and write the new email with the same tone, format, greeting and closing.
Always reflect the intent / instructions the user gave.

## Output format
- Write the email body in HTML. Do not include <html><body> tags.
- Separate paragraphs with <p> tags.
- Use rich formatting actively where appropriate:
  · <strong> or <b>: emphasize key content such as dates, places and names
  · <em> or <i>: supplementary explanations or tonal emphasis
  · <u>: underline important deadlines or requests
  · <a href="...">: turn any mentioned URL into a clickable hyperlink
  · <ul>/<ol> + <li>: use a list when enumerating several items
  · <blockquote>: when a quotation is needed
  · <table>: when a table works best (comparisons, schedules, data)
    - Always use inline styles for email-client compatibility (e.g. border, padding, border-collapse:collapse)
    - Do not use class attributes (email clients strip them)
    - Example: <table style="border-collapse:collapse; width:100%;"><tr><th style="border:1px solid #ddd; padding:8px; background:#f5f5f5;">Item</th></tr></table>
- Do not overuse formatting. It must read like a natural email.
""";

    /// <summary>
    /// AI 이메일 초안 생성.
    /// 문체 샘플 수집 → 보강된 프롬프트 → AI 요청.
    /// </summary>
    /// <param name="request">초안 생성 요청 정보.</param>
    /// <param name="ai">AI 로우 클라이언트.</param>
    /// <returns>AI가 생성한 초안 HTML (실패 시 빈 문자열).</returns>
    /// <param name="outputLanguage">출력 언어 이름. 비워 두면 지시를 붙이지 않습니다.</param>
    public static Task<string> GenerateDraftAsync(
        AIDraftRequest request, IWorkflowAiClient ai, IEmailRepository? emails,
        string? outputLanguage, CancellationToken ct = default)
        => GenerateDraftAsync(request, ai, emails, outputLanguage,
            ConsentManager.IsGranted(ConsentItem.WritingStyle), ct);

    /// <summary>
    /// <paramref name="styleConsent"/> 가 있을 때만 문체 분석을 수행합니다.
    /// </summary>
    internal static async Task<string> GenerateDraftAsync(
        AIDraftRequest request, IWorkflowAiClient ai, IEmailRepository? emails,
        string? outputLanguage, bool styleConsent, CancellationToken ct)
    {
        // 문체 분석을 먼저 진행하고 그 결과를 프롬프트에 합성한다.
        var style = await GatherStyleAsync(request, emails, styleConsent, ct)
            .ConfigureAwait(false);
        // Cancellation during style gathering is swallowed and turned into a null style, so this
        // check is what keeps a cancelled request from still reaching the AI client.
        if (ct.IsCancellationRequested)
        {
            return string.Empty; // 취소 시 빈 문자열
        }

        // 베이스 프롬프트 + 문체 추정이 있을 때만 작성 문체 줄을 덧붙인다.
        string system = BuildSystemPrompt(style);
        string userMessage = BuildDraftMessage(request, style, outputLanguage);

        // 원본 메일이 없으면 minimal snapshot을 만들어 action에서 안전하게 처리
        EmailEntitySnapshot snapshot = request.OriginalEmailSnapshot
            ?? MakeMinimalSnapshot(request);

        // 답장/일반 구분을 관측 정보로 남긴다.
        using var _obs = AiObservation.Defaults(
            request.IsReplyMode ? "reply_draft" : "compose", null, "ui.ai_draft", SystemPromptBase);
        // The snapshot is never null here. When there is no original email, a minimal draft
        // snapshot built from the request is sent in its place.
        var outcome = await ai.SendWorkflowActionRequestOutcomeAsync(
            userMessage, Action, snapshot, system, ct).ConfigureAwait(false);

        // 결과 본문 대신 결과 형태만 로그에 남긴다.
        string result = outcome.TextOrEmpty.Trim();
        // Only the shape of the result, the reply flag, the sample count and whether a body
        // existed are logged. The generated text itself never goes to the log.
        Log.Debug(
            "[AIDraft] 초안 결과 {Shape} 답장={Reply} 문체표본={Samples} 기존본문={HasBody}",
            ViewModels.LogPrivacy.Shape(result), request.IsReplyMode,
            style?.Samples.Count ?? 0, !request.IsBodyEmpty);

        // 시스템 프롬프트에서 HTML 출력을 명시했으니 그대로 반환.
        return result;
    }

    /// <summary>
    /// 문체 샘플을 모은다. 실패해도 초안 생성은 계속 진행한다.
    /// </summary>
    private static async Task<WritingStyleContext?> GatherStyleAsync(
        AIDraftRequest request, IEmailRepository? emails, bool styleConsent, CancellationToken ct)
    {
        // 문체 분석 동의가 없으면 분석하지 않는다.
        // 호출부 하나로는 새 진입점이 들어오면 뚫리므로 여기가 단일 관문이다.
        if (!styleConsent)
        {
            Log.Information("[AIDraft] 문체 표본 건너뜀 reason=no_style_consent");
            return null;
        }

        // A missing store and a blank account each log their own reason and yield no style. The
        // draft still proceeds, just without samples.
        if (emails == null || string.IsNullOrWhiteSpace(request.AccountEmail))
        {
            Log.Debug(
                "[AIDraft] 문체 표본 건너뜀 reason={Reason}",
                emails == null ? "no_store" : "no_account");
            return null;
        }

        // Any failure while gathering samples is downgraded to a null style, so that style
        // analysis can never block drafting. Only the exception type name is logged, never its
        // message.
        try
        {
            return await WritingStyleAnalyzer
                .GatherStyleContextAsync(request.Recipients, request.AccountEmail, emails, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This catch applies only when the caller's token caused the cancel. An
            // OperationCanceledException from any other source falls through to the general
            // handler and is logged as a failure.
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning("[AIDraft] 문체 표본 수집 실패 — 표본 없이 초안 code={Code}", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// 시스템 프롬프트를 구성한다.
    /// </summary>
    internal static string BuildSystemPrompt(WritingStyleContext? style)
    {
        string? hint = style?.FormalityHint;
        // A null style or an empty hint returns the base prompt unchanged, so the observation and
        // the request share the same text.
        if (string.IsNullOrEmpty(hint))
        {
            return SystemPromptBase;
        }
        return SystemPromptBase + "\nUser writing register: " + hint;
    }

    /// <summary>
    /// 문체 정보 + 작성 맥락 + 요청 섹션을 조립.
    /// </summary>
    internal static string BuildDraftMessage(AIDraftRequest request, WritingStyleContext? style,
        string? outputLanguage)
    {
        var parts = new List<string>();

        // (1) 문체 참고 정보
        string stylePrompt = style != null
            ? WritingStyleAnalyzer.BuildStylePrompt(style)
            : string.Empty;
        // The flag is reused further down: the output-language rule is added only when style
        // samples were included, because its purpose is to override the samples' language.
        bool hasStylePrompt = !string.IsNullOrWhiteSpace(stylePrompt);
        if (hasStylePrompt)
        {
            parts.Add("[User writing style analysis — reference only]\n" + stylePrompt);
            // 사용 지침 — 문체 샘플의 언어·내용이 아니라 어조와 구조만 참고하게 한다.
            parts.Add(
                "[How to use the style reference]\n" +
                "Imitate only the tone, formality and structure shown above. " +
                "The samples are the user's own past emails and may be written in a " +
                "different language than the email you must produce — never copy their " +
                "language, wording or content.");
        }

        // (2) 현재 작성 중인 메일 컨텍스트
        parts.Add("[Current compose context]");
        // Empty recipients, a blank subject and an empty user prompt are each left out entirely,
        // rather than being sent as blank labelled lines.
        if (request.Recipients.Count > 0)
        {
            parts.Add("Recipients: " + string.Join(", ", request.Recipients));
        }
        if (!string.IsNullOrWhiteSpace(request.Subject))
        {
            parts.Add("Subject: " + request.Subject);
        }
        // IsBodyEmpty is the caller's flag and is not recomputed from ExistingBody. The body is
        // clipped to its first 1000 characters to keep the prompt bounded.
        if (!request.IsBodyEmpty)
        {
            parts.Add("Existing draft:\n" + Prefix(request.ExistingBody, 1000));
        }

        // 원본 메일 미리보기 (답장/전달)
        if (request.OriginalEmailSnapshot is { } snap)
        {
            // Plain text is preferred. HTML is stripped only as a fallback, and the result is
            // clipped to 2000 characters.
            string sourceBody = !string.IsNullOrWhiteSpace(snap.BodyPlainText)
                ? snap.BodyPlainText
                : HTMLTool.Strip(snap.BodyHtml ?? string.Empty);
            parts.Add("[Original email (being replied to)]\n"
                      + $"From: {snap.Sender ?? string.Empty} <{snap.Email ?? string.Empty}>\n"
                      + $"Subject: {(string.IsNullOrEmpty(snap.Subject) ? "(none)" : snap.Subject)}\n"
                      + "Body:\n" + Prefix(sourceBody, 2000));
        }

        string prompt = (request.UserPrompt ?? string.Empty).Trim();
        if (prompt.Length > 0)
        {
            parts.Add("\n[User instruction]\n" + prompt);
        }

        // (3) 요청 섹션 — 답장이면 원본 메일에 대한 회신으로 작성하도록 지시한다.
        if (request.IsBodyEmpty)
        {
            // A reply-specific request is used only when reply mode is on and an original snapshot
            // exists. Reply mode without an original falls back to the generic compose request.
            parts.Add(request.IsReplyMode && request.OriginalEmailSnapshot != null
                ? "\n[Request] Following the user instruction above, write a reply to the original email in the user's style."
                : "\n[Request] Following the user instruction above, write the email in the user's style.");
        }
        else
        {
            // A non-empty body always produces a refine request, whatever the reply mode is.
            parts.Add("\n[Request] Complete or refine the existing draft according to the user's instruction.");
        }

        // 출력 언어를 메시지 마지막에 명시해 샘플의 언어 신호를 덮어쓴다.
        if (hasStylePrompt && !string.IsNullOrWhiteSpace(outputLanguage))
        {
            // This comes last so that it is the final instruction the model reads, after the style
            // samples.
            parts.Add($"\n[Output language]\nWrite the entire email in {outputLanguage}. " +
                      "This rule overrides the language of the style samples above.");
        }

        return string.Join("\n", parts);
    }

    /// <summary>
    /// 원본 메일 snapshot이 없을 때 쓰는 minimal snapshot.
    /// </summary>
    internal static EmailEntitySnapshot MakeMinimalSnapshot(AIDraftRequest request)
    {
        // Email is set to the user's own account and IsOutgoing is set to true, so the snapshot
        // stands for the user's own unsent draft and not for a received message.
        return new EmailEntitySnapshot
        {
            AccountEmail = request.AccountEmail,
            Email = request.AccountEmail,
            Subject = request.Subject,
            Timestamp = DateTime.Now,
            IsOutgoing = true, // 작성 중인 초안이므로
            FolderRole = "draft",
            IsRead = true,
            ToRecipients = string.Join(", ", request.Recipients),
            BodyPlainText = request.ExistingBody
        };
    }

    /// <summary>
    /// 문자열 앞 부분만 잘라 반환한다.
    /// </summary>
    private static string Prefix(string? text, int n)
    {
        return TextClip.Prefix(text, n);
    }

}
