using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

// 문서 작성기 합성 프롬프트 조립의 순수 로직 (AK).
// AI 합성 호출과 합성 실패 대체 본문이 동일한 프롬프트를 쓰도록 단일화한다.
public static class DocumentComposePromptTool
{
    // 자동 수집 웹 문서 / 선행 단계 mail_body 에 [data.KEY] 가 아닌
    // 고정 placeholder 를 쓰는 워크플로도 있다(mail-to-calendar). resolved_prompt 에
    // 없으면 자동 수집·메일에서 보강한다.
    public const int DefaultWebSnippetLimit = 20000;
    /// <summary>
    /// Character caps applied through TextClip.Prefix before fencing: 20000 for a web document,
    /// 2000 for a mail body.
    /// </summary>
    public const int DefaultMailBodyLimit = 2000;

    public static string AppendWebContentBlock(
        string? rawPromptForWebGuard,
        string resolvedPrompt,
        string webContentBlock)
    {
        // The web block is added only when the raw prompt does not already reference web content,
        // to avoid including the document twice.
        var rawReferencesWeb = WorkflowExecutionContext.HasWebContentPlaceholder(rawPromptForWebGuard);
        return resolvedPrompt + (rawReferencesWeb ? string.Empty : webContentBlock);
    }

    // resolvedPrompt 의 [data.KEY] 는 호출부가 이미 치환했다. 웹 문서·메일은
    // MCP 안전 펜스(이중 펜스 없이)로 감싼다.
    public static string Build(
        string userPrompt,
        bool isScheduleSnapshot,
        string? rawPromptForWebGuard = null,
        string? webDocument = null,
        string? mailSubject = null,
        string? mailBody = null,
        int webSnippetLimit = DefaultWebSnippetLimit,
        int mailBodyLimit = DefaultMailBodyLimit)
    {
        // The placeholder check uses the unresolved prompt when one is given, because the resolved
        // text may already have the placeholder replaced.
        var guardSource = rawPromptForWebGuard ?? userPrompt;
        // 원 프롬프트가 웹 문서 placeholder 를 쓰지 않으면 수집 문서를 펜스로 감싸 덧붙인다.
        var webBlock = string.Empty;
        if (!guardSource.Contains("{{web_document_content}}")
            && webDocument is { } d && !string.IsNullOrWhiteSpace(d))
        {
            webBlock = "\n\n[Web Search Collected Document]\n"
                + Lanrera.Windows.WorkflowEngine.Mcp.McpToolResultFence.Text(
                    Prefix(d, webSnippetLimit), "untrusted_web_content");
        }

        var fixedSection = new System.Text.StringBuilder();
        // Schedule snapshots have no source mail, so the subject and body reference section is
        // left out.
        if (!isScheduleSnapshot)
        {
            if (mailSubject is { Length: > 0 } s)
                fixedSection.Append("Mail Subject: ")
                    .Append(Lanrera.Windows.WorkflowEngine.Mcp.McpToolResultFence.Text(s, "untrusted_mail")).Append('\n');
            if (mailBody is { } b && !string.IsNullOrWhiteSpace(b))
                fixedSection.Append("Mail Body (Summary): ")
                    .Append(Lanrera.Windows.WorkflowEngine.Mcp.McpToolResultFence.Text(Prefix(b, mailBodyLimit), "untrusted_mail")).Append('\n');
        }

        // The "[Reference Information]" header appears only when at least one mail field was
        // added.
        if (fixedSection.Length == 0)
            return Mcp.McpToolResultFence.WithPreamble("untrusted_*", NaturalToneGuide + "\n\n" + userPrompt + webBlock);

        return Mcp.McpToolResultFence.WithPreamble("untrusted_*", NaturalToneGuide + "\n\n" + userPrompt + webBlock
            + "\n\n[Reference Information]\n" + fixedSection);
    }

    private static string Prefix(string s, int limit) => Utilities.TextClip.Prefix(s, limit);

    // 보고서의 AI 어투를 줄이는 1차 방호는 프롬프트다.
    // HTML 과 제목 줄 접두사('Title:' 등)는 금지하고 핵심 내용부터 쓰게 한다.
    public static readonly string NaturalToneGuide = string.Join("\n",
        "[Writing Guidelines]",
        "- Write the result strictly as plain text or Markdown (`#`, `-`, `>`, `**bold**`, etc.).",
        "- Never use HTML tags (`<p>`, `<br>`, `<div>`, `<span>`, etc.) or HTML entities (`&nbsp;`, `&amp;`, etc.).",
        "- Do not start with a Markdown heading (`#`) or formats like 'Title:' or '[Report]'; deliver the core content directly.",
        "- Write naturally, as if authored by a real person.");
}
