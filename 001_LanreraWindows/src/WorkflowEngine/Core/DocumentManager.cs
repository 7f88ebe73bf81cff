/*
 * Acts as a stateless facade for document-producing workflow nodes. Most members forward to static
 * tools that build prompts, resolve templates, sanitize output, hash and dedupe content, and
 * persist or export documents. Two parts do real work here. BuildSheetSection turns a stored data
 * sheet into a localized Markdown heading, a table and an optional note about rows left out.
 * GenerateTitleAsync clips the body, asks the AI client for a title, and SanitizeTitle then
 * TruncateSafely reduce the reply to one cleaned line of at most TitleMaxChars. PublicOutputKeys
 * lists the output keys document nodes expose, sharing the two export key constants.
 */
using System.Text;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class DocumentManager
    {
        public string BuildFullAiPrompt(string rawPrompt, string resolvedPrompt,
            string webContentBlock) => DocumentComposePromptTool
                .AppendWebContentBlock(rawPrompt, resolvedPrompt, webContentBlock);
        /// <summary>
        /// The fixed 20000 and TitleSourceCharLimit (2000) are handed to
        /// DocumentComposePromptTool.Build as its two limits; what each caps is decided there.
        /// </summary>
        public string BuildAiPrompt(string userPrompt, bool isScheduleSnapshot,
            string? rawPromptForWebGuard = null, string? webDocument = null,
            string? mailSubject = null, string? mailBody = null) =>
            DocumentComposePromptTool.Build(userPrompt, isScheduleSnapshot,
                rawPromptForWebGuard, webDocument, mailSubject, mailBody,
                20000, TitleSourceCharLimit);
        public IReadOnlyList<DocumentSection> ResolveTemplateForm(
            IReadOnlyList<DocumentSection> userSections, WorkflowDocumentType docType) =>
            DocumentTemplateTool.Resolve(userSections, docType);
        public string TemplatePromptGuide(IReadOnlyList<DocumentSection> sections) =>
            DocumentTemplateTool.PromptGuide(sections);
        public string SanitizeAiContent(string? raw) =>
            DocumentHTMLSanitizeTool.Sanitize(raw);
        public string ResolveDateTemplate(string? template, DateTime at) =>
            DateTemplateTool.Apply(template, at);
        public string BuildDefaultContent(WorkflowDocumentType docType, string? workflowName,
            int executionCount = 0, int successCount = 0, int failureCount = 0, DateTime? now = null) =>
            DefaultDocumentContentTool.Build(docType, workflowName,
                executionCount, successCount, failureCount, now);
        /// <summary>
        /// Only Kind separates Empty from Unreadable, since both carry an empty Markdown string, so
        /// callers should branch on Kind rather than on the text.
        /// </summary>
        public readonly record struct SheetSectionResult(SheetSectionKind Kind, string Markdown)
        {
            public static SheetSectionResult Rendered(string markdown) =>
                new(SheetSectionKind.Rendered, markdown);
            public static SheetSectionResult Empty { get; } =
                new(SheetSectionKind.Empty, string.Empty);
            public static SheetSectionResult Unreadable { get; } =
                new(SheetSectionKind.Unreadable, string.Empty);
        }

        /// <summary>
        /// Rendered is 0, so a default(SheetSectionResult) reports Kind Rendered with a null
        /// Markdown.
        /// </summary>
        public enum SheetSectionKind
        {
            Rendered = 0,
            Empty,
            Unreadable,
        }

        /// <summary>
        /// Returns Unreadable when the read yields nothing and Empty when the sheet has no columns
        /// or no rows. Otherwise it returns a heading with the sheet name, a Markdown table of the
        /// rows that were read, and a note when rows were left out.
        /// </summary>
        public SheetSectionResult BuildSheetSection(
            IWorkflowDataSheetStore store,
            string workflowId,
            string sheetId,
            int maxRows = DefaultSheetMaxRows)
        {
            var result = SheetReadTool.Read(store, workflowId, sheetId,
                SheetReadTool.Scope.All, maxRows);
            if (result is not { } r) return SheetSectionResult.Unreadable;

            var sheet = r.Sheet;
            // Emptiness is judged on the whole sheet's columns and rows, not on the rows the read
            // returned.
            if (sheet.Columns.Count == 0 || sheet.Rows.Count == 0) return SheetSectionResult.Empty;

            var headers = sheet.Columns.Select(c => c.Name).ToList();
            // Each row is laid out in sheet column order to line up with the headers. Cells are
            // looked up by column Id, while headers show the Name, and a missing or null cell
            // becomes an empty string so every row has one value per column.
            var rowValues = r.Rows
                .Select(row => (IReadOnlyList<string>)sheet.Columns
                    .Select(col => row.Cells.GetValueOrDefault(col.Id) ?? string.Empty)
                    .ToList())
                .ToList();

            var sb = new StringBuilder();
            sb.Append("## ");
            sb.Append(Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.doc.dataHeading"));
            sb.Append(": ");
            sb.Append(sheet.Name);
            sb.Append("\n\n");
            sb.Append(MarkdownTableTool.Render(headers, rowValues));
            // The note counts rows the sheet holds beyond those returned. For example, 250 rows in
            // the sheet and 100 returned gives a localized note for 150 more rows.
            if (sheet.Rows.Count > r.Rows.Count)
                sb.Append("\n*").Append(Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.doc.moreRows", sheet.Rows.Count - r.Rows.Count)).Append("*\n");

            return SheetSectionResult.Rendered(sb.ToString());
        }
        public const int DefaultSheetMaxRows = 100;

        /// <summary>
        /// Appends a blank line, a Markdown rule and an italic localized generated-at line. Passing
        /// formattedNow fixes the time text; otherwise NodeExecutorHelpers.FormattedNow supplies
        /// it.
        /// </summary>
        public string AppendTimestampFooter(string body,
            string? formattedNow = null)
        {
            var now = formattedNow ?? NodeExecutorHelpers.FormattedNow();
            return $"{body}\n\n---\n_{Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.document.generatedAt", now)}_";
        }
        public string? ContentHash(string? content) =>
            ContentHashTool.Sha256(content, true);
        public WorkflowDocument? FindRecentDuplicate(string? title, string? content,
            System.Collections.Generic.IEnumerable<WorkflowDocument> documents,
            TimeSpan? within = null, DateTime? now = null) =>
            DocumentDedupTool.FindRecentDuplicate(title, content, documents, within, now);
        /// <summary>
        /// This mirrors the "at most 60 characters" in the title prompt; SanitizeTitle enforces it
        /// in code because the reply is not held to the prompt.
        /// </summary>
        private const int TitleMaxChars = 60;
        private const int TitleSourceCharLimit = 2000;

        /// <summary>
        /// Returns null for a blank body, for a failed AI call or for a reply with nothing usable;
        /// otherwise it returns the cleaned title.
        /// </summary>
        public async Task<string?> GenerateTitleAsync(
            IWorkflowAiClient ai,
            string? body,
            WorkflowDocumentType docType,
            EmailEntitySnapshot? emailContext,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;

            var source = TextClip.Prefix(body, TitleSourceCharLimit);
            var prompt =
                "Write a short, specific title for the document below.\n" +
                "Rules: one line, no quotes, no markdown, no trailing period, at most 60 characters. " +
                "Use the same language as the document. Be concrete - name the actual subject, not the document type.\n" +
                "Reply with the title only.\n\n---\n" + source;

            // OperationCanceledException is left out of the catch, so cancelling ct reaches the
            // caller instead of becoming a null title.
            try
            {
                var outcome = await ai.RequestDocumentCompositionOutcomeAsync(
                    prompt, emailContext, ct);
                return SanitizeTitle(outcome.TextOrEmpty);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Naming is cosmetic - the body is already composed, so a failure here
                // keeps the prefix title instead of failing the workflow.
                Serilog.Log.Warning(ex,
                    "[DocumentManager] 제목 AI 생성 실패 — 기존 제목 유지 (docType={DocType})", docType);
                return null;
            }
        }

        /// <summary>
        /// Keeps the first non-blank line, strips leading list, heading and quote markers, then
        /// surrounding quote characters, then emphasis marks, then trailing periods. For example,
        /// "&gt; *Q3 plan*" loses "&gt;", " " and "*" at the front, then the closing "*", leaving
        /// "Q3 plan".
        /// </summary>
        private static string? SanitizeTitle(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Models routinely ignore "one line". Take the first non-blank line and
            // drop the markdown / quoting they wrap titles in.
            var firstLine = raw
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?
                .Trim();
            if (string.IsNullOrWhiteSpace(firstLine)) return null;

            firstLine = firstLine.TrimStart('#', '*', '-', '>', '•', ' ', '\t').Trim();
            firstLine = firstLine.Trim(
                '"', '\'', '“', '”', '‘', '’', '「', '」', '『', '』', '«', '»').Trim();
            firstLine = firstLine.Trim('*', '_').Trim();
            firstLine = firstLine.TrimEnd('.', '。', ' ').Trim();
            // A reply made only of markers, such as "***", is empty by now and yields null rather
            // than a blank title.
            if (firstLine.Length == 0) return null;

            return TruncateSafely(firstLine, TitleMaxChars) is { Length: > 0 } t ? t : null;
        }

        /// <summary>
        /// Returns the value unchanged when clipping did not shorten it. Otherwise it trims
        /// trailing whitespace left where the cut fell, so a cut that ends on a space does not
        /// leave a dangling blank.
        /// </summary>
        private static string TruncateSafely(string value, int maxChars)
        {
            var cut = TextClip.Prefix(value, maxChars);
            if (cut.Length >= value.Length) return value;
            return cut.TrimEnd();
        }

        public WorkflowDocument MakeDocument(string title, string content,
            WorkflowDocumentKind type = WorkflowDocumentKind.Report,
            string? workflowId = null, DateTime? createdAt = null,
            bool isPinned = false, string? relatedEmail = null, string? filePath = null) =>
            DocumentStoreTool.MakeDocument(title, content, type,
                workflowId, createdAt, isPinned, relatedEmail, filePath);

        public Task<string> PersistDocumentAsync(
            IWorkflowDocumentStore store, string workflowId,
            string title, string content,
            WorkflowDocumentType type, bool pinned = false,
            string? relatedEmail = null, string? filePath = null,
            CancellationToken ct = default) =>
            DocumentStoreTool.PersistAsync(store, workflowId, title, content, type,
                pinned, relatedEmail, filePath, ct);
        public Task<string> ExportDocumentAsync(string? content, string path, string nodeId = "") =>
            DocumentExportTool.WriteAsync(content, path, nodeId);

        public Task<string> ExportFormattedAsync(string? content, string path,
            WorkflowDocumentExportFormat format, string title, string nodeId = "",
            IPdfFontSource? pdfFonts = null) =>
            DocumentExportTool.WriteFormattedAsync(content, path, format, title, nodeId, pdfFonts);
        public const string ExportPathKey = "document_export_path";
        public const string ExportFormatKey = "document_export_format";

        /// <summary>
        /// This set uses the default string comparer, which is ordinal and case-sensitive, so key
        /// spellings must match exactly.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlySet<string>
            PublicOutputKeys = new System.Collections.Generic.HashSet<string>
            {
                "document_title",
                "document_body",
                "document_content",
                "document_content_length",
                "document_type",
                "document_id",
                "document_save_pending",
                ExportPathKey,
                ExportFormatKey,
            };
    }
