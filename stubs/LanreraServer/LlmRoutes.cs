// Stand-in for the Lanrera server's language-model routes (/llm/v1/agent/chat, /llm/v1/agent/summarize_context,
// /llm/v1/workflow/action, /llm/v1/workflow/web_search). There is no model here: each answer is worked out plainly
// from the request itself (its first sentences and key lines, keyword matches between a condition and a mail, the
// tools the request offers) and sent in the JSON shape the client reads. The agent chat streams its answer to the
// user's socket (agent_stream partial_text) before it returns it. Not the real server.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanreraServer;

public static class LlmRoutes
{
    internal const string Model = "lanrera-stand-in";

    public static void Map(WebApplication app)
    {
        app.MapPost("/llm/v1/agent/chat", (HttpContext ctx) => Respond(ctx, AgentChatAsync(ctx)));
        app.MapPost("/llm/v1/agent/summarize_context", (HttpContext ctx) => Signed(ctx, body =>
        {
            var texts = Array(body, "messages").Select(m => $"{Str(m, "role")}: {Str(m, "content")}");
            return Results.Json(new { summary = string.Join("\n", texts.Select(t => Plain.Clip(Plain.FirstSentence(t), 160))), model = Model, usage = Usage(body) });
        }));
        app.MapPost("/llm/v1/workflow/action", (HttpContext ctx) => Signed(ctx, body =>
            Results.Json(new { content = WorkflowAction(Str(body, "action"), Str(body, "message"), Str(body, "extra_system_prompt")), model = Model, finish_reason = "stop", usage = Usage(body) })));
        app.MapPost("/llm/v1/workflow/web_search", (HttpContext ctx) => Signed(ctx, body =>
        {
            // No web here: the "document" says what was asked and that nothing was fetched; no sources.
            var query = Str(body, "query").Trim();
            var terms = Plain.Keywords(query, 8);
            return Results.Json(new
            {
                document = $"Search: {query}\nKey terms: {string.Join(", ", terms)}\nNo web pages could be fetched by this stand-in server.",
                sources = System.Array.Empty<object>(),
                queries = new[] { query },
                actions = new[] { new { type = "search", query } },
                finish_reason = "stop",
            });
        }));
    }

    /// <summary>
    /// Answers a signed-in user's JSON request with what <paramref name="answer"/> makes of its body; 401 without a
    /// session, 400 on a body that is not JSON. (The handlers are request delegates, so they write the result.)
    /// </summary>
    internal static Task Signed(HttpContext ctx, Func<JsonObject, IResult> answer) => Respond(ctx, SignedAsync(ctx, answer));

    internal static async Task Respond(HttpContext ctx, Task<IResult> result) => await (await result).ExecuteAsync(ctx);

    private static async Task<IResult> SignedAsync(HttpContext ctx, Func<JsonObject, IResult> answer)
    {
        if (StubStore.UserOf(ctx) is null) return Results.Json(new { detail = "not signed in" }, statusCode: 401);
        try
        {
            if (await JsonNode.ParseAsync(ctx.Request.Body) is JsonObject body) return answer(body);
        }
        catch (JsonException) { }
        return Results.Json(new { detail = "body must be a JSON object" }, statusCode: 400);
    }

    // ── agent chat ──────────────────────────────────────────────────────────────

    private static async Task<IResult> AgentChatAsync(HttpContext ctx)
    {
        var user = StubStore.UserOf(ctx);
        if (user is null) return Results.Json(new { detail = "not signed in" }, statusCode: 401);
        JsonObject body;
        try { body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? throw new JsonException(); }
        catch (JsonException) { return Results.Json(new { detail = "body must be a JSON object" }, statusCode: 400); }

        var conversation = Str(body, "conversation_id");
        var messages = Array(body, "messages").ToList();
        var last = messages.LastOrDefault();
        var tools = Array(body, "tools").Select(t => t["function"] as JsonObject).OfType<JsonObject>().ToList();

        // The user's last words may call one of the offered tools: answer the call, the client runs it.
        if (last is not null && Str(last, "role") == "user" && PickTool(Str(last, "content"), tools) is { } call)
        {
            return Results.Json(new
            {
                conversation_id = conversation,
                model = Model,
                message = new { role = "assistant", content = "", tool_calls = new[] { call } },
                usage = Usage(body),
            });
        }

        var text = AgentAnswer(messages);
        var sequence = 0;
        foreach (var chunk in Regex.Split(text, @"(?<=\s)"))
        {
            if (chunk.Length == 0) continue;
            await SocketRoutes.SendAsync(user.Id, new
            {
                type = "agent_stream",
                payload = new { @event = "partial_text", conversation_id = conversation, text = chunk, turn = messages.Count.ToString(), sequence = ++sequence },
            });
        }
        return Results.Json(new { conversation_id = conversation, model = Model, message = new { role = "assistant", content = text }, usage = Usage(body) });
    }

