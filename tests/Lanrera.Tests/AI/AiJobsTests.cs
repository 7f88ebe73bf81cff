using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;
using LanreraServer;
using Xunit;

namespace Lanrera.Tests.AI;

/// <summary>The AI jobs through the program's own clients against the stand-in server, for a signed-in user who consented.</summary>
public sealed class AiJobsTests : IDisposable
{
    /// <summary>
    /// The hook answers true whatever it is asked, so no test waits on a consent decision; Dispose
    /// sets it back to null so the answer does not carry over to other tests that share the static.
    /// </summary>
    public AiJobsTests() => ConsentManager.DecisionForTests = _ => true;

    public void Dispose() => ConsentManager.DecisionForTests = null;

    private static ApiClient SignedIn(string? token = null) =>
        new(new Factory(LocalServer.Url, token ?? StubStore.NewSession(StubStore.UserByEmail($"ai{Guid.NewGuid():N}"[..10] + "@example.org", "google"))));

    private sealed class Factory(string url, string token) : IHttpClientFactory
    {
        /// <summary>
        /// The client name is ignored and a new HttpClient is built on each call, so every client
        /// the ApiClient asks for reaches the same URL with the same bearer token.
        /// </summary>
        public HttpClient CreateClient(string name)
        {
            var http = new HttpClient { BaseAddress = new Uri(url) };
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return http;
        }
    }

    /// <summary>A tool of the agent's registry that counts the words it is given.</summary>
    private sealed class CountWords : McpToolBase
    {
        public override string Name => "count_words";
        public override string Description => "Counts the words of a text.";
        public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.ReadOnly;
        public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
        {
            ["text"] = new(McpParamType.String, "the text", true),
        };
        /// <summary>
        /// Splitting on single spaces counts spaces plus one: "alpha beta gamma" gives 3, and an
        /// empty text still gives 1.
        /// </summary>
        public override Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p) =>
            Task.FromResult(McpToolResult.Ok(new Dictionary<string, object?> { ["count"] = McpParams.String(p, "text")!.Split(' ').Length }));
    }

    /// <summary>
    /// The registry holds only count_words, so it is the only tool the agent can offer; the audit
    /// log and approval memory get paths under a new temp folder, so calls do not share files.
    /// </summary>
    private static McpClient Agent(ApiClient api)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "lanrera-ai-" + Guid.NewGuid().ToString("N"));
        var registry = new McpToolRegistry();
        registry.Register(new CountWords());
        return new McpClient(api, registry, new McpToolUsageMetrics(), new McpToolAuditLog(tmp),
            new ConversationTrimmer(), () => null, new McpAgentGraphState(), null, new McpAgentScreenState(),
            _ => Task.FromResult<IReadOnlyList<WorkflowDefinition>>(Array.Empty<WorkflowDefinition>()),
            _ => false, () => false, () => Array.Empty<string>(),
            new AgentApprovalMemory(null, () => string.Empty, name => Path.Combine(tmp, name)));
    }

    [Fact]
    public async Task Mail_summary_node_reads_the_summary_questions_and_dates_of_the_mail()
    {
        var mail = new EmailEntitySnapshot
        {
            Id = "m1", Sender = "Ann", Email = "ann@localhost", Subject = "Budget review",
            BodyPlainText = "Hi,\nThe quarterly budget draft is ready for review. We meet on 2026-12-18 to sign it off.\nCould you check the travel costs before then?\nThanks",
        };

        // The mail has one question line and one ISO date, so the report is expected to hold
        // exactly one reply request and one schedule, with a summary that starts at the first
        // content sentence after the greeting.
        var report = await new MailSummaryManager().RunMailSummaryAsync(mail.Id, mail, new WorkflowAiClient(SignedIn()));

        Assert.StartsWith("The quarterly budget draft is ready for review.", report.Summary);
        Assert.Equal("Could you check the travel costs before then?", Assert.Single(report.ReplyRequests).GetString());
        Assert.Equal("2026-12-18", Assert.Single(report.Schedules).Start);
    }

    [Fact]
    public async Task Agent_chat_calls_the_offered_tool_the_message_names_runs_it_and_answers_with_its_result()
    {
        var client = Agent(SignedIn());
        var events = new List<McpStreamEvent>();

        // The first turn names the tool in words and quotes three words, so exactly one completed
        // count_words call must succeed and the final Completed text must carry its result,
        // "count: 3".
        await client.SendMessageAsync("Please count words in \"alpha beta gamma\"", "agent", events.Add, CancellationToken.None);

        var ran = Assert.Single(events.OfType<McpStreamEvent.ToolCallCompleted>()).Display;
        Assert.Equal(("count_words", true), (ran.ToolName, ran.Success));
        var answer = Assert.IsType<McpStreamEvent.Completed>(events.Last());
        Assert.Contains("count: 3", answer.Text);

        events.Clear();
        // The same client then gets a message that names no tool: no tool call may start, and the
        // answer must still mention the message's topic.
        await client.SendMessageAsync("What is on my plate for the launch?", "agent", events.Add, CancellationToken.None);
        Assert.Empty(events.OfType<McpStreamEvent.ToolCallStarted>());
        Assert.Contains("launch", Assert.IsType<McpStreamEvent.Completed>(events.Last()).Text);
    }

    [Fact]
    public async Task Network_canvas_classifies_mails_by_what_they_hold()
    {
        var outcome = await new MailPurposeAiClient(SignedIn()).ClassifyAsync(
        [
            new PurposeAiMail(0, "billing@shop.example", "Shop", "Your invoice for December", ["Payment received, thank you."], false),
            new PurposeAiMail(1, "ben@localhost", "Ben", "Lunch plan", ["Shall we meet at noon?"], false),
        ]);

        Assert.Equal(MailPurpose.Billing, outcome.Labels[0]);
        Assert.Equal(MailPurpose.Conversation, outcome.Labels[1]);
        // Both mails are labelled in one call with no failed call, so the usage reads (1, 0).
        Assert.Equal((1, 0), (outcome.Usage.Calls, outcome.Usage.FailedCalls));
    }

    [Fact]
    public async Task A_server_that_refuses_the_session_ends_the_chat_turn_in_its_error_state()
    {
        var client = Agent(SignedIn("revoked-session"));
        var events = new List<McpStreamEvent>();

        await client.SendMessageAsync("count words in \"a b\"", "agent", events.Add, CancellationToken.None);

        var error = Assert.IsType<McpStreamEvent.Error>(events.Last());
        Assert.Equal(401, error.Exception.HttpStatusCode);
        Assert.Empty(events.OfType<McpStreamEvent.ToolCallStarted>());
    }
}
