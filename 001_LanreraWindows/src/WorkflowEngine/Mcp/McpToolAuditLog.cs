/*
 * Records each MCP tool call as its own indented JSON file in an audit folder. Each file holds a
 * scrubbed parameter summary and a clipped error, but no result body. Instance reads, writes,
 * retention cleanup and logout deletion all wait on one semaphore, so they run one at a time. Each
 * file name carries the Unix seconds of its write, and deletion parses that to judge age, falling
 * back to the file's last-write time. Retention cleanup is started from recording, at most once
 * per interval.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Utilities;
using Serilog;
using Serilog.Events;
namespace Lanrera.Windows.WorkflowEngine.Mcp
{
    public sealed class McpToolAuditLog : Lanrera.Windows.Core.ILogoutResettable
    {
        /// <summary>
        /// Read once, when the type initialises, from the retention policy under the
        /// device.mcp_audit key, with 30 passed in.
        /// </summary>
        private static readonly int MaxRetentionDays = Lanrera.Windows.Utilities.RetentionPolicy.KeepDays("device.mcp_audit", 30);
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// Used both to write and to read entries. A null naming policy keeps the record's own
        /// property names as JSON keys, so the two sides match. Null fields are left out, and on
        /// reading they come back as null.
        /// </summary>
        private static readonly JsonSerializerOptions WriteOpts = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = null
        };
        internal const string FolderName = "mcp-audit-log";

        // 테스트 전용 — 운영은 FolderName 으로 고정합니다.
        private readonly string? _directoryOverride;
        /// <summary>
        /// Upper bound checked before FromUnixTimeSeconds, which throws for values outside its
        /// supported range.
        /// </summary>
        private const long MaxUnixSeconds = 253402300799L;

        public McpToolAuditLog() : this(null) { }

        /// <summary>
        /// SemaphoreSlim is not reentrant, so no method may call another gated method while holding
        /// it; RecordAsync releases it before starting cleanup for this reason.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>
        /// MinValue makes the first RecordAsync on an instance run a cleanup.
        /// </summary>
        private DateTime _lastCleanupUtc = DateTime.MinValue;

        internal McpToolAuditLog(string? directory)
        {
            _directoryOverride = directory;
            // Registers this instance with the shared runtime state registry as the
            // logout-resettable it implements.
            Lanrera.Windows.Core.RuntimeStateRegistry.Shared.Register(this);
        }

        private string LogDirectory()
        {
            // The override exists for tests. CreateDirectory does nothing if the folder exists,
            // and it recreates the folder if it was removed between calls.
            string dir = _directoryOverride
                         ?? Path.Combine(Lanrera.Windows.ViewModels.AppDataFolder.Root, FolderName);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public async Task RecordAsync(
            string toolName,
            McpToolPermissionLevel permissionLevel,
            IReadOnlyDictionary<string, object?> parameters,
            McpToolResult result,
            string? conversationId = null,
            string? traceId = null)
        {
            Guid entryId = Guid.NewGuid();
            var entry = new AuditEntry(
                Id: entryId.ToString(),
                Timestamp: DateTime.UtcNow,
                ToolName: toolName,
                PermissionLevel: permissionLevel,
                ParamsSummary: SummarizeParams(parameters),
                // 결과 쪽 요약은 남기지 않습니다 — 조회·실행 결과에 개인정보·업무 본문이 섞일 수 있어서
                Success: result.Success,
                Error: SafeError(result.Error),
                ConversationId: conversationId,
                TraceId: traceId);

            // The first 8 characters of a Guid string are hex with no dash, so the last dash sits
            // before the seconds, for example audit-3f2a9c1e-1234.json. The seconds come from a
            // second clock read and can differ slightly from entry.Timestamp.
            string fileName = $"audit-{entry.Id[..8]}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.json";

            // Write failures are logged and swallowed, so a failed audit write never fails the
            // caller.
            await _gate.WaitAsync();
            try
            {
                string dir = LogDirectory();
                await File.WriteAllTextAsync(Path.Combine(dir, fileName), JsonSerializer.Serialize(entry, WriteOpts));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[MCPAuditLog] 감사 로그 저장 실패");
            }
            finally
            {
                _gate.Release();
            }

            // Runs after the gate is released because CleanupOldEntriesAsync takes the gate
            // itself. The timestamp is set before the await, so later records within the interval
            // do not start another cleanup.
            if (DateTime.UtcNow - _lastCleanupUtc >= CleanupInterval)
            {
                _lastCleanupUtc = DateTime.UtcNow;
                try
                {
                    await CleanupOldEntriesAsync();
                }
                catch (Exception ex)
                {
                    Log.Warning("[MCPAuditLog] 보관 기한 정리 실패 — 다음 기록 때 다시 ({Kind})", ex.GetType().Name);
                }
            }
        }

        public async Task<IReadOnlyList<AuditEntry>> RecentEntriesAsync(int limit = 50)
        {
            await _gate.WaitAsync();
            try
            {
                string dir = LogDirectory();
                // Ordered by file creation time, not by the seconds in the name. The filter is
                // *.json, which is wider than the audit-*.json filter used for deletion. A limit
                // of zero or below yields nothing.
                var files = Directory.EnumerateFiles(dir, "*.json")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.CreationTimeUtc)
                    .Take(limit);

                var entries = new List<AuditEntry>();
                foreach (var file in files)
                {
                    // Unreadable or malformed files are skipped silently, so fewer than limit
                    // entries can come back.
                    try
                    {
                        string json = await File.ReadAllTextAsync(file.FullName);
                        var entry = JsonSerializer.Deserialize<AuditEntry>(json, WriteOpts);
                        if (entry is not null) entries.Add(entry);
                    }
                    catch { }
                }
                return entries;
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task CleanupOldEntriesAsync()
        {
            await _gate.WaitAsync();
            try
            {
                // With 30 days, any file whose name time is more than 30 days before now is
                // deleted. Nothing is logged when nothing was removed and nothing failed.
                int removed = DeleteEntriesBefore(LogDirectory(), DateTime.UtcNow.AddDays(-MaxRetentionDays), out int failed);
                if (removed > 0 || failed > 0)
                    Log.Write(failed > 0 ? LogEventLevel.Warning : LogEventLevel.Information,
                        "[MCPAuditLog] 만료된 감사 로그 {Count}건 정리 완료 · 실패 {Failed}건", removed, failed);
            }
            finally
            {
                _gate.Release();
            }
        }

        public void ResetForLogout(Lanrera.Windows.Core.LogoutResetScope scope)
        {
            // 앱 로그는 그대로 둡니다 — 지워지는 것은 MCP를 부리며 남긴 감사 기록뿐입니다
            if (scope == Lanrera.Windows.Core.LogoutResetScope.None) return;

            // The cutoff is one second ahead because names hold whole seconds. An entry written in
            // the current second, say at 1234.7, is named 1234 and still falls below the cutoff of
            // 1235.7.
            var cutoff = DateTime.UtcNow.AddSeconds(1);
            // Fire-and-forget: the method returns before any file is deleted, and every failure
            // ends in the warning below instead of surfacing to the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _gate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        int removed = DeleteEntriesBefore(LogDirectory(), cutoff, out int failed);
                        // 못 지운 파일이 있으면 같은 문구라도 뜻이 달라서 수준을 갈라 씁니다
                        Log.Write(failed > 0 ? LogEventLevel.Warning : LogEventLevel.Information,
                            "[MCPAuditLog] 로그아웃 — 감사 기록 {Count}건 지움 · 실패 {Failed}건 (scope={Scope})",
                            removed, failed, scope.ToString());
                    }
                    finally { _gate.Release(); }
                }
                catch (Exception ex)
                {
                    Log.Warning("[MCPAuditLog] 로그아웃 감사 기록 정리 실패 ({Kind})", ex.GetType().Name);
                }
            });
        }

        /// <summary>
        /// Static, and does not take the gate, so it can run on any folder without an instance.
        /// With a MaxValue cutoff, every audit-*.json file is attempted, since both parsed and
        /// last-write times fall below MaxValue. Returns 0 when the folder is missing or cannot be
        /// listed.
        /// </summary>
        public static int PurgeFiles(string directory)
        {
            try
            {
                if (!Directory.Exists(directory)) return 0;
                int removed = DeleteEntriesBefore(directory, DateTime.MaxValue, out int failed);
                if (failed > 0)
                    Log.Warning("[MCPAuditLog] 감사 기록 정리 — {Failed}건을 못 지움(디스크에 남음) · 지움 {Removed}건", failed, removed);
                return removed;
            }
            catch (Exception ex)
            {
                Log.Warning("[MCPAuditLog] 감사 기록 정리 실패 — 폴더를 못 훑음 ({Kind})", ex.GetType().Name);
                return 0;
            }
        }

        private static int DeleteEntriesBefore(string directory, DateTime before, out int failed)
        {
            int removed = 0;
            failed = 0;
            // Only audit-prefixed files are touched. A failure on one file is counted and the loop
            // moves on, but an error from the enumeration itself reaches the caller.
            foreach (string file in Directory.EnumerateFiles(directory, "audit-*.json"))
            {
                try
                {
                    if (EntryTimeUtc(file) >= before) continue;
                    File.Delete(file);
                    removed++;
                }
                catch
                {
                    failed++;
                }
            }
            return removed;
        }

        private static DateTime EntryTimeUtc(string path)
        {
            string stem = Path.GetFileNameWithoutExtension(path);
            // NumberStyles.None rejects signs and whitespace, so audit-3f2a9c1e-1234 parses to
            // 1234, while a stem ending in "-x" or a value above the bound falls through to the
            // file's last-write time.
            int dash = stem.LastIndexOf('-');
            if (dash > 0
                && long.TryParse(stem.AsSpan(dash + 1), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long seconds)
                && seconds >= 0 && seconds <= MaxUnixSeconds)
                return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
            // Kind 이 지역 시각이면 UTC 와 비교할 때 호스트의 시간대만큼 미래·과거로 기울기 때문에 UTC 값만 해석합니다
            return File.GetLastWriteTimeUtc(path);
        }

        private static string? SafeError(string? error)
        {
            // Null and empty errors are returned unchanged. Otherwise the text is scrubbed first
            // and then cut to 200 characters. The ellipsis is added only when the cut actually
            // removed text.
            if (string.IsNullOrEmpty(error)) return error;
            var cleaned = LogPrivacy.Scrub(error);
            const int MaxErrorChars = 200;
            string clipped = Lanrera.Windows.Utilities.TextClip.Prefix(cleaned, MaxErrorChars);
            return clipped.Length >= cleaned.Length ? cleaned : clipped + "…";
        }

        internal static string SummarizeParams(IReadOnlyDictionary<string, object?> parameters)
        {
            // Only the first five keys in ordinal order are kept. A list value shows its count and
            // at most three masked items, so to=[a,b,c,d] becomes to=[4개: …three items… …].
            var parts = parameters.Keys.OrderBy(k => k, StringComparer.Ordinal).Take(5).Select(key =>
            {
                object? value = parameters[key];
                // Strings skip the list check, so they are summarised as text rather than as a
                // list.
                IReadOnlyList<string>? list = value is string ? null : McpParams.AsStringArray(value);
                if (list is not null)
                    return $"{key}=[{list.Count}개"
                        + (list.Count == 0 ? "" : ": " + string.Join(", ", list.Take(3).Select(SafeText)) + (list.Count > 3 ? " …" : ""))
                        + "]";
                return $"{key}={SafeValue(value)}";
            });
            return string.Join(", ", parts);
        }

        // 받은 형태대로 남기면 이메일·번호가 로그에 나갑니다. 받은 글은 원문으로 남기지 않습니다
        private static string SafeValue(object? value)
        {
            try
            {
                switch (value)
                {
                    case null: return "nil";
                    case string s: return SafeText(s);
                    case bool b: return b ? "true" : "false";
                    case int or long or short or byte or double or float or decimal:
                        // Invariant culture keeps the decimal point as '.' whatever the host
                        // locale.
                        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "?";
                    // JSON strings are masked, numbers and booleans are written as raw text, and
                    // arrays and objects collapse to a count or a placeholder.
                    case JsonElement je:
                        switch (je.ValueKind)
                        {
                            case JsonValueKind.String: return SafeText(je.GetString());
                            case JsonValueKind.Number:
                            case JsonValueKind.True:
                            case JsonValueKind.False:
                                return je.GetRawText();
                            case JsonValueKind.Undefined:
                            case JsonValueKind.Null:
                                return "nil";
                            case JsonValueKind.Array:
                                return $"[{je.GetArrayLength()}개]";
                            default:
                                return "{…}";
                        }
                    // Must stay above the ICollection case, because every IDictionary is also an
                    // ICollection and would otherwise show as a plain count.
                    case System.Collections.IDictionary dict:
                        // 원문을 펼치면 인자에 섞인 주민번호·토큰이 그대로 나갑니다
                        return $"{{{dict.Count}칸}}";
                    case System.Collections.ICollection coll:
                        return $"[{coll.Count}개]";
                    default:
                        return $"<{value.GetType().Name}>";
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[MCPAuditLog] 인자 값 요약 실패 — 「?」 로 남김 ({Kind})", ex.GetType().Name);
                return "?";
            }
        }

        private static string SafeText(string? text)
        {
            var source = text?.Trim();
            // The trimmed text is checked as an email. A valid email is masked; anything else is
            // passed untrimmed to the shape tagger.
            if (!Lanrera.Windows.WorkflowEngine.Core.EmailTool.IsValid(source))
                return LogPrivacy.ShapeTagged(text);
            return LogPrivacy.MaskEmails(source!);
        }
        /// <summary>
        /// One audit file's content. The property names are the JSON keys on disk.
        /// </summary>
        public sealed record AuditEntry(
            string Id,
            DateTime Timestamp,
            string ToolName,
            McpToolPermissionLevel PermissionLevel,
            string ParamsSummary,
            bool Success,
            string? Error,
            string? ConversationId,
            string? TraceId);
    }
}