    /// <summary>
    /// The offered tool whose name the user's words name (every word of the name, plural or not), with each
    /// required parameter filled from the words (a quoted phrase, an address, a number); null when none fits.
    /// </summary>
    internal static object? PickTool(string userText, IReadOnlyList<JsonObject> tools)
    {
        var words = Plain.Words(userText).Select(Plain.Stem).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var picked = tools
            .Select(f => (Function: f, Name: Str(f, "name"), Parts: Str(f, "name").Split('_', StringSplitOptions.RemoveEmptyEntries)))
            .Where(t => t.Parts.Length > 0 && t.Name != "ask_user" && t.Parts.All(p => words.Contains(Plain.Stem(p))))
            .OrderByDescending(t => t.Parts.Length)
            .FirstOrDefault();
        if (picked.Function is null) return null;

        var args = new JsonObject();
        var parameters = picked.Function["parameters"] as JsonObject;
        var properties = parameters?["properties"] as JsonObject;
        var quoted = Regex.Matches(userText, "[\"“']([^\"”']+)[\"”']").Select(m => m.Groups[1].Value).ToList();
        var address = Regex.Match(userText, @"[\w.+-]+@[\w.-]+\.?\w*").Value;
        var number = Regex.Match(userText, @"\b\d+\b").Value;
        foreach (var required in (parameters?["required"] as JsonArray ?? []).Select(r => r?.GetValue<string>() ?? ""))
        {
            var type = (properties?[required] as JsonObject)?["type"]?.GetValue<string>();
            JsonNode? value = type switch
            {
                "integer" when number.Length > 0 => int.Parse(number),
                "boolean" => true,
                "array" when (address.Length > 0 ? address : quoted.FirstOrDefault()) is { } one => new JsonArray(one),
                "string" when (required.Contains("email", StringComparison.OrdinalIgnoreCase) || required is "to") && address.Length > 0 => address,
                "string" when quoted.Count > 0 => quoted[0],
                _ => null,
            };
            if (value is null) return null;
            args[required] = value;
        }
        return new
        {
            id = "call_" + Guid.NewGuid().ToString("N")[..12],
            type = "function",
            function = new { name = picked.Name, arguments = args.ToJsonString() },
        };
    }

    /// <summary>The answer: after a tool ran, what it gave back; else a reply to the user's last words.</summary>
    internal static string AgentAnswer(IReadOnlyList<JsonObject> messages)
    {
        var last = messages.LastOrDefault();
        if (last is not null && Str(last, "role") == "tool")
        {
            var result = Plain.ToolResultText(Str(last, "content"));
            return $"{Str(last, "name")} finished. {(result.Length > 0 ? "It returned: " + Plain.Clip(result, 400) : "It returned nothing.")}";
        }
        var userText = messages.LastOrDefault(m => Str(m, "role") == "user") is { } u ? Str(u, "content") : "";
        var system = messages.FirstOrDefault(m => Str(m, "role") == "system") is { } s ? Str(s, "content") : "";
        var action = Regex.Match(system, @"^action:\s*(\S+)").Groups[1].Value;
        if (action.Length > 0) return WorkflowAction(action, userText, system);
        var keys = Plain.Keywords(userText, 5);
        return keys.Count == 0
            ? "I did not find anything to act on in your message."
            : $"You asked: \"{Plain.Clip(Plain.FirstSentence(userText), 200)}\". The key points are {string.Join(", ", keys)}. No tool matched that request, so I have answered from your message alone.";
    }

    // ── workflow actions ────────────────────────────────────────────────────────

