/*
 * Keeps one metadata row per workflow in an EF Core database, opening a short-lived context for
 * each call. The activation toggle runs first through the shared activation routine and its
 * optional upstream persistence, and only a Changed outcome updates the local row. A boot-time
 * pass reads old-shaped MetadataJson rows and copies their embedded documents into the documents
 * table. It hands their policy fields (tasks, monitored accounts, drafting preferences) to a
 * caller-supplied callback, then strips the moved keys and writes each row back. One shared set of
 * document ids keeps attachments unique across all rows in that pass.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>에이전트 메타데이터 SQLite 저장소.</summary>
public sealed class WorkflowMetadataStore : Lanrera.Windows.WorkflowEngine.Mcp.IMcpWorkflowMetadataStore
{
    /// <summary>
    /// Each public method creates and disposes its own context with await using, so no tracked
    /// state carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<WorkflowDbContext> _factory;
    /// <summary>
    /// When this is null, the persist callback in SetEnabledAsync reports success without writing
    /// anything upstream.
    /// </summary>
    private readonly WorkflowPersistenceController? _persistence;
    /// <summary>
    /// The legacy document array inside MetadataJson is removed from every readable row once its
    /// items have been attached.
    /// </summary>
    private const string DocumentsKey = "Documents";

    /// <summary>
    /// Used both to deserialize legacy pieces and to write each trimmed row back; the output is
    /// compact.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// These keys are removed together only when the callback reports Moved or NoWorkflow. On
    /// Deferred they stay, so the row still matches LegacyRows at the next boot.
    /// </summary>
    private static readonly string[] AgentKeys = { "Tasks", "MonitoredAccounts", "DraftingPreferences" };
    /// <summary>
    /// Removed from every readable row, whatever the move outcome.
    /// </summary>
    private static readonly string[] DroppedKeys = { "AutomationLevelRaw", "AutomationLevelDisplay" };
    /// <summary>
    /// Each marker is a quoted key followed by a colon and is matched as raw text, so the query
    /// only narrows candidates and parsing decides the rest.
    /// </summary>
    private static readonly string[] LegacyMarkers =
    {
        "\"Documents\":",
        "\"Tasks\":",
        "\"MonitoredAccounts\":",
        "\"DraftingPreferences\":",
        "\"AutomationLevelRaw\":"
    };

    /// <summary>
    /// If persistence is omitted, enabling or disabling stays a local-only change.
    /// </summary>
    public WorkflowMetadataStore(IDbContextFactory<WorkflowDbContext> factory, WorkflowPersistenceController? persistence = null)
    {
        _factory = factory;
        _persistence = persistence;
    }

    public async Task<WorkflowActivationResult> SetEnabledAsync(WorkflowDefinition workflow, bool enabled, CancellationToken ct = default)
    {
        // Activation decides the outcome, and the callback forwards the workflow upstream. The
        // local row is touched only after this returns.
        var result = await WorkflowActivation.SetEnabledAsync(
            workflow,
            enabled,
            (w, c) => _persistence is null
                ? Task.FromResult(true)
                : _persistence.UpdateWorkflowAsync(w, true, c, false),
            "agent",
            ct)
            .ConfigureAwait(false);
        // A no-op or failed activation returns here, leaving the stored IsEnabled unchanged.
        if (result.Outcome != WorkflowActivationOutcome.Changed)
        {
            return result;
        }

        await using var ctx = _factory.CreateDbContext();
        // A workflow with no metadata row still returns Changed, with nothing updated locally.
        var row = await ctx.Metadata.FirstOrDefaultAsync(m => m.WorkflowId == workflow.Id, ct);
        if (row != null)
        {
            row.IsEnabled = enabled;
            row.UpdatedAt = DateTime.UtcNow;
            // Save errors are logged and swallowed, so the caller still receives Changed even if
            // this write failed.
            await SaveChangesAsync(ctx, "setEnabled", ct);
        }

        return result;
    }

    public async Task DeleteAsync(string workflowId, CancellationToken ct = default)
    {
        // A null or empty id returns without opening a context.
        if (string.IsNullOrEmpty(workflowId))
        {
            return;
        }

        await using var ctx = _factory.CreateDbContext();
        var row = await ctx.Metadata.FirstOrDefaultAsync(m => m.WorkflowId == workflowId, ct);
        if (row != null)
        {
            ctx.Metadata.Remove(row);
            await SaveChangesAsync(ctx, "delete", ct);
        }
    }

    /// <summary>로그아웃 시 메타 전부 제거.</summary>
    public async Task ClearAllForLogoutAsync(CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();
        // The DbSet is enumerated and every row is marked deleted; the rows are actually removed
        // at save time.
        ctx.Metadata.RemoveRange(ctx.Metadata);
        // A failed save is only logged, so the verbose line below is written either way.
        await SaveChangesAsync(ctx, "logoutDelete", ct);
        Serilog.Log.Verbose("[WorkflowMetadataStore] 로그아웃으로 메타데이터 전체 삭제");
    }

    /// <summary>
    /// 로컬 메타 행(`MetadataJson`)의 옛 꼴 칸을 저장소로 옮긴다(§0.46 · G-23).
    ///
    /// 문서(`Documents`)는 같은 Id 행이 없는 것만 붙이고 이미 있는 것은 건너뛴다. 운영 정책 셋(`Tasks` · `MonitoredAccounts` ·
    /// `DraftingPreferences`)은 <paramref name="moveAgentFields"/>로 넘기고, 옮겼거나 받아 둘 워크플로가 없으면 메타 JSON에서 뜯어낸다.
    /// 미뤄졌으면 그 칸은 그대로 두고 다음 시동에 다시 옮긴다. JSON을 읽을 수 없는 행은 세기만 하고 그대로 둔다.
    /// 마지막에 남은 옛 꼴 행을 세어, 미룸 · 못 읽음보다 많으면 `Error`로 남긴다.
    /// </summary>
    /// <param name="ctx">시동 패스 동안 쓰는 저장소 1개(연결 1개). 이 메서드는 변경 추적을 지운다.</param>
    /// <param name="moveAgentFields">옛 운영 정책 셋의 저장소 이관 — 반환이 <see cref="LegacyAgentMove"/>다.</param>
    /// <param name="ct">취소 토큰.</param>
    internal static async Task<LegacyMetadataMigration> MoveLegacyMetadataAtBootAsync(
        WorkflowDbContext ctx,
        Func<string, LegacyAgentFields, Task<LegacyAgentMove>> moveAgentFields,
        CancellationToken ct = default)
    {
        // Any failure other than cancellation becomes Saved=false with Left=-1, so boot can
        // continue. Cancellation propagates.
        try
        {
            // The substring filter runs in SQL; whether a row really holds legacy keys is settled
            // by parsing below.
            var rows = await LegacyRows(ctx).ToListAsync(ct);
            if (rows.Count == 0)
            {
                Serilog.Log.Debug("[WorkflowMetadataStore] 옛 꼴 메타 이관 — 대상 없음(옛 꼴 0건)");
                // Returns before loading document ids.
                return new LegacyMetadataMigration(true, 0, 0, 0, 0, 0, 0, 0);
            }

            // Holds every stored document id (ordinal comparison). AttachLegacy adds each id it
            // attaches, so duplicates across rows in this pass are skipped as well.
            var existing = (await ctx.Documents.Select(d => d.Id).ToListAsync(ct))
                .ToHashSet(StringComparer.Ordinal);
            var docs = 0;
            var already = 0;
            var agent = 0;
            var deferred = 0;
            var noWorkflow = 0;
            var unreadable = 0;

            foreach (var row in rows)
            {
                JsonObject root;
                LegacyAgentFields fields;
                List<LegacyDocument> docList;
                // Everything is parsed and converted before any mutation, so an unreadable row
                // attaches no documents and keeps its JSON unchanged.
                try
                {
                    root = JsonNode.Parse(row.MetadataJson) as JsonObject
                        ?? throw new JsonException("not an object");
                    // A Documents key whose value is not an array yields an empty list, but the
                    // key is still removed below.
                    docList = root[DocumentsKey] is JsonArray
                        ? JsonSerializer.Deserialize<List<LegacyDocument>>(root[DocumentsKey]!, JsonOptions)
                          ?? new List<LegacyDocument>()
                        : new List<LegacyDocument>();
                    fields = ToNative(root);
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
                {
                    unreadable++;
                    Serilog.Log.Warning("[WorkflowMetadataStore] 옛 꼴 메타 읽기 실패 — 그 행은 그대로 둔다 reason={Kind}", ex.GetType().Name);
                    continue;
                }

                // Documents are attached and their key removed even when the policy move is later
                // deferred, so a deferred row keeps only its policy keys.
                var attach = AttachLegacy(ctx, row.WorkflowId, docList, existing);
                docs += attach.Added;
                already += attach.SkippedExisting;
                root.Remove(DocumentsKey);
                foreach (var stale in DroppedKeys)
                {
                    root.Remove(stale);
                }

                // An empty set skips the callback and counts as Moved without raising agent. For
                // example, a row holding only Documents adds to docs while agent stays 0.
                var moved = fields.IsEmpty
                    ? LegacyAgentMove.Moved          // 뜯어낼 운영 정책 칸 자체가 없다 — 바뀐 것은 문서 칸뿐.
                    : await moveAgentFields(row.WorkflowId, fields);
                switch (moved)
                {
                    case LegacyAgentMove.Moved:
                        if (!fields.IsEmpty)
                        {
                            agent++;
                        }

                        foreach (var key in AgentKeys)
                        {
                            root.Remove(key);
                        }

                        break;
                    case LegacyAgentMove.NoWorkflow:
                        // 워크플로가 없는데 운영 정책만 남은 고아 행 — 받아 둘 곳이 없어 버린다.
                        noWorkflow++;
                        foreach (var key in AgentKeys)
                        {
                            root.Remove(key);
                        }

                        break;
                    // Deferred keeps the policy keys and counts the row, so it is moved again at
                    // the next boot.
                    default:
                        deferred++;
                        break;
                }

                // Every readable row is rewritten with the keys that are left.
                row.MetadataJson = root.ToJsonString(JsonOptions);
            }

            // One save covers every row. On failure the outer catch clears the tracker, so nothing
            // from this pass remains pending.
            await ctx.SaveChangesAsync(ct);
            // Clearing lets the count below read stored rows, and it leaves the caller's shared
            // context with no tracked entities.
            ctx.ChangeTracker.Clear();
            // Example: with 10 rows, 2 deferred and 1 unreadable, Left is expected to be 3. A Left
            // of 4 reaches the Error branch.
            var left = await LegacyRows(ctx).CountAsync(ct);
            Serilog.Log.Information(
                "[WorkflowMetadataStore] 옛 꼴 메타 이관(§0.46 · G-23) — 메타 {Rows}행 · 문서 {Docs}건 옮김(이미 있음 {Already}) · 에이전트 칸 {Agent}행 옮김 · 미룸 {Deferred} · 워크플로 없음(버림) {NoWorkflow} · 못 읽음 {Unreadable} · 남은 옛 꼴 {Left}행",
                rows.Count, docs, already, agent, deferred, noWorkflow, unreadable, left);
            // Deferred and unreadable rows are expected to still match. Any row beyond them kept a
            // legacy key after the pass.
            if (left > deferred + unreadable)
            {
                Serilog.Log.Error(
                    "[WorkflowMetadataStore] 옛 꼴 0건 점검 실패 — 메타 {Left}행에 옛 칸이 남았다(미룸 {Deferred} · 못 읽음 {Unreadable} 말고도)",
                    left, deferred, unreadable);
            }
            else if (left > 0)
            {
                Serilog.Log.Warning(
                    "[WorkflowMetadataStore] 옛 꼴이 남았다 {Left}행 — 서버 사본을 받은 뒤 · 다음 시동에 다시 옮긴다(미룸 {Deferred} · 못 읽음 {Unreadable})",
                    left, deferred, unreadable);
            }

            return new LegacyMetadataMigration(true, rows.Count, docs, agent, deferred, noWorkflow, unreadable, left);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ctx.ChangeTracker.Clear();
            Serilog.Log.Error(
                "[WorkflowMetadataStore] 옛 꼴 메타 이관 실패 — 옛 꼴 그대로(다음 시동에 다시) reason={Kind} inner={Inner}",
                ex.GetType().Name, ex.InnerException?.GetType().Name ?? "-");
            // Left is -1 because the remaining count is unknown after a failure.
            return new LegacyMetadataMigration(false, 0, 0, 0, 0, 0, 0, -1);
        }
    }

    /// <summary>옛 꼴 칸이 하나라도 남은 행(부분 문자열로 좁힌다).</summary>
    private static IQueryable<WorkflowMetadataEntity> LegacyRows(WorkflowDbContext ctx)
    {
        // Copying the markers into locals lets the query capture them as parameters.
        var m0 = LegacyMarkers[0];
        var m1 = LegacyMarkers[1];
        var m2 = LegacyMarkers[2];
        var m3 = LegacyMarkers[3];
        var m4 = LegacyMarkers[4];
        // Becomes SQL string containment over raw JSON text, so a marker that appears inside a
        // value also selects the row.
        return ctx.Metadata.Where(m => m.MetadataJson.Contains(m0)
            || m.MetadataJson.Contains(m1)
            || m.MetadataJson.Contains(m2)
            || m.MetadataJson.Contains(m3)
            || m.MetadataJson.Contains(m4));
    }

    /// <summary>
    /// Any exception is logged and swallowed, cancellation included, so callers cannot detect a
    /// failed write.
    /// </summary>
    private static async Task SaveChangesAsync(WorkflowDbContext ctx, string op, CancellationToken ct)
    {
        try
        {
            await ctx.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[WorkflowMetadataStore] 저장 실패: {Op}", op);
        }
    }

    /// <summary>문서 칸은 옛 꼴이다 — 같은 Id 행이 없는 것만 붙인다(이미 있는 것은 건너뛴다).</summary>
    private static (int Added, int SkippedExisting) AttachLegacy(
        WorkflowDbContext ctx,
        string workflowId,
        List<LegacyDocument> legacy,
        ISet<string> existing)
    {
        var added = 0;
        var skipped = 0;
        foreach (var item in legacy)
        {
            // An item without an id gets a fresh GUID, which is new to the set and so is added. A
            // repeated id, within one row or across rows, is counted as skipped.
            var id = string.IsNullOrEmpty(item.Id) ? Guid.NewGuid().ToString() : item.Id;
            if (!existing.Add(id))
            {
                skipped++;
                continue;
            }

            ctx.Documents.Add(new WorkflowDocumentEntity
            {
                Id = id,
                WorkflowId = workflowId,
                Title = item.Title ?? string.Empty,
                Content = item.Content ?? string.Empty,
                DocumentType = WorkflowDocumentKindExtensions.FromRawValue(item.TypeRaw).RawValue(),
                IsRead = item.IsRead,
                IsPinned = item.IsPinned,
                RelatedEmail = item.RelatedEmail,
                FilePath = item.FilePath,
                CreatedAt = item.CreatedAt ?? DateTime.UtcNow
            });
            added++;
        }

        return (added, skipped);
    }

    /// <summary>
    /// 옛 꼴 운영 정책 셋을 새 꼴([LegacyAgentFields])로 바꾼다.
    /// </summary>
    private static LegacyAgentFields ToNative(JsonObject root)
    {
        // A missing or JSON-null Tasks key yields no tasks. A value of the wrong shape throws
        // JsonException, which the caller counts as unreadable.
        var tasks = (root["Tasks"]?.Deserialize<List<LegacyTask>>(JsonOptions) ?? new List<LegacyTask>())
            .Select(t =>
            {
                // 옛 GUID는 대문자 D 꼴로 정규화한다. 못 읽으면 새 Id로 시작한다.
                var id = Guid.TryParse(t.Id, out var g) ? g.ToString("D").ToUpperInvariant() : WorkflowAgentFields.NewId();
                // Example: hour 25 clamps to 23 and minute -5 to 0. "Hourly" maps to realtime, an
                // unknown frequency to daily, and an unknown trigger type to manual.
                var trigger = t.TriggerType switch
                {
                    "schedule" => WorkflowAgentTaskTrigger.Schedule(
                        Math.Clamp(t.ScheduleHour, 0, 23),
                        Math.Clamp(t.ScheduleMinute, 0, 59),
                        (t.ScheduleFrequency ?? string.Empty).ToLowerInvariant() switch
                        {
                            "realtime" or "hourly" => "realtime",
                            "weekly" => "weekly",
                            _ => "daily"
                        }),
                    "on_new_mail" or "onNewMail" => WorkflowAgentTaskTrigger.OnNewMail(),
                    _ => WorkflowAgentTaskTrigger.Manual()
                };
                return new WorkflowAgentTask
                {
                    Id = id,
                    Name = t.Name ?? string.Empty,
                    Prompt = t.Prompt ?? string.Empty,
                    Trigger = trigger,
                    IsEnabled = t.IsEnabled,
                    LastRunStatus = t.LastRunStatus is "running" or "completed" or "failed" ? t.LastRunStatus : null
                };
            })
            .ToList();

        // Blank addresses are dropped, and the others are trimmed before they are wrapped.
        var monitored = (root["MonitoredAccounts"]?.Deserialize<List<string>>(JsonOptions) ?? new List<string>())
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => WorkflowMonitoredAccount.Create(e.Trim()))
            .ToList();

        WorkflowDraftingPreferences? drafting = null;
        var old = root["DraftingPreferences"]?.Deserialize<LegacyDrafting>(JsonOptions);
        if (old != null)
        {
            // The first preset becomes the default; ["formal", "casual"] makes formal the default.
            // A missing or empty list falls back to localized default preferences.
            drafting = old.TonePresets is { Count: > 0 }
                ? new WorkflowDraftingPreferences { TonePresets = old.TonePresets.Select((n, i) => new WorkflowTonePreset { Name = n, IsDefault = i == 0 }).ToList() }
                : WorkflowDraftingPreferences.CreateDefault(WorkflowLocalizer.L);
            drafting.CustomTemplates = (old.CustomTemplates ?? new List<string>()).Select(n => new WorkflowDraftTemplate { Name = n }).ToList();
            // An empty or missing language falls back to "ko".
            drafting.DefaultLanguage = string.IsNullOrEmpty(old.DefaultLanguage) ? "ko" : old.DefaultLanguage;
            drafting.SignatureStyle = old.SignatureStyle ?? string.Empty;
        }

        return new LegacyAgentFields(tasks, monitored, drafting);
    }

    /// <summary>옛 꼴 메타의 운영 정책 셋 한 묶음.</summary>
    internal sealed record LegacyAgentFields(
        List<WorkflowAgentTask> Tasks,
        List<WorkflowMonitoredAccount> Accounts,
        WorkflowDraftingPreferences? Drafting)
    {
        /// <summary>셋 다 비었다 — 이전할 운영 정책 칸이 애초에 없다.</summary>
        public bool IsEmpty => Tasks.Count == 0 && Accounts.Count == 0 && Drafting is null;
    }

    /// <summary>옛 꼴 메타 JSON의 운영 정책 셋 한 묶음을 옮긴 결과.</summary>
    internal enum LegacyAgentMove
    {
        /// <summary>옮겼거나 · 옮길 운영 정책 칸 자체가 없었다.</summary>
        Moved,
        /// <summary>받아 둘 워크플로가 없다 — 옮기지 않고 지운다.</summary>
        NoWorkflow,
        /// <summary>옮기지 않고 남겨 둔다 — 다음 시동에 다시 옮긴다.</summary>
        Deferred,
    }

    /// <summary>
    /// Rows counts every matched row, and DocumentsMoved excludes documents skipped as existing. On
    /// failure every count is 0 and Left is -1.
    /// </summary>
    internal sealed record LegacyMetadataMigration(
        bool Saved,
        int Rows,
        int DocumentsMoved,
        int AgentMoved,
        int Deferred,
        int NoWorkflow,
        int Unreadable,
        int Left);

    /// <summary>
    /// The property names must match the legacy JSON keys as written, because JsonOptions leaves
    /// name matching case-sensitive.
    /// </summary>
    private sealed class LegacyDocument
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? Content { get; set; }
        public string? TypeRaw { get; set; }
        public DateTime? CreatedAt { get; set; }
        public bool IsRead { get; set; }
        public bool IsPinned { get; set; }
        public string? RelatedEmail { get; set; }
        public string? FilePath { get; set; }
    }

    private sealed class LegacyTask
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Prompt { get; set; }
        public string? TriggerType { get; set; }
        /// <summary>
        /// A missing hour or minute deserializes as 0, which yields a midnight schedule.
        /// </summary>
        public int ScheduleHour { get; set; }
        public int ScheduleMinute { get; set; }
        public string? ScheduleFrequency { get; set; }
        public string? LastRunStatus { get; set; }
        /// <summary>
        /// A legacy task without IsEnabled stays enabled.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
    }

    /// <summary>
    /// Tone presets and templates are plain name strings, and ToNative turns them into objects.
    /// </summary>
    private sealed class LegacyDrafting
    {
        public string? DefaultLanguage { get; set; }
        public string? SignatureStyle { get; set; }
        public List<string>? TonePresets { get; set; }
        public List<string>? CustomTemplates { get; set; }
    }
}
