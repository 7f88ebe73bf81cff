using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>Document nodes use AI to compose the final body from possible research, and to generate the
/// title — per the authored setting — covering the goal plus any collected mail/schedule/web/summary
/// content.</summary>
public sealed class DocumentExecutor : INodeExecutor
{
    private readonly IWorkflowAiClient _ai;
    private readonly IWorkflowDocumentStore? _store;
    private readonly IWorkflowDataSheetStore? _sheetStore;
    private readonly IPdfFontSource? _pdfFonts;

    // Keys of the candidate sources the relevance gate judges for web research and the trigger mail summary.
    internal const string WebSource = "web";
    internal const string MailSummarySource = "mailSummary";

    /// <summary>The source-gate system guide — the constant half of the gate call. It states only the
    /// negative rule and the exact output format; the user message already leads with "Document goal: …".
    /// The fail-open and "keep when unsure" rules live in code, not in the guide text.</summary>
    private const string SourceGateGuide =
        "Some sources may be UNRELATED to the goal and must NOT be used in the document.\n" +
        "Example: if the goal is \"report on AI regulation\" and one source is emails about a lunch\n" +
        "appointment, that email source is UNRELATED and must be excluded.\n" +
        "List the numbers of the sources that are CLEARLY UNRELATED to the goal, comma-separated.\n" +
        "Judge by topic match only. Be conservative: if a source is even plausibly relevant, do NOT list it.\n" +
        "If every source is relevant, output exactly: none\n" +
        "Output only the numbers (or \"none\"). No explanation.";

    public DocumentExecutor(IWorkflowAiClient ai, IWorkflowDocumentStore? store = null, IWorkflowDataSheetStore? sheetStore = null,
        IPdfFontSource? pdfFonts = null)
    {
        _ai = ai;
        _store = store;
        _sheetStore = sheetStore;
        _pdfFonts = pdfFonts;
    }

    public async Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        var manager = new DocumentManager();
        var config = node.Config;
        var docType = config.DocumentType.GetValueOrDefault();

        // The prompt is recorded for observation only when AI composition is enabled; otherwise
        // null is passed.
        using var _ = AiObservation.Use("document", config.DocumentAiGenerate == true ? (config.DocumentAiPrompt ?? string.Empty) : null,
            run: context.RunId);

        var title = context.ResolveTemplate(string.IsNullOrWhiteSpace(config.DocumentTitle) ? WorkflowLocalizer.L("wf.document.defaultTitle") : config.DocumentTitle);

