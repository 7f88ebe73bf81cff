/*
 * Turns workflow run events (node labels, results, outcomes, outputs, failures, run summaries,
 * graph snapshots and trigger mails) into single log lines, hiding secrets and, unless diagnostic
 * mode is on, replacing content with shapes from LogPrivacy. Most describers call DiagnosticOn per
 * call, so the same input logs raw content only in developer mode. JSON goes through
 * RedactJsonCore, which parses into a JsonNode tree, walks it with Redact (and ShapeKeys when keys
 * are shaped too), and falls back to regex masking when parsing fails. Two process-wide concurrent
 * dictionaries hold state: GraphLogged limits graph logging per workflow, hash and local day, and
 * Visits counts node visits per run until ForgetRun removes that run's keys.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>워크플로 실행 흔적을 로그 한 줄로 만든다 — 비밀값과 내용은 가린다.</summary>
public static class WorkflowRunTrace
{
    /// <summary>한 줄짜리 미리보기 길이.</summary>
    internal const int PreviewChars = 80;

    /// <summary>갈래별 출력 목록의 최대 키 수.</summary>
    internal const int PreviewKeys = 12;

    /// <summary>STRING 값의 절단 길이.</summary>
    internal const int OutputValueChars = 200;

    /// <summary>실행 요약의 거쳐 간 노드 최대 수.</summary>
    internal const int PathNodes = 12;

    /// <summary>자세히 남기는 방문 횟수의 상한.</summary>
    public const int DetailedVisits = 3;

    /// <summary>
    /// Keeps the first 8 characters, e.g. "abcdef123456" becomes "abcdef12"; ids of 8 or fewer
    /// characters pass unchanged. runId must not be null.
    /// </summary>
    public static string RunShort(string runId)
        => runId.Length > 8 ? runId[..8] : runId;

    public static string NodeLabel(WorkflowNode node)
    {
        // Any exception from RawValue falls back to the enum's ToString, so a label is produced
        // either way.
        string kind;
        try { kind = node.NodeType.RawValue(); }
        catch { kind = node.NodeType.ToString(); }
        var id = node.Id ?? string.Empty;
        // The id part is cut to 8 characters after a middle dot, e.g. kind "k" with id
        // "1234567890" gives "k·12345678"; an empty or null id leaves just the kind.
        return id.Length == 0 ? kind : $"{kind}·{(id.Length > 8 ? id[..8] : id)}";
    }

    /// <summary>개발자 모드에서만 노드 이름을 싣는다 — 아니면 <see cref="NodeLabel"/>.</summary>
    public static string NodeLabelDetail(WorkflowNode node)
    {
        // A blank name or diagnostic mode off falls back to the short label, so node names reach
        // logs only in developer mode.
        if (string.IsNullOrWhiteSpace(node.Name) || !DiagnosticOn())
        {
            return NodeLabel(node);
        }

        string kind;
        try { kind = node.NodeType.RawValue(); }
        catch { kind = node.NodeType.ToString(); }
        // The name goes through Clip, so it is also whitespace-collapsed, email-masked and cut to
        // 40 characters.
        return $"{kind}「{Clip(node.Name, 40)}」";
    }

    /// <summary>
    /// Branch shows its output index, Parallel the number of paths, ForEachRow the row count; any
    /// other result subtype logs its type name.
    /// </summary>
    public static string DescribeResult(NodeExecutionResult result)
        => result switch
        {
            NodeExecutionResult.Continue => "다음 노드로",
            NodeExecutionResult.Branch branch => $"갈래 {branch.OutputIndex}",
            NodeExecutionResult.Parallel parallel => $"병렬 {parallel.Paths.Count}갈래",
            NodeExecutionResult.ForEachRow forEach => $"행 {forEach.Rows.Count}개 반복",
            NodeExecutionResult.Suspended => "승인 대기",
            NodeExecutionResult.Stop => "여기서 멈춤",
            _ => result.GetType().Name
        };

    /// <summary>
    /// Passes content: false, so text and markdown values are always shaped here whatever the mode;
    /// a null or field-less outcome gives an empty string.
    /// </summary>
    public static string DescribeOutcome(NodeOutcome? outcome)
        => outcome is null || outcome.Fields.Count == 0
            ? string.Empty
            : string.Join(" · ", outcome.Fields.Select(static f => $"{LastSegment(f.LabelKey)}={ValueText(f.Value, content: false)}"));

    public static string DescribeOutcomeDetail(NodeOutcome? outcome)
    {
        if (outcome is null || outcome.Fields.Count == 0)
        {
            return string.Empty;
        }

        // Read once per call, so every field of this outcome uses the same mode: quoted text via
        // Quote, or a shape.
        var content = DiagnosticOn();
        return string.Join(" · ", outcome.Fields.Select(f => $"{LastSegment(f.LabelKey)}={ValueText(f.Value, content)}"));
    }

    /// <summary>출력 키와 값 미리보기 한 줄.</summary>
    public static string DescribeOutput(IReadOnlyDictionary<string, WorkflowDataValue> output, string label = "출력")
    {
        if (output.Count == 0)
        {
            return $"{label} 없음";
        }

        var content = DiagnosticOn();
        // Keys are sorted ordinally so the same output always gives the same line, and only the
        // first 12 are previewed.
        var shown = output.OrderBy(static kv => kv.Key, StringComparer.Ordinal).Take(PreviewKeys)
            .Select(kv => $"{kv.Key}={ValuePreview(kv.Key, kv.Value, content)}");
        // E.g. 15 keys show 12 pairs followed by " … 3개 더".
        var more = output.Count > PreviewKeys ? $" … {output.Count - PreviewKeys}개 더" : string.Empty;
        return $"{label} {output.Count}개: {string.Join(", ", shown)}{more}";
    }

    /// <summary>실패 한 줄 — 코드와 메시지, 안쪽 예외.</summary>
    public static string DescribeFailure(Exception ex)
    {
        // Plain cancellations read as 취소됨.
        if (ex is OperationCanceledException)
        {
            return "취소됨";
        }

        // Workflow exceptions report their Code; any other exception reports its type name.
        var code = ex is WorkflowExecutionException we ? we.Code.ToString() : ex.GetType().Name;
        var message = Clip(ex.Message, 300);
        // The inner cause is appended only when the outer message does not already contain its
        // text, which avoids repeating the same sentence; the inner message is cut to 200
        // characters.
        var inner = ex.InnerException is { } cause && !ex.Message.Contains(cause.Message, StringComparison.Ordinal)
            ? $" (안쪽: {cause.GetType().Name}: {Clip(cause.Message, OutputValueChars)})"
            : string.Empty;
        return $"{code}: {message}{inner}";
    }

    /// <summary>운영 로그의 단일 토큰 — 최상위 코드에 근본 원인 코드를 붙인다.</summary>
    public static string DescribeFailureForLog(Exception? ex)
    {
        // Null maps to "-" so the log token is never empty.
        if (ex is null)
        {
            return "-";
        }

        if (ex is OperationCanceledException)
        {
            // 사용자의 정지/중단은 에러가 아니라 상태다.
            return "cancelled";
        }

        if (ex is WorkflowExecutionException wex)
        {
            // 노드가 분류한 근본 원인 코드가 있으면 우선, 없으면 안쪽 전송 예외의 코드.
            var cause = !string.IsNullOrEmpty(wex.AiOutcomeCode) ? wex.AiOutcomeCode : TransportCodeOf(wex.InnerException);
            // With a cause the token is Code:cause, without one just the Code.
            return string.IsNullOrEmpty(cause) ? wex.Code.ToString() : $"{wex.Code}:{cause}";
        }

        var inner = ex.InnerException;
        // Other exceptions log the type name with the inner type in parentheses, e.g.
        // "HttpRequestException(SocketException)".
        return inner is null ? ex.GetType().Name : $"{ex.GetType().Name}({inner.GetType().Name})";
    }

    /// <summary>안쪽 예외 사슬에서 메일 전송 예외의 코드를 토큰 꼴로 꺼낸다.</summary>
    private static string? TransportCodeOf(Exception? ex)
    {
        // Checks at most four exceptions (the given one and three inner levels) for the first
        // MailTransportException with a non-empty code.
        for (var depth = 0; ex is not null && depth < 4; ex = ex.InnerException, depth++)
        {
            if (ex is MailTransportException transport)
            {
                var code = transport.Code;
                if (code is { Length: > 0 })
                {
                    // Keeps only lowercase ASCII letters, digits and underscore, up to 32
                    // characters, so the token cannot break the log format; e.g. "smtp.535-Auth"
                    // becomes "smtp535uth".
                    var sb = new System.Text.StringBuilder(Math.Min(code.Length, 32));
                    foreach (var c in code)
                    {
                        if (sb.Length >= 32)
                        {
                            break;
                        }

                        if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_')
                        {
                            sb.Append(c);
                        }
                    }

                    // A code with no surviving characters returns null right away instead of
                    // searching deeper in the chain.
                    return sb.Length == 0 ? null : sb.ToString();
                }
            }
        }

        return null;
    }

    /// <summary>실패 원문을 개발자 모드의 로그에만 남긴다.</summary>
    public static void LogFailureDetail(string tag, Exception? ex, string? runId = null)
    {
        // Does nothing without an exception or outside diagnostic mode.
        if (ex is null || !DiagnosticOn())
        {
            return;
        }

        var run = string.IsNullOrEmpty(runId) ? "-" : RunShort(runId);
        try
        {
            // The failure text has secrets redacted and then emails masked before it is written at
            // Debug level.
            Serilog.Log.Debug("{Tag} 실패 원문 (run {Run}): {Detail}",
                tag, run, MaskEmails(RedactSecretsInText(DescribeFailure(ex))));
        }
        catch (Exception detailEx)
        {
            // Any exception while building the detail is swallowed; only its type name is logged.
            Serilog.Log.Debug("{Tag} 실패 원문을 만들지 못함 (run {Run}) — {Kind}", tag, run, detailEx.GetType().Name);
        }
    }

    /// <summary>실행이 끝났을 때 한 번 — 합계와 거쳐 간 노드.</summary>
    public static string RunSummary(WorkflowExecutionContext context)
    {
        try
        {
            // Whole milliseconds since the run started, truncated by the long cast.
            var elapsed = (long)(DateTime.UtcNow - context.StartedAt).TotalMilliseconds;
            // Entries are sorted by start time so the path reads in execution order; the counts
            // cover every entry, the path only the first 12.
            var entries = context.ExecutionLog.OrderBy(static e => e.StartedAt).ToList();
            var ok = entries.Count(static e => e.Result == NodeExecutionEntry.EntryResult.Success);
            var failed = entries.Count(static e => e.Result == NodeExecutionEntry.EntryResult.Failed);
            var names = NodesById(context.Workflow.Nodes);
            var path = entries.Take(PathNodes).Select(e =>
            {
                // An entry whose node id is not in the workflow shows the raw id, or "-" when it
                // has none.
                var label = e.NodeId is not null && names.TryGetValue(e.NodeId, out var node)
                    ? NodeLabel(node)
                    : e.NodeId ?? "-";
                // Results other than success, failure and skip, such as an entry still running,
                // show "…".
                var mark = e.Result switch
                {
                    NodeExecutionEntry.EntryResult.Success => "✓",
                    NodeExecutionEntry.EntryResult.Failed => "✗",
                    NodeExecutionEntry.EntryResult.Skipped => "–",
                    _ => "…"
                };
                return $"{label} {mark}";
            }).ToList();
            var more = entries.Count > PathNodes ? $" … {entries.Count - PathNodes}개 더" : string.Empty;
            // E.g. 14 entries give 12 labels joined by arrows plus " … 2개 더"; no entries give
            // "없음".
            var pathText = entries.Count == 0 ? "없음" : string.Join(" → ", path) + more;
            return $"{elapsed}ms · 노드 {entries.Count}개(성공 {ok} · 실패 {failed}) · 거쳐 간 노드: {pathText}";
        }
        catch (Exception ex)
        {
            // Summarizing never throws; any failure becomes a placeholder naming the exception
            // type.
            return $"요약 불가({ex.GetType().Name})";
        }
    }

    /// <summary>id → 노드(<c>StringComparer.Ordinal</c>, 처음 나온 것만).</summary>
    internal static Dictionary<string, WorkflowNode> NodesById(IEnumerable<WorkflowNode>? nodes)
    {
        // Ordinal keys; null nodes and null ids are skipped, and for duplicate ids TryAdd keeps
        // the first node.
        var map = new Dictionary<string, WorkflowNode>(StringComparer.Ordinal);
        if (nodes is not null)
        {
            foreach (var node in nodes)
            {
                var id = node?.Id;
                if (id is not null)
                {
                    map.TryAdd(id, node!);
                }
            }
        }

        return map;
    }

    /// <summary>정규화 구성의 지문과 가린 JSON 스냅샷.</summary>
    public static (string Hash, string Json) GraphSnapshot(WorkflowDefinition workflow)
    {
        try
        {
            // The hash is taken from this normalized text before redaction, so the fingerprint
            // follows the real configuration while only the logged JSON is masked.
            var normalized = new WorkflowGraphSerializer().SerializeForComparison(workflow);
            var node = JsonNode.Parse(normalized);
            if (node is not null)
            {
                // Content keys are shaped unless diagnostic mode is on; secrets are masked in both
                // modes.
                Redact(node, shapeContent: !DiagnosticOn(), inContentKey: false);
            }

            // If parsing yields null, the normalized text itself is logged, still passed through
            // email masking.
            var json = node?.ToJsonString(LogJson) ?? normalized;
            return (ShortHash(normalized), MaskEmails(json));
        }
        catch (Exception ex)
        {
            // Serialization failures return "-" as the hash and a short message with the exception
            // type.
            return ("-", $"(구성 직렬화 실패: {ex.GetType().Name}: {Clip(ex.Message, 120)})");
        }
    }

    /// <summary>워크플로·지문마다 하루에 한 번.</summary>
    private static readonly ConcurrentDictionary<string, byte> GraphLogged = new(StringComparer.Ordinal);

    /// <summary>
    /// The key includes the local date, so TryAdd returns true only for the first call per
    /// workflow, hash and day.
    /// </summary>
    public static bool ShouldLogGraph(string workflowId, string hash)
        => GraphLogged.TryAdd($"{workflowId}|{hash}|{DateTime.Now:yyyy-MM-dd}", 0);

    /// <summary>트리거 메일 한 줄 — 식별·출처·규모, 내용은 개발자 모드에서만.</summary>
    public static string MailSnapshot(EmailEntitySnapshot m)
    {
        // Needs either an id or a subject; MailShape is stricter and requires an id.
        if (string.IsNullOrEmpty(m.Id) && string.IsNullOrEmpty(m.Subject))
        {
            return "트리거 메일 없음";
        }

        var content = DiagnosticOn();
        // Counts non-blank pieces split on commas and semicolons, e.g. "a@x, b@y;;" counts 2.
        var recipients = string.IsNullOrWhiteSpace(m.ToRecipients)
            ? 0
            : m.ToRecipients.Split(',', ';').Count(static x => x.Trim().Length > 0);
        var names = m.AttachmentNames ?? Array.Empty<string>();
        // Names are shaped through ShapeFiles; without names only the stored count is shown.
        var attached = names.Count == 0 ? $"{m.AttachmentCount}개" : LogPrivacy.ShapeFiles(names);
        if (content && names.Count > 0)
        {
            // Diagnostic mode also lists up to 10 names, each clipped to 60 characters, with " …"
            // when more exist.
            attached += "[" + string.Join(", ", names.Take(10).Select(n => Clip(n, 60))) + (names.Count > 10 ? " …" : "") + "]";
        }

        // 운영에서는 INBOX만 그대로, 그 밖의 폴더 이름은 형상으로.
        var folder = string.IsNullOrEmpty(m.Inbox)
            ? "-"
            : content || string.Equals(m.Inbox, "INBOX", StringComparison.OrdinalIgnoreCase)
                ? m.Inbox
                : "<" + LogPrivacy.Shape(m.Inbox) + ">";
        // Fields are joined with " · "; subject text and sender name appear only in diagnostic
        // mode, otherwise the subject is a shape.
        return string.Join(" · ",
            $"id={m.Id ?? "-"}",
            $"표식={LogPrivacy.MailTag(m.Id)}",
            $"계정={MaskEmails(m.AccountEmail ?? "-")}",
            $"폴더={folder}({m.FolderRole ?? m.InboxType ?? "-"})",
            $"보낸이={(content ? $"{MaskEmails(m.Email ?? "-")}「{Clip(m.Sender, 40)}」" : MaskEmails(m.Email ?? "-"))}",
            $"받는이 {recipients}명",
            content ? $"제목<{LogPrivacy.Shape(m.Subject)}>「{Clip(m.Subject, 120)}」" : $"제목<{LogPrivacy.Shape(m.Subject)}>",
            $"시각={m.Timestamp?.ToString("o", System.Globalization.CultureInfo.InvariantCulture) ?? "-"}",
            $"보낸메일={m.IsOutgoing.ToString().ToLowerInvariant()} 읽음={m.IsRead.ToString().ToLowerInvariant()} 별표={m.IsFlagged.ToString().ToLowerInvariant()}",
            $"본문 행={(m.HasBodyRow ? "있음" : "없음")} plain {m.BodyPlainText?.Length ?? 0}자 html {m.BodyHtml?.Length ?? 0}자",
            $"첨부 {attached}",
            $"스레드={m.ThreadId} uid={m.Uid}",
            $"rfc={Clip(m.RfcMessageId, PreviewChars)} 답장대상={Clip(m.InReplyToMessageId, PreviewChars)}",
            $"AI요약 {(string.IsNullOrEmpty(m.AiSummary) ? "없음" : $"{m.AiSummary.Length}자")}");
    }

    /// <summary>트리거 메일의 구조화 형상 — 문자열은 가명·형상으로만 싣는다.</summary>
    public static TriggerMailShape? MailShape(EmailEntitySnapshot? m)
    {
        // No mail or no id gives null, so callers get no shape for a missing trigger.
        if (m is null || string.IsNullOrEmpty(m.Id))
        {
            return null;
        }

        var attachmentNames = m.AttachmentNames ?? Array.Empty<string>();
        // The attachment count is the larger of the stored count and the number of names, e.g.
        // count 0 with two names gives 2.
        var count = Math.Max(m.AttachmentCount, attachmentNames.Count);
        var recipients = string.IsNullOrWhiteSpace(m.ToRecipients)
            ? 0
            : m.ToRecipients.Split(',', ';').Count(static x => x.Trim().Length > 0);
        // Body size is the longer of the plain and HTML lengths.
        var bodyChars = Math.Max(m.BodyPlainText?.Length ?? 0, m.BodyHtml?.Length ?? 0);
        // ReceivedAtMinute drops seconds and fractions but keeps the DateTimeKind, e.g. 10:42:37.5
        // becomes 10:42:00. SizeBucket gives "no_body_row" only when there is no body row and no
        // text; e.g. 999 characters give lt1k and 1000 give 1k_10k.
        return new TriggerMailShape(
            IdTag: LogPrivacy.MailTag(m.Id),
            Kind: m.IsSyntheticTrigger ? "schedule" : "mail",
            AccountTag: string.IsNullOrWhiteSpace(m.AccountEmail) ? null : LogPrivacy.Pseudonym(m.AccountEmail),
            FolderRole: RoleWord(m.FolderRole ?? m.InboxType),
            ReceivedAtMinute: m.Timestamp is { } t ? new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, t.Kind) : null,
            SizeBucket: !m.HasBodyRow && bodyChars == 0 ? "no_body_row" : SizeBucket(bodyChars),
            Attachments: count,
            AttachmentKinds: attachmentNames.Count > 0 ? LogPrivacy.ShapeFiles(attachmentNames) : $"{count}개",
            Subject: LogPrivacy.Shape(m.Subject),
            SenderTag: string.IsNullOrWhiteSpace(m.Email) ? null : LogPrivacy.Pseudonym(m.Email),
            ToCount: recipients,
            IsRead: m.IsRead,
            IsFlagged: m.IsFlagged,
            IsOutgoing: m.IsOutgoing,
            HasBodyRow: m.HasBodyRow,
            IsReply: !string.IsNullOrEmpty(m.InReplyToMessageId),
            HasAiSummary: !string.IsNullOrEmpty(m.AiSummary));
    }

    /// <summary>폴더 역할 값 → 표준일 때만 그 단어, 아니면 형상(LogPrivacy.ShapeTagged).</summary>
    private static string? RoleWord(string? role)
    {
        // Blank roles give null rather than a shape.
        if (string.IsNullOrWhiteSpace(role))
        {
            return null;
        }

        var value = role.Trim();
        // Trimmed and matched case-insensitively; known roles come back lowercased, e.g. " Inbox "
        // gives "inbox", and unknown ones become a tagged shape.
        return KnownRoles.Contains(value) ? value.ToLowerInvariant() : LogPrivacy.ShapeTagged(value);
    }

    private static readonly HashSet<string> KnownRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "inbox", "sent", "draft", "drafts", "trash", "spam", "junk", "all_mail",
        "important", "chats", "starred", "archive", "outbox", "custom", "scheduled", "snoozed"
    };

    /// <summary>본문 규모 — 0 / lt1k / 1k_10k / 10k_100k / ge100k.</summary>
    private static string SizeBucket(int chars) => chars switch
    {
        0 => "0",
        < 1_000 => "lt1k",
        < 10_000 => "1k_10k",
        < 100_000 => "10k_100k",
        _ => "ge100k"
    };

    /// <summary>JSON 트리의 문자열 값에서 비밀값을 가리고, <paramref name="shapeContent"/>면 내용 키의 값을 형상으로 바꾼다.</summary>
    /// <param name="inContentKey">true면 이 배열의 문자열 원소를 형상으로 바꾼다.</param>
    /// <param name="strict">토큰·자리표시자가 아닌 값은 키와 상관없이 형상으로 바꾼다.</param>
    private static void Redact(JsonNode? node, bool shapeContent = false, bool inContentKey = false, bool strict = false)
    {
        // Walks the tree recursively and edits it in place; plain numbers, booleans and empty
        // strings are left untouched.
        switch (node)
        {
            case JsonObject obj:
                // {"key":"비밀 이름","value":"..."} — "key"가 비밀 이름이면 "value"도 가린다.
                if (obj.TryGetPropertyValue("key", out var keyNode) && keyNode is JsonValue { } keyValue
                    && keyValue.TryGetValue<string>(out var keyName)
                    && LogPrivacy.IsSecretName(keyName) && obj.ContainsKey("value"))
                {
                    obj["value"] = "***";
                }

                // Keys are copied to a list first because the loop replaces property values on the
                // same object.
                foreach (var property in obj.Select(static p => p.Key).ToList())
                {
                    var child = obj[property];
                    // Only non-empty string values are rewritten here; containers recurse below,
                    // and other values reach Redact with no matching case.
                    if (child is JsonValue { } jv && jv.TryGetValue<string>(out var text) && text.Length > 0)
                    {
                        // Order matters: a secret property name always wins, then content shaping,
                        // then the inline secret scan of the text.
                        if (LogPrivacy.IsSecretName(property))
                        {
                            obj[property] = "***";
                        }
                        else if (shapeContent && Hides(property, text, strict))
                        {
                            obj[property] = ContentShape(text);
                        }
                        else
                        {
                            var masked = RedactSecretsInText(text);
                            // Writes back only when masking changed the text, so unchanged values
                            // keep their node.
                            if (!ReferenceEquals(masked, text) && masked != text)
                            {
                                obj[property] = masked;
                            }
                        }
                    }
                    else if (child is not null)
                    {
                        // Arrays and objects under a content key are marked, so e.g. the strings
                        // of a "keywords" array get shaped.
                        Redact(child, shapeContent, shapeContent && IsContentKey(property), strict);
                    }
                }

                break;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is JsonValue jv && jv.TryGetValue<string>(out var text) && text.Length > 0)
                    {
                        // In strict mode any non-token string is shaped; otherwise only when the
                        // parent property was a content key.
                        var masked = shapeContent && (strict ? !IsToken(text) : inContentKey)
                            ? ContentShape(text)
                            : RedactSecretsInText(text);
                        if (masked != text)
                        {
                            arr[i] = masked;
                        }
                    }
                    else
                    {
                        // inContentKey is not passed on, so nested containers inside an array
                        // start unmarked again.
                        Redact(arr[i], shapeContent, strict: strict);
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Non-strict hides by key alone. Strict hides a content key's value unless it is a
    /// placeholder, and any other key's value unless it is a token; e.g. key "mode" keeps "fast"
    /// but shapes "hello world".
    /// </summary>
    private static bool Hides(string key, string value, bool strict)
        => !strict ? IsContentKey(key) : (IsContentKey(key) ? !PlaceholderRx.IsMatch(value) : !IsToken(value));

    /// <summary>
    /// A token is at most 64 characters and either a plain identifier-like string or a placeholder.
    /// </summary>
    private static bool IsToken(string value) => value.Length <= 64 && (TokenRx.IsMatch(value) || PlaceholderRx.IsMatch(value));

    /// <summary>
    /// One to forty characters in angle brackets with no nested brackets or line breaks, so values
    /// already in that form count as tokens.
    /// </summary>
    private static readonly Regex PlaceholderRx = new(@"^<[^<>\r\n]{1,40}>$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex TokenRx = new(@"^[A-Za-z0-9_.:\-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// E.g. "subject" and "fileName" are content keys, while "messageType" and "folderId" are not
    /// because of their enum-like endings.
    /// </summary>
    private static bool IsContentKey(string name) => ContentKeyRx.IsMatch(name) && !EnumKeyRx.IsMatch(name);
    private static string ContentShape(string text) => $"<{LogPrivacy.ShapeTagged(text)}>";

    /// <summary>
    /// Unanchored, so any key containing one of these words matches.
    /// </summary>
    private static readonly Regex ContentKeyRx = new(@"prompt|template|subject|body|instruction|title|description|content|message|text|keyword|location|query|name|question|answer|label|folder", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used only by ValuePreview to reduce body-like values to a length.
    /// </summary>
    private static readonly Regex BodyKeyRx = new(@"body|content|html|text", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Anchored at the end, so only the key's suffix counts.
    /// </summary>
    private static readonly Regex EnumKeyRx = new(@"(?:type|mode|format|kind|action|position|policy|provider|id|ids|dir|bucket|dimension|metric|role|scope|operator)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Group 1 is the quoted key with its colon, group 2 the key of up to 64 characters, group 3 a
    /// complete string value with escapes.
    /// </summary>
    private static readonly Regex ContentPairRx = new(@"(""([^""\\]{1,64})""\s*:\s*)""((?:[^""\\]|\\.)*)""", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same pattern with no closing quote, reaching to the end of the text, for a value cut off by
    /// truncation.
    /// </summary>
    private static readonly Regex OpenContentTailRx = new(@"(""([^""\\]{1,64})""\s*:\s*)""((?:[^""\\]|\\.)*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>텍스트 안의 비밀값을 가린다.</summary>
    public static string RedactSecretsInText(string? text) => LogPrivacy.RedactSecrets(text);

    /// <summary>JSON의 비밀값만 가린다.</summary>
    public static string RedactJson(string json) => RedactJsonCore(json, shapeContent: false);

    /// <summary>비밀값을 가리고 내용 키의 값은 형상으로.</summary>
    public static string RedactJsonForLog(string json) => RedactJsonCore(json, shapeContent: true);

    /// <summary>개발자 모드면 비밀값만, 아니면 내용도 형상으로.</summary>
    public static string RedactJsonForLogDetail(string json) => RedactJsonCore(json, shapeContent: !DiagnosticOn());

    /// <summary>인자 JSON — 토큰이 아닌 값은 형상으로.</summary>
    public static string RedactArgsForLog(string json) => RedactJsonCore(json, shapeContent: true, strict: true);

    /// <summary>인자 JSON — 개발자 모드면 비밀값만 가린다.</summary>
    public static string RedactArgsForLogDetail(string json) => RedactJsonCore(json, shapeContent: !DiagnosticOn(), strict: true);

    /// <summary>값과 키까지 형상으로 바꾼 JSON.</summary>
    public static string ShapeContentJson(string json) => RedactJsonCore(json, shapeContent: true, strict: true, shapeKeys: true);

    /// <summary>
    /// Null gives an empty string and an empty string comes back as is.
    /// </summary>
    private static string RedactJsonCore(string? json, bool shapeContent, bool strict = false, bool shapeKeys = false)
    {
        if (string.IsNullOrEmpty(json))
        {
            return json ?? string.Empty;
        }

        try
        {
            // Parsing the literal "null" yields a null node, which takes the fallback.
            var node = JsonNode.Parse(json);
            if (node is null)
            {
                return Fallback(json);
            }

            Redact(node, shapeContent, inContentKey: false, strict);
            if (shapeKeys)
            {
                // Keys are shaped after values, so Redact still sees real key names when it
                // decides what is content.
                ShapeKeys(node);
            }

            // Written with LogJson so Korean text is not escaped.
            return node.ToJsonString(LogJson);
        }
        catch
        {
            // Any parse or redaction failure uses the regex fallback instead of throwing.
            return Fallback(json);
        }

        string Fallback(string source)
        {
            // The fallback always masks secrets; content is shaped only when shapeContent is set.
            var text = RedactSecretsInText(source);
            if (!shapeContent)
            {
                return text;
            }

            // 파싱할 수 없는(잘린) JSON — "키":"값" 쌍과 닫히지 않은 마지막 값을 정규식으로 형상화한다.
            text = ContentPairRx.Replace(text, m => Hides(m.Groups[2].Value, m.Groups[3].Value, strict)
                ? $"{m.Groups[1].Value}\"{ContentShape(m.Groups[3].Value)}\""
                : m.Value);
            // A cut-off value is shaped and closed with "…" instead of a quote, since the original
            // had no end.
            return OpenContentTailRx.Replace(text, m => Hides(m.Groups[2].Value, m.Groups[3].Value, strict)
                ? $"{m.Groups[1].Value}\"{ContentShape(m.Groups[3].Value)}…"
                : m.Value);
        }
    }

    /// <summary>토큰이 아닌 키를 <c>&lt;형상&gt;</c>으로 바꾼다 — 겹치면 <c>'</c>를 붙인다.</summary>
    private static void ShapeKeys(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Pairs are copied because the object is emptied and rebuilt below.
                var pairs = obj.ToList();
                // Objects whose keys are all tokens are left as they are.
                if (pairs.Any(static p => !IsToken(p.Key)))
                {
                    foreach (var (key, _) in pairs)
                    {
                        // Removing every key and adding them back keeps the original property
                        // order.
                        obj.Remove(key);
                    }

                    foreach (var (key, child) in pairs)
                    {
                        var shaped = IsToken(key) ? key : ContentShape(key);
                        // Different keys that shape to the same text get primes added, e.g. "<x>"
                        // and then "<x>'".
                        while (obj.ContainsKey(shaped))
                        {
                            shaped += "'";
                        }

                        obj[shaped] = child;
                    }
                }

                // Recursion runs over the rebuilt object so nested keys are shaped too.
                foreach (var (_, child) in obj.ToList())
                {
                    ShapeKeys(child);
                }

                break;
            case JsonArray arr:
                foreach (var child in arr)
                {
                    ShapeKeys(child);
                }

                break;
        }
    }

    public static string SafeUrl(string url) => LogPrivacy.SafeUrl(url);

    /// <summary>실행·노드별 방문 횟수를 하나 올리고 돌려준다.</summary>
    public static int Visit(string runId, string nodeId)
        => Visits.AddOrUpdate($"{runId}|{nodeId}", 1, static (_, n) => n + 1);

    /// <summary>실행이 끝나면 그 실행의 방문 횟수를 지운다.</summary>
    public static void ForgetRun(string runId)
    {
        // The trailing "|" keeps run "ab" from clearing the keys of run "abc".
        var prefix = runId + "|";
        // ConcurrentDictionary.Keys returns a snapshot, so removing keys during this loop is
        // allowed.
        foreach (var key in Visits.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                Visits.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Keyed "runId|nodeId" with ordinal comparison; Visit adds 1 on first sight and increments
    /// after that.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> Visits = new(StringComparer.Ordinal);

    /// <summary>
    /// Shared by every JSON this class writes.
    /// </summary>
    private static readonly JsonSerializerOptions LogJson = new()
    {
        // 한글을 \uXXXX로 바꾸지 않는다.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>출력 값 미리보기 — 비밀 키는 가리고, 운영 모드에서는 형상만.</summary>
    private static string ValuePreview(string key, WorkflowDataValue v, bool content)
    {
        // Secret keys are masked in both modes before anything else is read.
        if (LogPrivacy.IsSecretName(key))
        {
            return "\"***\"";
        }

        try
        {
            // 본문 계열 키는 스칼라 값이 아니면 길이만.
            if (BodyKeyRx.IsMatch(key) && v.Kind is not (WorkflowDataValueKind.Int or WorkflowDataValueKind.Double
                or WorkflowDataValueKind.Bool or WorkflowDataValueKind.Date or WorkflowDataValueKind.Null))
            {
                // Even in diagnostic mode, non-scalar values under body-like keys show only their
                // length, e.g. a 5000-character "html" value shows "<5000자>".
                return $"<{SafeString(v).Length}자>";
            }

            if (!content)
            {
                // Production mode shows scalars and int arrays clipped to 60, string arrays as a
                // count with three shapes, dictionaries as kind and length, and everything else as
                // a shape.
                return v.Kind switch
                {
                    WorkflowDataValueKind.Int or WorkflowDataValueKind.Double or WorkflowDataValueKind.Bool
                        or WorkflowDataValueKind.Date or WorkflowDataValueKind.IntArray => Clip(SafeString(v), 60),
                    WorkflowDataValueKind.Null => "null",
                    WorkflowDataValueKind.StringArray => (v.AnyValue as IReadOnlyList<string> ?? [])
                        is { Count: var n } xs ? $"{n}개[{string.Join(", ", xs.Take(3).Select(static x => $"<{LogPrivacy.Shape(x)}>"))}{(n > 3 ? " …" : "")}]" : "[]",
                    WorkflowDataValueKind.DictArray or WorkflowDataValueKind.Dictionary => $"{v.Kind}({SafeString(v).Length}자)",
                    _ => $"<{LogPrivacy.Shape(SafeString(v))}>"
                };
            }

            // Diagnostic mode lists the first three strings, each with secrets masked and clipped
            // to 60.
            if (v.Kind == WorkflowDataValueKind.StringArray)
            {
                var strings = v.AnyValue as IReadOnlyList<string> ?? [];
                return $"{strings.Count}개[{string.Join(", ", strings.Take(3).Select(static x => Clip(RedactSecretsInText(x), 60)))}{(strings.Count > 3 ? " …" : "")}]";
            }

            if (v.Kind is WorkflowDataValueKind.IntArray or WorkflowDataValueKind.DictArray or WorkflowDataValueKind.Dictionary)
            {
                var json = SafeString(v);
                // The first 800 UTF-16 units are taken before masking, which bounds the regex
                // work; the result is clipped to 200.
                return $"{v.Kind}({json.Length}자) \"{Clip(RedactSecretsInText(TextClip.PrefixUtf16(json, 800)), OutputValueChars)}\"";
            }

            var raw = SafeString(v);
            var source = TextClip.PrefixUtf16(raw, 800);
            // A length suffix appears when the raw value is longer than 200, e.g. a 500-character
            // string shows "(500자)".
            return $"\"{Clip(RedactSecretsInText(source), OutputValueChars)}\"{(raw.Length > OutputValueChars ? $"({raw.Length}자)" : "")}";
        }
        catch
        {
            // Any read failure gives a fixed placeholder so a preview is never missing.
            return "\"(읽기 실패)\"";
        }
    }

    private static string ShortHash(string text)
    {
        // The first 4 bytes of the SHA-256 digest become 8 lowercase hex characters.
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(bytes, 0, 4).ToLowerInvariant();
    }

    /// <summary>
    /// Takes a 320-unit prefix, masks secrets, clips to 80 characters and wraps the result in
    /// quotes.
    /// </summary>
    private static string Quote(string s) => $"\"{Clip(RedactSecretsInText(TextClip.PrefixUtf16(s, 320)), PreviewChars)}\"";

    public static string Clip(string? text, int max = PreviewChars)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Very long input is cut first, e.g. with max 80 anything over 640 characters keeps only a
        // 640-unit prefix.
        var overfed = text.Length > max * 4 + 320;
        var source = overfed ? TextClip.PrefixUtf16(text, max * 4 + 320) : text;
        // Whitespace runs collapse to single spaces, the text is trimmed and emails are masked.
        var squashed = MaskEmails(SpaceRx.Replace(source, " ").Trim());
        if (overfed)
        {
            // 잘린 마지막 단어를 버린다.
            var cut = squashed.LastIndexOf(' ');
            // After the early cut, the last partial word is dropped.
            if (cut > 0)
            {
                squashed = squashed[..cut];
            }

            // Cut input always ends with an ellipsis.
            return TextClip.Prefix(squashed, max) + "…";
        }

        var clipped = TextClip.Prefix(squashed, max);
        // Otherwise the ellipsis appears only when Prefix actually shortened the text.
        return clipped.Length >= squashed.Length ? squashed : clipped + "…";
    }

    public static string MaskEmails(string text) => LogPrivacy.MaskEmails(text);

    /// <summary>
    /// A StringValue that throws becomes a placeholder instead of failing the log line.
    /// </summary>
    private static string SafeString(WorkflowDataValue v)
    {
        try { return v.StringValue; }
        catch { return "(읽기 실패)"; }
    }

    /// <summary>
    /// If reading the mode fails it counts as off, so content stays hidden.
    /// </summary>
    private static bool DiagnosticOn()
    {
        try { return DiagnosticMode.IsOn; }
        catch { return false; }
    }

    /// <summary>점으로 나뉜 키의 마지막 조각.</summary>
    private static string LastSegment(string key)
    {
        var dot = key.LastIndexOf('.');
        // E.g. "a.b.title" gives "title"; a key with no dot or ending in a dot is returned whole.
        return dot < 0 || dot >= key.Length - 1 ? key : key[(dot + 1)..];
    }

    /// <summary>결과 필드 값 한 토막 — 텍스트는 개발자 모드에서만 원문.</summary>
    private static string ValueText(NodeOutcomeValue v, bool content) => v switch
    {
        NodeOutcomeValue.Text t => content ? Quote(t.Value) : $"<{LogPrivacy.Shape(t.Value)}>",
        NodeOutcomeValue.Markdown m => content ? Quote(m.Value) : $"<{LogPrivacy.Shape(m.Value)}>",
        NodeOutcomeValue.DateISO d => d.Value,
        NodeOutcomeValue.Count c => c.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        NodeOutcomeValue.Flag f => f.Value ? "true" : "false",
        NodeOutcomeValue.LocalizedKey l => LastSegment(l.Key),
        NodeOutcomeValue.StringList s => s.Values.Count == 0 ? "[]"
            : content ? $"[{string.Join(", ", s.Values.Take(3).Select(static x => Clip(x, 40)))}{(s.Values.Count > 3 ? $" … {s.Values.Count - 3}개 더" : "")}]"
            : $"{s.Values.Count}개",
        NodeOutcomeValue.KeyValueList kv => $"{kv.Pairs.Count}쌍",
        _ => v.GetType().Name
    };

    /// <summary>
    /// Used by Clip to collapse whitespace runs.
    /// </summary>
    private static readonly Regex SpaceRx = new(@"\s+", RegexOptions.Compiled);
}
