/*
 * Exercises the workflow engine's mail, document export, tool, executor and agent pieces, mostly
 * by calling their static helpers and asserting on the returned values. Tests that touch disk
 * create a GUID-named folder or file under the temp path and delete it in a finally block, so a
 * failed assertion leaves nothing behind. The agent tests run an McpClient against a scripted HTTP
 * handler that picks its reply from the request body, so a whole tool-call round trip runs without
 * a network. Small fakes such as Outbox and TwoFiles record or serve fixed data in place of the
 * mail and attachment services.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Mcp.Tools;
using Lanrera.Windows.WorkflowEngine.Store;
using Xunit;

namespace Lanrera.Tests;

public class WorkflowToolsTests
{
    // ── mail send request ──

    [Fact]
    public void Send_request_carries_html_and_plain_bodies_and_a_stable_dedupe_key()
    {
        // The plain body holds a '<' and a newline, so the HTML side must show both escaping and
        // line-break conversion while the plain side keeps the text as written.
        var plain = MailSendTool.BuildRequest("me@example.com", ["you@example.com"], "Hi", "a < b\nline two",
            signature: "Kim", references: Array.Empty<string>(),
            dedupeKey: MailSendTool.BuildDedupeKey("wf1", "mail1", "Hi"));
        // Traced: '<' becomes '&lt;', each newline becomes '<br>', and the signature is joined
        // after two breaks; the plain body joins it after a blank line instead.
        Assert.Equal("a &lt; b<br>line two<br><br>Kim", plain.HtmlBody);
        Assert.Equal("a < b\nline two\n\nKim", plain.PlainBody);
        Assert.Empty(plain.Cc);
        // An empty references array comes back as null, while an absent Cc comes back as an empty
        // collection.
        Assert.Null(plain.References);

        // An HTML body is kept as HTML and stripped for the plain part.
        Assert.Equal("<p>Hello <b>there</b></p>", MailSendTool.HtmlBody("<p>Hello <b>there</b></p>"));
        Assert.Equal("Hello there", MailSendTool.PlainText("<p>Hello <b>there</b></p>"));

        // Surrounding spaces in the subject do not change the key, so ' Hi ' and 'Hi' give the
        // same key; a different mail id must give a different one.
        Assert.Equal(plain.DedupeKey, MailSendTool.BuildDedupeKey("wf1", "mail1", " Hi "));
        Assert.NotEqual(plain.DedupeKey, MailSendTool.BuildDedupeKey("wf1", "mail2", "Hi"));
    }

    /// <summary>
    /// Keeps the last request instead of sending it, so a test can inspect the recipients the tool
    /// built.
    /// </summary>
    private sealed class Outbox : IWorkflowMailSendService
    {
        public WorkflowMailSendRequest? Sent;
        public Task SendAsync(WorkflowMailSendRequest request, CancellationToken ct = default)
        {
            Sent = request;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task A_saved_draft_is_sent_with_its_cc_recipients()
    {
        // A fresh GUID folder per run keeps this draft store apart from other tests and earlier
        // runs.
        var root = Path.Combine(Path.GetTempPath(), "lanrera-p6-" + Guid.NewGuid().ToString("N"));
        try
        {
            var drafts = new McpDraftStore(new AppPaths(root));
            var outbox = new Outbox();
            // Cc is passed as one string separated by '; ', which the send path must split into
            // two addresses, as the assertion below checks.
            var id = await drafts.UpsertAsync("me@example.com", null!, ["ann@example.com"], "carl@example.com; dora@example.com",
                "Plan", "<p>Hi</p>", "Hi", null!, TestContext.Current.CancellationToken);

            // Only the account and draft id are given, so the tool must load the rest of the
            // message from the draft store.
            var result = await new SendEmailTool(new McpServices { Drafts = drafts, MailSend = new McpMailSendService(outbox) })
                .ExecuteAsync(new Dictionary<string, object?> { ["accountEmail"] = "me@example.com", ["draftId"] = id });

            Assert.True(result.Success);
            Assert.Equal(new[] { "carl@example.com", "dora@example.com" }, outbox.Sent!.Cc);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void An_agent_screen_mail_asked_with_its_body_carries_the_body_up_to_the_limit()
    {
        // The body is ten characters over the limit, so serializing with the body must cut exactly
        // those ten off.
        var mail = new EmailEntity
        {
            Id = "m1", Subject = "Plan", ToRecipients = "me@example.com",
            Body = new EmailBodyEntity { ImapPlainBody = new string('a', AgentScreenToolSupport.BodyCharLimit + 10) },
        };
        Assert.Equal(new string('a', AgentScreenToolSupport.BodyCharLimit), AgentScreenToolSupport.Serialize(mail, includeBody: true)["body"]);
        // Without includeBody the key is missing entirely, not present and empty.
        Assert.False(AgentScreenToolSupport.Serialize(mail, includeBody: false).ContainsKey("body"));
    }

    // ── document export ──

    [Fact]
    public async Task Document_export_picks_the_format_from_the_path_and_writes_a_readable_docx()
    {
        // Format detection ignores the extension's case, and an unknown extension falls back to
        // Markdown.
        Assert.Equal(WorkflowDocumentExportFormat.Pdf, DocumentExportTool.DetectFormat("/tmp/r.PDF"));
        Assert.Equal(WorkflowDocumentExportFormat.Markdown, DocumentExportTool.DetectFormat("/tmp/r.unknown"));
        // Changing the format replaces the existing extension rather than appending a second one.
        Assert.Equal("/tmp/r.docx", DocumentExportTool.ApplyFormatExtension("/tmp/r.md", WorkflowDocumentExportFormat.Docx));
        // PDF export needs a font source and is reported unsupported without one; DOCX needs none.
        Assert.False(DocumentExportTool.IsFormatSupported(WorkflowDocumentExportFormat.Pdf, hasPdfFontSource: false));
        Assert.True(DocumentExportTool.IsFormatSupported(WorkflowDocumentExportFormat.Docx, hasPdfFontSource: false));

        var dir = Path.Combine(Path.GetTempPath(), "lanrera-p6-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The 'sub' folder does not exist yet, so writing must create it; the source mixes a
            // heading, a bullet, bold markers and an ampersand so each can be checked as rendered
            // rather than copied.
            var path = await DocumentExportTool.WriteFormattedAsync("# Plan\n- **A** & B", Path.Combine(dir, "sub", "r.docx"),
                WorkflowDocumentExportFormat.Docx, "Weekly");
            // A DOCX is a zip archive whose body text lives in word/document.xml.
            using var zip = ZipFile.OpenRead(path);
            using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
            var xml = reader.ReadToEnd();
            Assert.Contains("Weekly", xml);
            // The list marker comes out as a bullet glyph, the '&' is XML-escaped, and the '**'
            // bold markers are consumed rather than written as text.
            Assert.Contains("• ", xml);
            Assert.Contains("&amp; B", xml);
            Assert.DoesNotContain("**", xml);

            // A PDF without a font source is refused rather than written empty.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                DocumentExportTool.WriteFormattedAsync("x", Path.Combine(dir, "r.pdf"), WorkflowDocumentExportFormat.Pdf, "t"));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Serves fonts from one fixed system folder: the two bold faces get the bold file and every
    /// other face gets the regular one.
    /// </summary>
    private sealed class DejaVuFonts : IPdfFontSource
    {
        private const string Dir = "/usr/share/fonts/truetype/dejavu/";
        /// <summary>
        /// Checked before the test body so a machine without these files skips the test instead of
        /// failing on a missing file.
        /// </summary>
        public static bool Available => File.Exists(Dir + "DejaVuSans.ttf") && File.Exists(Dir + "DejaVuSans-Bold.ttf");
        public byte[]? GetFont(PdfFontFace face) => File.ReadAllBytes(Dir + (face is PdfFontFace.TextBold or PdfFontFace.KanjiBold ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf"));
    }

    [Fact]
    public async Task Pdf_export_renders_through_MigraDocCore()
    {
        if (!DejaVuFonts.Available) Assert.Skip("no DejaVu fonts on this machine");
        var path = Path.Combine(Path.GetTempPath(), "lanrera-p6-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            // The source has a heading, inline bold, a blank line and a pipe table, so each block
            // kind goes through the PDF renderer.
            var written = await DocumentExportTool.WriteFormattedAsync("# Title\nBody **bold** text\n\n| a | b |\n|---|---|\n| 1 | 2 |",
                path, WorkflowDocumentExportFormat.Pdf, "Report", pdfFonts: new DejaVuFonts());
            var bytes = await File.ReadAllBytesAsync(written);
            // Only the '%PDF' header is checked, which confirms a PDF was produced without parsing
            // its content.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
        }
        finally
        {
            File.Delete(path);
        }
    }

    // ── tool rules ──

    [Fact]
    public async Task Tools_declare_their_permission_and_check_arguments_before_any_service()
    {
        // Built with null services because the permission level is a fixed property that needs no
        // service to read.
        Assert.Equal(McpToolPermissionLevel.Write, new ArchiveEmailsTool(null!).PermissionLevel);
        Assert.Equal(McpToolPermissionLevel.Destructive, new MCPWriteFileTool(null!).PermissionLevel);
        Assert.Equal(McpToolPermissionLevel.ReadOnly, new MCPReadFileTool(null!).PermissionLevel);

        // The null services show that argument checks run first: reaching a service would throw
        // instead of returning this error.
        var badType = await new MCPChangeSheetColumnTypeTool(null!, null!).ExecuteAsync(new Dictionary<string, object>
        {
            ["workflow_id"] = "w", ["sheet_id"] = "s", ["column"] = "c", ["type"] = "money",
        });
        Assert.False(badType.Success);
        Assert.StartsWith("Unknown type: money", badType.Error);

        // A list whose only id is whitespace counts as no ids at all.
        var noIds = await new ArchiveEmailsTool(null!).ExecuteAsync(new Dictionary<string, object> { ["emailIds"] = new List<object> { " " } });
        Assert.Equal("emailIds is required", noIds.Error);

        // 501 rows is one over the 500 cap, so the batch must be rejected before any store is
        // touched.
        var tooMany = await new MCPBulkAddSheetRowsTool(null!, null!).ExecuteAsync(new Dictionary<string, object>
        {
            ["workflow_id"] = "w", ["sheet_id"] = "s",
            ["rows"] = Enumerable.Range(0, 501).Select(i => (object)new Dictionary<string, object> { ["n"] = i }).ToList(),
        });
        Assert.False(tooMany.Success);
        Assert.Contains("at most 500", tooMany.Error);
    }

    [Fact]
    public void Confirm_card_target_is_the_first_identifying_argument()
    {
        // Although 'to' comes first in the dictionary, workflow_id is returned, so a key priority
        // decides rather than insertion order; the chosen value is trimmed.
        Assert.Equal("wf-1", McpClient.ConfirmTargetForCard(new Dictionary<string, object?> { ["to"] = "x@y", ["workflow_id"] = " wf-1 " }));
        // A list value is joined with commas and no spaces.
        Assert.Equal("a,b", McpClient.ConfirmTargetForCard(new Dictionary<string, object?> { ["emailIds"] = new List<object> { "a", "b" } }));
        // An empty 'to' and a key that identifies nothing both give null, so the card shows no
        // target.
        Assert.Null(McpClient.ConfirmTargetForCard(new Dictionary<string, object?> { ["note"] = "hello", ["to"] = "" }));
    }

    [Fact]
    public void Web_fetch_failures_are_described_for_the_agent()
    {
        // Failures that carry a status code are described starting with 'HTTP' and the numeric
        // code.
        Assert.StartsWith("HTTP 404", WebCrawlFetchError.DescribeForLlm(new HttpRequestException("x", null, HttpStatusCode.NotFound)));
        Assert.StartsWith("HTTP 503", WebCrawlFetchError.DescribeForLlm(new HttpRequestException("x", null, HttpStatusCode.ServiceUnavailable)));
        // A cancelled task and a request wrapping a TimeoutException are both reported as
        // timeouts, so the inner exception is inspected as well.
        Assert.Contains("timed out", WebCrawlFetchError.DescribeForLlm(new TaskCanceledException()));
        Assert.Contains("timed out", WebCrawlFetchError.DescribeForLlm(new HttpRequestException("wrap", new TimeoutException())));
    }

    // ── executor rules ──

    [Fact]
    public void Data_sheet_read_scope_falls_back_to_all_rows_when_incomplete()
    {
        // Resolves only the one placeholder used here, which is enough to show the filter value
        // passes through the resolver.
        Func<string, string> resolve = s => s.Replace("{{name}}", "Kim");
        // The column name is trimmed and the value resolved, giving a Filtered scope on Name equal
        // to Kim.
        var filtered = DataSheetReadScopeTool.Scope(DataSheetReadScope.Filtered, " Name ", "{{name}}", null, resolve);
        Assert.Equal(SheetReadTool.Scope.Filtered("Name", "Kim"), filtered);
        // A blank column leaves the filter incomplete, so the scope falls back to All.
        Assert.Equal(SheetReadTool.Scope.All, DataSheetReadScopeTool.Scope(DataSheetReadScope.Filtered, "  ", "x", null, resolve));
        Assert.Equal(SheetReadTool.Scope.Latest(3), DataSheetReadScopeTool.Scope(DataSheetReadScope.Latest, null, null, 3, resolve));
        // A count of 3 gives Latest(3), but a count of zero is incomplete and falls back to All.
        Assert.Equal(SheetReadTool.Scope.All, DataSheetReadScopeTool.Scope(DataSheetReadScope.Latest, null, null, 0, resolve));
    }

    [Fact]
    public void Mail_date_between_matches_a_mail_inside_the_range_only()
    {
        var mail = new EmailEntitySnapshot { Id = "m1", Timestamp = new DateTime(2026, 3, 15, 10, 0, 0, DateTimeKind.Utc) };
        // Builds a between rule whose value holds two instants separated by ' ~ '.
        FilterRule Between(string range) => new() { Field = FilterField.MailDate, Condition = FilterCondition.Between, Value = range };
        // The mail's timestamp lies inside the first range and outside the second.
        Assert.True(FilterRuleTool.EvaluateRule(Between("2026-03-01T00:00:00Z ~ 2026-03-31T00:00:00Z"), mail));
        Assert.False(FilterRuleTool.EvaluateRule(Between("2026-04-01T00:00:00Z ~ 2026-04-30T00:00:00Z"), mail));
    }

    [Fact]
    public void Free_slot_search_moves_a_slot_that_would_run_past_the_workday_to_the_next_morning()
    {
        // Finds a Monday 7 to 13 days ahead so the window is in the future whatever today is: on a
        // Wednesday (3), (1 - 3 + 7) % 7 = 5, so Monday is 12 days away.
        var today = DateTime.Today;
        var monday = today.AddDays(7 + ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7);
        // One busy block covers 9:00 to 17:45 on that Monday, so a 60-minute slot starting at
        // 17:45 would run past the workday, and the expected answer is 9:00 to 10:00 the next day.
        var busy = new[] { new BusyInterval(monday.AddHours(9), monday.AddHours(17).AddMinutes(45), false, null, "Review", Array.Empty<string>()) };
        var slot = TimeSlotTool.FirstFreeSlot(busy, 60, monday, monday.AddDays(2));
        Assert.Equal(new FreeSlot(monday.AddDays(1).AddHours(9), monday.AddDays(1).AddHours(10)), slot);
    }

    [Fact]
    public void Linked_xlsx_sheet_reads_each_cell_into_its_row_and_column_without_phonetic_guides()
    {
        // Namespace declaration shared by both hand-written workbook parts.
        const string Ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        var path = Path.Combine(Path.GetTempPath(), "lanrera-p6-" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            // Writes a minimal workbook by hand, with only a shared-strings part and one sheet, so
            // the reader is tested on the raw XML.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void Entry(string name, string xml)
                {
                    using var w = new StreamWriter(zip.CreateEntry(name).Open());
                    w.Write(xml);
                }
                // The shared string has a phonetic run after its text; the reader must return only
                // the main text.
                Entry("xl/sharedStrings.xml", $"<sst {Ns}><si><t>氏名</t><rPh sb=\"0\" eb=\"2\"><t>シメイ</t></rPh></si></sst>");
                // Row 1's cells have no 'r' attribute, so their columns come from position; row 2
                // is absent, and row 3 uses explicit A3 and B3 references with an inline string
                // and a number.
                Entry("xl/worksheets/sheet1.xml", $"<worksheet {Ns}><sheetData>"
                    + "<row r=\"1\"><c t=\"s\"><v>0</v></c><c t=\"inlineStr\"><is><t>City</t></is></c></row>"
                    + "<row r=\"3\"><c r=\"A3\" t=\"inlineStr\"><is><t>Kim</t></is></c><c r=\"B3\"><v>42</v></c></row>"
                    + "</sheetData></worksheet>");
            }
            var grid = XlsxHelper.ReadGrid(path);
            Assert.Equal(new[] { "氏名", "City" }, grid[0]);
            // The missing row 2 still gets an empty entry, so grid index n always holds sheet row
            // n + 1.
            Assert.Empty(grid[1]);
            Assert.Equal(new[] { "Kim", "42" }, grid[2]);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Web_crawl_aggregate_is_partial_when_some_pages_failed()
    {
        var agg = new NodeAggregate();
        // Two of three pages fetched makes the result partial with the reason fetch_failed; no
        // successes at all makes it failed.
        WebCrawlAggregateTool.Apply(ref agg, success: 2, fail: 1, total: 3);
        Assert.Equal(NodeAggregate.Outcome.Partial, agg.Result);
        Assert.Equal("fetch_failed", agg.Reason);

        var none = new NodeAggregate();
        WebCrawlAggregateTool.Apply(ref none, success: 0, fail: 2, total: 2);
        Assert.Equal(NodeAggregate.Outcome.Failed, none.Result);
    }

    [Fact]
    public void Legacy_word_extractor_reports_a_non_doc_file_as_failed()
    {
        // 600 bytes of plain text are not a legacy Word file, so extraction reports failure with
        // no text instead of throwing.
        var result = LegacyWordTextExtractor.Extract(Encoding.UTF8.GetBytes(new string('x', 600)));
        Assert.Equal(McpExtractResult.Kind.Failed, result.Status);
        Assert.Null(result.Text);
    }

    // ── agent loop ──

    private sealed class ScriptedServer(Func<JsonElement, string> reply) : HttpMessageHandler
    {
        /// <summary>
        /// Every request body is kept, so a test can check what the client sent on each turn.
        /// </summary>
        public List<JsonElement> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            using var doc = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
            // Cloned so the element outlives the JsonDocument that is disposed when this method
            // returns.
            var body = doc.RootElement.Clone();
            Requests.Add(body);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply(body), Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Hands out a new client over the shared handler without disposing it, so every client the
    /// code under test creates reaches the same scripted server.
    /// </summary>
    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false) { BaseAddress = new Uri("http://agent.test/") };
    }

    /// <summary>
    /// A tool with one required string parameter that counts its runs and echoes x back; its
    /// permission level is chosen per test.
    /// </summary>
    private sealed class EchoTool(McpToolPermissionLevel level) : McpToolBase
    {
        public int Runs;
        public override string Name => "echo_tool";
        public override string Description => "echo";
        public override McpToolPermissionLevel PermissionLevel => level;
        public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
        {
            ["x"] = new(McpParamType.String, "value", true),
        };
        public override Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
        {
            Runs++;
            return Task.FromResult(McpToolResult.Ok(new Dictionary<string, object?> { ["echo"] = McpParams.String(p, "x") }));
        }
    }

    /// <summary>
    /// Builds an McpClient over the echo tool and the scripted server, with the remaining
    /// dependencies given empty or no-op values.
    /// </summary>
    private static (McpClient Client, ScriptedServer Server) Agent(EchoTool tool)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "lanrera-p6-" + Guid.NewGuid().ToString("N"));
        // The reply depends only on whether any message has the role 'tool', so the conversation
        // ends after exactly one tool round.
        var server = new ScriptedServer(body =>
        {
            // First turn: the model calls the tool. Once a tool result is in the history, it answers.
            var hasToolResult = body.GetProperty("messages").EnumerateArray().Any(m => m.GetProperty("role").GetString() == "tool");
            return hasToolResult
                ? "{\"message\":{\"content\":\"done\"},\"model\":\"m1\"}"
                : "{\"message\":{\"content\":\"\",\"tool_calls\":[{\"id\":\"c1\",\"function\":{\"name\":\"echo_tool\",\"arguments\":\"{\\\"x\\\":\\\"hi\\\"}\"}}]}}";
        });
        var registry = new McpToolRegistry();
        registry.Register(tool);
        // The audit log and the approval memory write under their own temp folder.
        var client = new McpClient(new ApiClient(new Factory(server)), registry, new McpToolUsageMetrics(), new McpToolAuditLog(tmp),
            new ConversationTrimmer(), () => null, new McpAgentGraphState(), null, new McpAgentScreenState(),
            _ => Task.FromResult<IReadOnlyList<WorkflowDefinition>>(Array.Empty<WorkflowDefinition>()),
            _ => false, () => false, () => Array.Empty<string>(),
            new AgentApprovalMemory(null, () => string.Empty, name => Path.Combine(tmp, name)));
        return (client, server);
    }

    [Fact]
    public async Task Agent_runs_the_called_tool_and_sends_its_result_back_until_the_model_answers()
    {
        var tool = new EchoTool(McpToolPermissionLevel.ReadOnly);
        var (client, server) = Agent(tool);
        byte[]? history = null;
        // Captures the serialized conversation history the client reports for the session.
        client.OnSessionSnapshot = (_, h, _) => history = h;
        client.ConversationId = "conv-1";
        var events = new List<McpStreamEvent>();

        // One call drives both turns: the model's tool call, then its final answer.
        await client.SendMessageAsync("say hi", "agent", events.Add, CancellationToken.None);

        Assert.Equal(1, tool.Runs);
        // Exactly two requests are made: the first offers the tool, the second carries its result.
        Assert.Equal(2, server.Requests.Count);
        Assert.Equal("conv-1", server.Requests[0].GetProperty("conversation_id").GetString());
        Assert.Contains(server.Requests[0].GetProperty("tools").EnumerateArray(), t => t.ToString().Contains("echo_tool"));
        var toolMessage = server.Requests[1].GetProperty("messages").EnumerateArray().Single(m => m.GetProperty("role").GetString() == "tool");
        // The tool message must answer the call id the model gave.
        Assert.Equal("c1", toolMessage.GetProperty("tool_call_id").GetString());
        Assert.Contains("hi", toolMessage.GetProperty("content").GetString());

        // The last event must be Completed, carrying the final text, the model name and one
        // successful tool call.
        var completed = Assert.IsType<McpStreamEvent.Completed>(events.Last());
        Assert.Equal("done", completed.Text);
        Assert.Equal("m1", completed.Model);
        Assert.True(Assert.Single(completed.ToolCalls).Success);
        Assert.NotNull(history);
        Assert.Contains("say hi", Encoding.UTF8.GetString(history!));
    }

    [Fact]
    public async Task Agent_asks_before_a_destructive_tool_and_a_no_keeps_it_from_running()
    {
        var tool = new EchoTool(McpToolPermissionLevel.Destructive);
        var (client, _) = Agent(tool);
        var events = new List<McpStreamEvent>();

        // The callback answers the confirm prompt while the send is still running.
        await client.SendMessageAsync("do it", "agent", ev =>
        {
            events.Add(ev);
            if (ev is McpStreamEvent.AskUserRequired ask)
            {
                Assert.Equal(McpAskUserType.Confirm, ask.Request.Type);
                // Declining here must keep the destructive tool from running.
                client.RespondToAskUser("__confirm__:no");
            }
        }, CancellationToken.None);

        Assert.Equal(0, tool.Runs);
        // The refusal still yields one completed tool-call event, marked unsuccessful and
        // unconfirmed, and the turn still completes.
        var display = events.OfType<McpStreamEvent.ToolCallCompleted>().Single().Display;
        Assert.False(display.Success);
        Assert.False(display.Confirmed);
        Assert.IsType<McpStreamEvent.Completed>(events.Last());
    }

    // ── attachment executor ──

    private sealed class TwoFiles : IWorkflowAttachmentSource
    {
        /// <summary>
        /// Returns a PDF and a PNG for any mail, so the extension filter has one file to keep and
        /// one to drop.
        /// </summary>
        public Task<IReadOnlyList<(string FileName, byte[] Bytes)>> FetchAttachmentsAsync(EmailEntitySnapshot email, bool includeInline, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<(string, byte[])>>(new[] { ("invoice.pdf", new byte[100]), ("photo.png", new byte[50]) });
    }

    [Fact]
    public async Task Attachment_node_saves_the_filtered_files_and_hands_them_on()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanrera-p6-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Saves into a custom folder with no per-mail subfolder and keeps only pdf files.
            var node = new WorkflowNode(WorkflowNodeType.ActionAttachment)
            {
                Config = new WorkflowNodeConfig
                {
                    AttachmentSaveDir = FileSearchDir.Custom, AttachmentCustomPath = dir,
                    AttachmentAutoFolder = AttachmentFolderRule.Flat, AttachmentExtFilter = ["pdf"],
                },
            };
            var context = new WorkflowExecutionContext("run-1", new WorkflowDefinition { Name = "t", Nodes = [node] },
                new EmailEntitySnapshot { Id = "m1", Subject = "Invoice", Email = "a@example.com" });

            // Nothing is passed as the first dependency; the attachment source alone supplies the
            // files.
            await new AttachmentExecutor(null, new TwoFiles()).ExecuteAsync(node, context);

            // Saved files are handed to later nodes through the context under this key, as
            // dictionaries with a 'path' entry.
            var saved = Assert.IsAssignableFrom<IReadOnlyList<Dictionary<string, string>>>(context.Retrieve("attachment_saved_files"));
            var path = Assert.Single(saved)["path"];
            Assert.Equal("invoice.pdf", Path.GetFileName(path));
            Assert.True(File.Exists(path));
            // WroteUnchanged is true right after saving and false once the file's content has
            // changed.
            Assert.True(AttachmentExecutor.WroteUnchanged(path));
            File.AppendAllText(path, "changed");
            Assert.False(AttachmentExecutor.WroteUnchanged(path));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