        string body;
        if (config.DocumentAiGenerate == true && !string.IsNullOrEmpty(config.DocumentAiPrompt))
        {
            var section = manager.ResolveTemplateForm(config.DocumentSections, docType);
            var guide = manager.TemplatePromptGuide(section);
            // The template guide, when present, is prepended to the authored prompt before
            // placeholders are resolved.
            var rawPrompt = string.IsNullOrEmpty(guide) ? config.DocumentAiPrompt! : $"{guide}\n\n{config.DocumentAiPrompt}";
            // The resolved text is the goal the gate judges. The unresolved rawPrompt is passed on
            // separately to the prompt builders.
            var goalText = context.ResolveTemplate(rawPrompt);
            var aiPrompt = await ComposeAiPromptAsync(manager, rawPrompt, goalText, context, ct);
            var composed = await _ai.RequestDocumentCompositionOutcomeAsync(aiPrompt, context.TriggerEmail, ct);

            // Fail closed on an actual call failure (cancellation, exception, model error) instead of treating
            // it like an empty response: nothing was produced, so the run stops here.
            if (composed.FailureReason is { } failure)
            {
                // A cancellation is logged at debug level and not reported to the sensor. It still
                // throws, so the run stops with no document.
                if (failure == "cancelled")
                    Log.Debug("[DocumentExecutor] 문서 작성 LLM 호출 취소({Reason}) — 실행 취소 · 노드 시간 초과로 응답을 기다리지 않았다(실패 아님) (node={NodeId})",
                        failure, node.Id);
                else
                {
                    Log.Warning("[DocumentExecutor] 문서 작성 LLM 호출 실패({Reason}) — 응답이 빈 것이 아니라 호출 자체가 실패 (node={NodeId})",
                        failure, node.Id);
                    WorkflowSensor.ExecutionFailed(nameof(DocumentExecutor), $"document_compose_{failure}");
                }
                throw WorkflowExecutionException.AiRequestFailed(node.Id,
                    new LlmCallError(failure, failure != "cancelled", "wf.document.aiCallFailed", failure));
            }

            body = composed.TextOrEmpty;
            // A successful call with blank text is treated as a failure, not as an empty document.
            if (string.IsNullOrWhiteSpace(body))
            {
                Log.Warning("[DocumentExecutor] 문서 작성 AI 결과가 비어 있음 — 빈 문서를 만들지 않고 실패로 올린다 (node={NodeId})", node.Id);
                // An empty composition must not end the node as a success while no document is made.
                WorkflowSensor.ExecutionFailed(nameof(DocumentExecutor), "document_compose_empty");
                throw WorkflowExecutionException.AiRequestFailed(node.Id,
                    new LlmCallError("empty_response", false, "wf.document.aiResponseEmpty"));
            }
            // Sanitizing happens after the emptiness check, so text that sanitizes down to nothing
            // is not caught by it.
            body = manager.SanitizeAiContent(body);
        }
        else
        {
            if (!string.IsNullOrEmpty(config.DocumentContentTemplate))
                body = context.ResolveTemplate(config.DocumentContentTemplate);
            else
            {
                // Web research (when a prior web_collection ran): its formatted byproduct is the body; else the
                // default report.
                var webDoc = (context.Retrieve("web_document_content") as string)?.Trim();
                // Trimmed web output counts only when non-empty; otherwise the default report
                // built from the workflow's run counters is used.
                body = webDoc is { Length: > 0 }
                    ? webDoc
                    : manager.BuildDefaultContent(docType, context.Workflow.Name, context.Workflow.ExecutionCount, context.Workflow.SuccessCount, context.Workflow.FailureCount);
            }
        }

        // The title is generated only from a non-blank body. A blank or failed generation keeps
        // the resolved authored or default title.
        if (config.DocumentAiTitle == true && !string.IsNullOrWhiteSpace(body))
        {
            string? generated;
            using (AiObservation.Use("document_title"))
            {
                generated = await manager.GenerateTitleAsync(_ai, body, docType, context.TriggerEmail, ct);
            }
            if (!string.IsNullOrWhiteSpace(generated))
            {
                Log.Information("[DocumentExecutor] 제목 AI 생성: {Old} → {New}", LogPrivacy.Shape(title), LogPrivacy.Shape(generated));
                title = generated;
            }
            else
            {
                Log.Warning("[DocumentExecutor] 제목 AI 생성 실패 — 기존 제목 유지: {Title}", LogPrivacy.Shape(title));
            }
        }

        // Append the authored data sheet as a Markdown table. A sheet that cannot be read still ships the
        // document, with a note up front: an empty or silently shorter table would look like a real answer.
        string? sheetNotice = null;
        // A whitespace-only sheet id is treated as no sheet.
        var sheetId = config.DocumentSourceSheetId?.Trim();
        if (!string.IsNullOrEmpty(sheetId))
        {
            var section = manager.BuildSheetSection(_sheetStore, context.Workflow.Id, sheetId, 100);
            // An empty sheet adds nothing and no notice. Any kind other than Empty or Rendered
            // counts as unreadable.
            switch (section.Kind)
            {
                case DocumentManager.SheetSectionKind.Empty:
                    break;
                case DocumentManager.SheetSectionKind.Rendered:
                    body = $"{body}\n\n---\n\n{section.Markdown}";
                    break;
                default:
                    sheetNotice = WorkflowLocalizer.L("wf.document.partial.sheetUnreadable");
                    Log.Warning("[DocumentExecutor][#2048] 소스 시트를 불러오지 못함 — sheetId={SheetId} (문서는 부분 고지와 함께 생성)", sheetId);
                    break;
            }
        }