    /// <summary>The text a workflow action answers, computed from its message and extra system prompt.</summary>
    internal static string WorkflowAction(string action, string message, string extra)
    {
        var mail = Plain.Fenced(message);
        var mailText = string.Join("\n", new[] { "email_subject", "email_sender", "email_body" }.Select(t => mail.GetValueOrDefault(t, "")));
        var task = Plain.Section(message, "[Task]", "[Condition judgment request]", "[User instruction]", "[Rework instruction]",
            "[Data extraction request]") ?? Plain.FirstSentence(message);

        if (action == "judgment" || message.Contains("\"YES\""))
        {
            var yesNo = message.Contains("\"YES\"");
            var haystack = yesNo ? string.Join("\n", mail.Values) : mailText;
            List<string> terms = yesNo ? [] : Plain.Keywords(task, 6);
            var found = terms.Where(t => haystack.Contains(t, StringComparison.OrdinalIgnoreCase)).ToList();
            var met = yesNo ? Plain.Words(haystack).Count() >= 3 : terms.Count > 0 && found.Count * 2 >= terms.Count;
            var word = yesNo ? (met ? "YES" : "NO") : (met ? "참" : "거짓");
            return $"{word}\n{(yesNo ? $"{Plain.Words(haystack).Count()} words of content" : $"Condition words found in the mail: {found.Count}/{terms.Count} ({string.Join(", ", found)})")}";
        }
        if (mail.TryGetValue("sender_sheet", out var sheet) && extra.Contains("\"orgs\""))
            return OrgsAnswer(sheet);
        if (action == "reply_template" && Regex.Match(message, @"## Sent email 1\n(.*?)(?=\n\n## Sent email|\z)", RegexOptions.Singleline) is { Success: true } sample)
            return ReplyTemplate(sample.Groups[1].Value, Plain.Section(message, "[User instruction]"));
        if (message.Contains("JSON object with these keys", StringComparison.OrdinalIgnoreCase))
            return JsonAnswer(message, mail);
        if (action == "recipient_suggestion")
        {
            // Names the instruction gives after "to"/"for" (or a Korean particle), one a line.
            return string.Join("\n", Regex.Matches(task, @"(?:\b(?:to|for|cc)\s+)(\p{Lu}[\p{L}'-]+(?:\s\p{Lu}[\p{L}'-]+)?)|(\p{L}+?)(?:에게|한테|께)")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Distinct());
        }
        // A title or subject "within N characters": the first sentence of what it is about, cut to N.
        if (Regex.Match(message, @"(?i)within\s+(\d+)\s+characters") is { Success: true } limit && Regex.IsMatch(message, @"\b(title|subject)\b"))
        {
            var about = Plain.FirstSentence(Plain.Section(message, "[User message]", "[Composed reply]", "[Original email info]") ?? task).TrimEnd('.', '?', '!');
            return about[..Math.Min(about.Length, int.Parse(limit.Groups[1].Value))].Trim();
        }
        if (action is "watermark_suggest" || message.Contains("watermark"))
            return "Processed automatically" + (Plain.Section(message, "Purpose/request:") is { } p ? " — " + Plain.Clip(p, 40) : "");
        if (action is "compose" or "ai_draft" or "document_compose" or "mail_body_rework" or "reply_draft")
        {
            if (extra.Contains("data extraction", StringComparison.OrdinalIgnoreCase))
                return string.Join("\n", Plain.KeyLines(task, 8));
            var sender = Regex.Match(mail.GetValueOrDefault("email_sender", Plain.Section(message, "From:") ?? ""), @"^[^<]+").Value.Trim();
            var source = mail.GetValueOrDefault("email_body") ?? Plain.Section(message, "Body:") ?? "";
            var paragraphs = new List<string> { sender.Length > 0 ? $"Hello {sender}," : "Hello," };
            paragraphs.AddRange(Plain.Sentences(task).Take(3));
            if (Plain.KeyLines(source, 2) is { Count: > 0 } points)
                paragraphs.Add("About your message: " + string.Join(" ", points));
            paragraphs.Add("Best regards");
            return string.Concat(paragraphs.Select(p => $"<p>{System.Net.WebUtility.HtmlEncode(p)}</p>"));
        }
        // Anything else: the key lines of what was sent.
        var lines = Plain.KeyLines(mailText.Trim().Length > 0 ? mailText : message, 4);
        return lines.Count == 0 ? Plain.Clip(message.Trim(), 200) : string.Join("\n", lines);
    }