        // The footer is appended after the sheet table, so it stays last in the body.
        if (config.DocumentIncludeTimestamp == true)
            body = manager.AppendTimestampFooter(body);

        // The note goes at the very top of the saved and exported content.
        var documentContent = sheetNotice is null ? body : $"> {sheetNotice}\n\n{body}";

        // Post-render dedupe: two concurrent runs for the same content must not each add the same document to
        // the library. The check compares `documentContent` — body plus any sheet notice and timestamp —
        // against the recent documents of this workflow.
        if (_store is WorkflowDocumentStore keyedStore)
        {
            // The comparison uses documentContent (notice, body, sheet table and timestamp), not
            // the bare body. Two runs differing only in timestamp or notice are therefore not
            // matched here.
            var duplicate = manager.FindRecentDuplicate(title, documentContent, keyedStore.DocumentsForWorkflow(context.Workflow.Id));
            if (duplicate is not null)
            {
                // The existing record's stored content may carry the notice line; what ships here must not.
                var duplicateContent = StrippingSheetNotice(duplicate.Content);
                context.Store("document_id", duplicate.Id.ToString());
                context.Store("document_title", title);
                context.Store("document_type", docType.ToString());
                context.Store("document_body", duplicateContent);
                context.Store("document_content", duplicateContent);
                context.Store("document_content_length", duplicateContent.Length);
                Log.Information("[DocumentExecutor] 중복 문서 스킵: {Title} (기존 id={Id})", LogPrivacy.Shape(title), duplicate.Id);
                EmitDocumentOutcome(context, node, title, docType, duplicateContent, reusedExisting: true);
                // A reused record skips export and save entirely; the outcome is flagged as
                // reused.
                return NodeExecutionResult.ContinueResult;
            }
        }

        // Context keys carry the body without the sheet notice, while export and the library save
        // below use documentContent, which includes it.
        context.Store("document_title", title);
        context.Store("document_body", body);
        context.Store("document_content", body);
        context.Store("document_content_length", body.Length);
        context.Store("document_type", docType.ToString());

        // Export a file copy; an authored format wins over the one detected from the path.
        if (DocumentExportTool.ShouldExport(config.DocumentExportPath))
        {
            // Initialized before the try so the failure log can name a format even if resolving
            // the path throws.
            var exportFormat = config.DocumentExportFormat.GetValueOrDefault();
            try
            {
                var resolvedExportPath = context.ResolveTemplate(config.DocumentExportPath);
                // An authored format forces the matching extension onto the path. Otherwise the
                // format comes from the path itself.
                if (config.DocumentExportFormat is { } chosenFormat)
                {
                    exportFormat = chosenFormat;
                    resolvedExportPath = DocumentExportTool.ApplyFormatExtension(resolvedExportPath, chosenFormat);
                }
                else
                {
                    exportFormat = DocumentExportTool.DetectFormat(resolvedExportPath);
                }
                // An export failure is logged and swallowed: the document is still saved and the
                // node continues. Cancellation is excluded from the catch and propagates.
                var outPath = await manager.ExportFormattedAsync(documentContent, resolvedExportPath, exportFormat, title, node.Id, _pdfFonts);
                context.Store("document_export_path", outPath);
                context.Store("document_export_format", DocumentExportTool.FormatToken(exportFormat));
                Log.Information("[DocumentExecutor] 문서 내보내기 완료 ({Format}): {Path}",
                    DocumentExportTool.FormatToken(exportFormat), AiObservation.FileTag(outPath));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Error("[DocumentExecutor] 문서 내보내기 실패 ({Format}, node={NodeId}): {Reason} 경로설정 {Path}",
                    DocumentExportTool.FormatToken(exportFormat), node.Id, ex.GetType().Name, AiObservation.FileTag(config.DocumentExportPath));
                if (AiObservation.DetailOn) Log.Debug("[DocumentExecutor] 문서 내보내기 실패 상세 {Msg}", AiObservation.Peek(ex.Message, 300));
            }
        }

        if (_store is not null)
        {
            string documentId;
            try
            {
                // Unlike export, a save failure ends the node as failed, since no library document
                // would exist. Cancellation still propagates unchanged.
                documentId = await manager.PersistDocumentAsync(_store, context.Workflow.Id, title, documentContent, docType, config.DocumentPinned == true,
                    context.TriggerEmail.AccountEmail, ct: ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Error("[DocumentExecutor] 문서함 저장 실패 — 노드를 실패로 끝낸다 node={NodeId} reason={Kind} (run {Run})",
                    node.Id, ex.GetType().Name, WorkflowRunTrace.RunShort(context.RunId));
                WorkflowSensor.ExecutionFailed(nameof(DocumentExecutor), "document_save_failed", extraTags: new Dictionary<string, string> { ["node"] = node.Id });
                throw WorkflowExecutionException.InvalidConfiguration(node.Id, WorkflowLocalizer.L("wf.document.error.saveFailed"));
            }
            context.Store("document_id", documentId);
        }
        else
        {
            // Without a store nothing is saved here, so only this flag is recorded and no
            // document_id is set.
            context.Store("document_save_pending", true);
        }

        // The outcome shows the body without the sheet notice.
        EmitDocumentOutcome(context, node, title, docType, body);

        return NodeExecutionResult.ContinueResult;
    }

    /// <summary>Builds the body prompt: the authored spec plus the present ones of the collected mail body,
    /// the mail aggregate, web research and the trigger e-mail summary — each admitted by the relevance
    /// gate. Any may be absent (e.g. a schedule run has no mail).</summary>
    private async Task<string> ComposeAiPromptAsync(DocumentManager manager, string rawPrompt, string goalText,
        WorkflowExecutionContext context, CancellationToken ct)
    {
        // Only the focused content is fed to the composer — never the whole raw e-mail.
        var composed = Stored(context, "composed_body");
        var edited = Stored(context, "mail_edit_body");
        var collected = Stored(context, "collected_mail_content");
        var aggregate = context.MailAggregatePromptText();
        // 60000 is passed as the web block's size argument; an empty block means no web source is
        // offered to the gate.
        var webBlock = context.WebContentPromptBlock(60000);
        var mailSummary = (await context.MailSummaryReportAsync())?.Summary?.Trim();

        // The relevance gate judges every candidate source against the authored goal.
        var candidates = new List<DocumentSourceCandidate>();
        if (composed is not null) candidates.Add(new DocumentSourceCandidate("composed", "Composed mail body", composed));
        if (edited is not null) candidates.Add(new DocumentSourceCandidate("edit", "Edited mail body", edited));
        if (collected is not null) candidates.Add(new DocumentSourceCandidate("collectedMail", "Collected mail", collected));
        // A collection node's structured aggregate is one source as a whole, not a stream of single e-mails.
        if (aggregate is not null) candidates.Add(new DocumentSourceCandidate("mailAgg", "Mail aggregate", aggregate));
        if (webBlock.Length > 0)
            candidates.Add(new DocumentSourceCandidate(WebSource, "Web search result",
                Stored(context, "web_document_content") ?? Stored(context, "web_content") ?? webBlock));
        if (!string.IsNullOrEmpty(mailSummary)) candidates.Add(new DocumentSourceCandidate(MailSummarySource, "Trigger mail summary", mailSummary));

        var included = await AdmitSourcesAsync(goalText, candidates, ct);
        // The data sheet block is always appended to the goal, whatever the gate decided.
        var goal = goalText + context.DataSheetPromptBlock(50);

        // Predecessor node outputs: the output values of the nodes that ran before it in this run.
        goal += context.PredecessorContentPromptBlock(60000, included);

        // The web block enters the prompt only when the gate admitted the web source.
        if (included.Contains(WebSource))
            goal = manager.BuildFullAiPrompt(rawPrompt, goal, webBlock);

        // A null trigger id counts as not schedule-triggered. The prefix check is ordinal and
        // case-sensitive.
        var scheduleTriggered = context.TriggerEmail.Id?.StartsWith("schedule-", StringComparison.Ordinal) ?? false;
        // The trigger mail summary is passed only if the gate admitted it; otherwise mailContent
        // is null.
        return manager.BuildAiPrompt(goal, scheduleTriggered, rawPrompt, mailSubject: context.TriggerEmail.Subject,
            mailBody: included.Contains(MailSummarySource) ? mailSummary : null);
    }