    /// <summary>
    /// The JSON object a prompt asks for ("key" (type ...) ...), filled from the fenced mail: text keys get its key
    /// lines, reply/action lists its questions and requests, schedules the dates it names; other keys stay empty.
    /// </summary>
    internal static string JsonAnswer(string message, IReadOnlyDictionary<string, string> mail)
    {
        var body = mail.GetValueOrDefault("email_body") ?? message;
        var subject = mail.GetValueOrDefault("email_subject") ?? "";
        var answer = new JsonObject();
        foreach (Match m in Regex.Matches(message, @"""(\w+)""\s*\((string|ISO date|array of strings|array of \{|array|\{)"))
        {
            var key = m.Groups[1].Value;
            var sentences = Plain.Sentences(body);
            answer[key] = m.Groups[2].Value switch
            {
                "string" => string.Join(" ", Plain.KeyLines(body, 3)),
                "ISO date" => Regex.Match(body, @"\b\d{4}-\d{2}-\d{2}\b") is { Success: true } d ? d.Value : null,
                "array of strings" when key.Contains("reply") => new JsonArray(sentences.Where(x => x.EndsWith('?')).Select(x => (JsonNode?)x).ToArray()),
                "array of strings" when key.Contains("action") => new JsonArray(sentences
                    .Where(x => Regex.IsMatch(x, @"\b(please|need|must|should|could you|can you)\b", RegexOptions.IgnoreCase)).Select(x => (JsonNode?)x).ToArray()),
                "array of {" when key == "schedules" => new JsonArray(Regex.Matches(body, @"\b\d{4}-\d{2}-\d{2}\b")
                    .Select(d => (JsonNode?)new JsonObject { ["title"] = subject, ["start"] = d.Value }).ToArray()),
                "{" => new JsonObject(),
                _ => new JsonArray(),
            };
        }
        return answer.ToJsonString();
    }

    /// <summary>
    /// A reply template from a sent mail: its greeting with the recipient's name as {{받는사람이름}}, the instruction
    /// (or the mail's point) as a [bracketed] part to fill in, and its own sign-off.
    /// </summary>
    internal static string ReplyTemplate(string sample, string? instruction)
    {
        var lines = sample.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var greeting = lines.Count > 0 && Regex.IsMatch(lines[0], @"^(hi|hello|dear|안녕)", RegexOptions.IgnoreCase)
            ? Regex.Replace(lines[0], @"^(\S+)\s+[^,!]+", "$1 {{받는사람이름}}")
            : "Hello {{받는사람이름}},";
        var closing = lines.Skip(1).TakeLast(2).Where(l => Plain.Words(l).Count() <= 3).ToList();
        var middle = $"[{(instruction is { Length: > 0 } ? instruction : Plain.KeyLines(sample, 1).FirstOrDefault() ?? "main content")}]";
        return string.Join("\n\n", new[] { greeting, middle }.Concat(closing.Count > 0 ? [string.Join("\n", closing)] : ["{{내이름}}"]));
    }

    /// <summary>
    /// The organisations a sender sheet asks for ({"orgs":[{name, refs, why}]}): one per sending domain that has at
    /// least three addresses (the prompt's size rule), named after the domain (or the identity it gives).
    /// </summary>
    internal static string OrgsAnswer(string sheet)
    {
        var orgs = new JsonArray();
        foreach (var sender in (JsonNode.Parse(sheet)?["senders"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var lanes = (sender["lanes"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            if (lanes.Count < 3) continue;
            var domain = Str(sender, "sender");
            var identity = (sender["identity"] as JsonArray)?.FirstOrDefault()?.GetValue<string>();
            var core = domain.Split('.') is { Length: >= 2 } parts ? parts[^2] : domain;
            orgs.Add(new JsonObject
            {
                ["name"] = Plain.Clip(identity ?? (core.Length > 0 ? char.ToUpperInvariant(core[0]) + core[1..] : domain), 20),
                ["refs"] = new JsonArray(lanes.Select(l => (JsonNode?)Str(l, "ref")).ToArray()),
                ["why"] = $"{lanes.Count} addresses writing from {domain}",
            });
        }
        return new JsonObject { ["orgs"] = orgs }.ToJsonString();
    }

    // ── JSON helpers ────────────────────────────────────────────────────────────

    internal static string Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    internal static IEnumerable<JsonObject> Array(JsonObject o, string key) =>
        (o[key] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>Token counts as words in and out, so the client's usage lines have figures.</summary>
    private static object Usage(JsonObject body) => new { prompt_tokens = Plain.Words(body.ToJsonString()).Count(), completion_tokens = 0 };
}

/// <summary>The plain text work the stand-in does in place of a model.</summary>
internal static class Plain
{
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "that", "this", "from", "have", "has", "are", "was", "were", "will", "would", "your",
        "you", "our", "not", "but", "can", "could", "please", "about", "into", "there", "their", "them", "they", "what",
        "when", "which", "who", "how", "all", "any", "its", "been", "also", "more", "some", "than", "then", "just", "only",
        "mail", "email", "hello", "dear", "regards", "thanks", "thank", "best",
    };

    public static IEnumerable<string> Words(string text) =>
        Regex.Matches(text ?? "", @"[\p{L}\p{M}\p{N}][\p{L}\p{M}\p{N}'-]*").Select(m => m.Value);

    public static string Stem(string w)
    {
        w = w.ToLowerInvariant();
        return w.Length > 4 && w.EndsWith("ies") ? w[..^3] + "y" : w.Length > 3 && w.EndsWith('s') && !w.EndsWith("ss") ? w[..^1] : w;
    }

    /// <summary>The most frequent content words, first seen first among equals.</summary>
    public static List<string> Keywords(string text, int max) =>
        Words(text).Where(w => w.Length >= 3 && !Stop.Contains(w) && !w.All(char.IsDigit))
            .GroupBy(w => w.ToLowerInvariant()).OrderByDescending(g => g.Count())
            .Take(max).Select(g => g.First()).ToList();

    public static List<string> Sentences(string text) =>
        Regex.Split(StripHtml(text ?? ""), @"(?<=[.!?。])\s+|\n+")
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    public static string FirstSentence(string text) => Sentences(text).FirstOrDefault() ?? "";

    /// <summary>Sentences that carry something: not a greeting or sign-off, at least three words; in order.</summary>
    public static List<string> KeyLines(string text, int max) =>
        Sentences(text).Where(s => Words(s).Count() >= 3
                && !Regex.IsMatch(s, @"^(hi|hello|dear|best|regards|thanks|thank you|cheers|kind regards)\b", RegexOptions.IgnoreCase)
                && !s.StartsWith('>') && !s.StartsWith('['))
            .Take(max).ToList();

    public static string Clip(string s, int max) => s.Length <= max ? s : s[..max].TrimEnd() + "…";

    public static string StripHtml(string s) =>
        System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(s, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase),
            @"<br\s*/?>|</p>|</div>|</li>", "\n", RegexOptions.IgnoreCase).Replace("\r", "")) is var t ? Regex.Replace(Regex.Replace(t, "<[^>]+>", " "), @"[ \t]+", " ") : s;

    /// <summary>The text fenced in &lt;tag&gt;…&lt;/tag&gt; blocks, by tag.</summary>
    public static Dictionary<string, string> Fenced(string message) =>
        Regex.Matches(message ?? "", @"<(\w+)>\n?(.*?)\n?</\1>", RegexOptions.Singleline)
            .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => g.Last().Groups[2].Value.Trim());

    /// <summary>The text after the first of the headings up to the next blank line or [heading]; null when none is there.</summary>
    public static string? Section(string message, params string[] headings)
    {
        foreach (var h in headings)
        {
            var at = message.IndexOf(h, StringComparison.Ordinal);
            if (at < 0) continue;
            var rest = message[(at + h.Length)..];
            var end = Regex.Match(rest, @"\n\s*\n|\n\[");
            var text = (end.Success ? rest[..end.Index] : rest).Trim();
            if (text.Length > 0) return text;
        }
        return null;
    }

    /// <summary>The readable part of a tool result: its string values, fence tags and JSON punctuation left out.</summary>
    public static string ToolResultText(string content)
    {
        try
        {
            var node = JsonNode.Parse(content);
            var values = new List<string>();
            void Walk(JsonNode? n, string? key)
            {
                switch (n)
                {
                    case JsonObject o: foreach (var (k, v) in o) Walk(v, k); break;
                    case JsonArray a: foreach (var v in a) Walk(v, key); break;
                    case JsonValue v: values.Add(key is null ? v.ToString() : $"{key}: {v}"); break;
                }
            }
            Walk(node, null);
            return Regex.Replace(string.Join("; ", values), @"</?\w+>", "").Trim();
        }
        catch (JsonException)
        {
            return Regex.Replace(content, @"</?\w+>", "").Trim();
        }
    }
}