    /// <summary>Decides which candidate sources reach the document — the ones not named "unrelated to the
    /// goal" by a model call. Rules kept in code rather than left to the model:
    ///
    /// <list type="bullet">
    /// <item><description><b>Fewer than two sources never reach the gate</b> — the single source is the whole
    /// context; no call is made.</description></item>
    /// <item><description><b>Fail-open.</b> A failed or cancelled gate call keeps everything, because
    /// filtering is a content-quality improvement and must not become a way to lose the report.</description></item>
    /// <item><description><b>Never drop all.</b> If the gate flags every source, all are kept so the document
    /// is not empty.</description></item>
    /// </list></summary>
    private async Task<IReadOnlySet<string>> AdmitSourcesAsync(string goal, IReadOnlyList<DocumentSourceCandidate> candidates,
        CancellationToken ct)
    {
        // Ordinal comparison, so keys differing only in case are distinct. Repeated keys collapse
        // into one entry.
        var all = candidates.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
        // With zero or one candidate there is nothing to weigh against anything else, so every key
        // is returned and no model call is made.
        if (candidates.Count < 2) return all;

        var prompt = SourceGatePrompt(goal, candidates);
        LlmCallOutcome outcome;
        using (AiObservation.Use("document", null, "document.source.gate", SourceGateGuide, sources: candidates.Count))
            outcome = await _ai.RequestExtractionOutcomeAsync(prompt, EmailEntitySnapshot.Empty, ct);

        // Fail-open: a failed or cancelled gate call keeps every source, so filtering can never
        // cost the document its context.
        if (outcome.FailureReason is { } failure)
        {
            if (failure == "cancelled") Log.Debug("[DocumentExecutor] 소스 게이트 취소 — 전부 유지");
            else Log.Warning("[DocumentExecutor] 소스 게이트 미적용({Reason}) — 전부 유지(fail-open) 후보 {N}종", failure, candidates.Count);
            return all;
        }

        var unrelated = ParseUnrelatedSources(outcome.TextOrEmpty, candidates.Count);
        if (unrelated.Count == 0) return all;

        var admitted = new HashSet<string>(all, StringComparer.Ordinal);
        // Gate numbers are 1-based, as written by SourceGatePrompt. ParseUnrelatedSources keeps
        // only 1..candidateCount, so index - 1 is always a valid position.
        foreach (var index in unrelated) admitted.Remove(candidates[index - 1].Key);

        // If the gate flags every candidate, all are kept rather than composing from nothing. For
        // example, with 3 candidates and a reply of "1,2,3", all three are kept.
        if (admitted.Count == 0)
        {
            Log.Information("[DocumentExecutor] 소스 게이트가 후보 {N}종을 전부 뺐다 — 빈 문서를 막으려 전부 유지", candidates.Count);
            return all;
        }

        Log.Information("[DocumentExecutor] 소스 게이트 — 무관 소스 제외 [{Dropped}] (후보 {N}종)",
            string.Join(", ", candidates.Where(c => !admitted.Contains(c.Key)).Select(c => c.Key)), candidates.Count);
        return admitted;
    }

    /// <summary>The gate call's user message: the goal and one numbered line per candidate — its label and a
    /// bounded preview of what it holds — followed by the gate guide.</summary>
    internal static string SourceGatePrompt(string goal, IReadOnlyList<DocumentSourceCandidate> candidates)
    {
        // Each preview is clipped to 400 characters and the goal to 300, keeping the gate prompt
        // bounded however large the sources are.
        var lines = string.Join("\n", candidates.Select((c, i) => $"{i + 1}. [{c.Label}] {TextClip.Prefix(c.Preview, 400)}"));
        return $"Document goal: {TextClip.Prefix(goal, 300)}\n\n" +
               $"Candidate source materials (number. [label] preview):\n{lines}\n\n{SourceGateGuide}";
    }

    /// <summary>Reads the gate reply: <c>none</c>, or comma-separated 1-based numbers — out-of-range and
    /// repeated numbers dropped. Anything unparsable yields no drops (the gate never invents a rejection).</summary>
    internal static IReadOnlyList<int> ParseUnrelatedSources(string raw, int candidateCount)
    {
        var text = (raw ?? string.Empty).Trim().ToLowerInvariant();
        // The reply is lowercased first, so "None" or "NONE" also means no drops.
        if (text.Length == 0 || text is "none") return Array.Empty<int>();

        var tokens = new List<string>();
        var current = new StringBuilder();
        foreach (var ch in text)
        {
            // Letters and digits are grouped into tokens, and any other character ends a token.
            // Commas, spaces and newlines all act as separators, so "1,2" and "1 2" parse alike.
            if (char.IsLetterOrDigit(ch)) current.Append(ch);
            else if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
        }
        if (current.Length > 0) tokens.Add(current.ToString());

        // Nothing but numeric tokens: a reply with words is prose rather than a list, and prose must not be
        // scavenged for stray numbers into a rejection.
        if (tokens.Count == 0 || !tokens.All(t => t.All(char.IsDigit))) return Array.Empty<int>();

        // A digit token too large for int fails TryParse, becomes 0 and is dropped by the range
        // check. For example, with 3 candidates, "2, 3, 3, 9" yields [2, 3]: 9 is out of range and
        // the repeated 3 is removed.
        return tokens.Select(t => int.TryParse(t, out var n) ? n : 0)
            .Where(n => n >= 1 && n <= candidateCount).Distinct().ToList();
    }

    /// <summary>Emits this node's outcome fields: a reuse warning when an existing record's content was
    /// reused, the document's final title, its localized type badge, and the body.</summary>
    private static void EmitDocumentOutcome(WorkflowExecutionContext context, WorkflowNode node, string title,
        WorkflowDocumentType docType, string body, bool reusedExisting = false)
    {
        var fields = new List<NodeOutcomeField>();
        if (reusedExisting)
            fields.Add(new NodeOutcomeField("wf.outcome.document.warning",
                new NodeOutcomeValue.LocalizedKey("wf.outcome.document.reused")));
        // A blank title or body is left out of the outcome fields; the type field is always
        // present.
        if (!string.IsNullOrEmpty(title))
            fields.Add(new NodeOutcomeField("wf.outcome.document.title", new NodeOutcomeValue.Text(title)));
        fields.Add(new NodeOutcomeField("wf.outcome.document.type",
            new NodeOutcomeValue.LocalizedKey("wf.outcome.document.type." + DocumentTypeToken(docType))));
        if (!string.IsNullOrEmpty(body))
            fields.Add(new NodeOutcomeField("wf.outcome.document.body", new NodeOutcomeValue.Markdown(body)));
        context.EmitOutcome(node, NodeOutcomeKind.Document, fields);
    }

    /// <summary>
    /// Any unlisted document type falls back to the report badge.
    /// </summary>
    private static string DocumentTypeToken(WorkflowDocumentType t) => t switch
    {
        WorkflowDocumentType.Report => "report",
        WorkflowDocumentType.TaskStatus => "taskStatus",
        WorkflowDocumentType.File => "file",
        _ => "report",
    };

    /// <summary>Strips a leading unreadable-sheet notice — reusing an existing record must not ship the old
    /// run's note.</summary>
    private static string StrippingSheetNotice(string content)
    {
        // This prefix must match exactly how the notice is prepended when documentContent is
        // built. If either format changes, reused content would keep the old note.
        var prefix = $"> {WorkflowLocalizer.L("wf.document.partial.sheetUnreadable")}\n\n";
        return content.StartsWith(prefix, StringComparison.Ordinal) ? content[prefix.Length..] : content;
    }

    private static string? Stored(WorkflowExecutionContext context, string key)
    {
        // Non-string, missing or whitespace-only values all read as null, so they never become
        // candidates.
        var value = (context.Retrieve(key) as string)?.Trim();
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>A contextual source the relevance gate judges: its key, its label, and the preview the gate
    /// model reads.</summary>
    internal sealed record DocumentSourceCandidate(string Key, string Label, string Preview);
}
