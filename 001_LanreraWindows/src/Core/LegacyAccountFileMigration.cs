using System.Text.Json.Nodes;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Core;

/// <summary>옛 공용 자리(이룸 폴더 바로 밑)에 남은 계정의 몫을 계정별 폴더로 옮긴다.</summary>
/// <remarks>
/// 새 자리에 같은 내용이 이미 있으면 옛 사본만 지우고, 내용이 다르면 섞지 않고 옛 사본을 그대로 둔다.
/// </remarks>
public static class LegacyAccountFileMigration
{
    /// <summary>
    /// 이관 대상 — 폴더는 파일마다 <c>Field</c> 로 계정의 것인지 가르고, 배열·사전 파일은 항목마다 가른다.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new("workflow-logs", ShareKind.Folder, "WorkflowId", FieldIsWorkflow: true),
        new("workflow-checkpoints", ShareKind.Folder, "TriggerAccountEmail"),
        new("workflow-feedback", ShareKind.Folder, "AccountEmail"),
        new("workflow-transcripts", ShareKind.Folder),
        new("workflow-cursors", ShareKind.Folder),
        new("workflow-dedup-cache.json", ShareKind.Whole),
        new("workflow-baseline-uid.json", ShareKind.Whole),
        new("workflow-sent-message-ids.json", ShareKind.Whole),
        new("workflow-webcrawl-visited.json", ShareKind.Whole),
        new("link-check-fingerprints.json", ShareKind.Whole),
        new("mcp-drafts.json", ShareKind.ArrayByField, "AccountEmail"),
        new("pending-reminders.json", ShareKind.ArrayByField, "AccountEmail"),
        new("collab.reminds.v1.json", ShareKind.Whole),
        new("scheduled-messages.json", ShareKind.Whole),
        new("streams", ShareKind.Folder),
        new("thread-history.json", ShareKind.Whole),
        new("newmail-seen.json", ShareKind.Whole),
        new("lanrera.unsubscribedSenders.v1.json", ShareKind.Whole),
        new("calendar-sync", ShareKind.Folder),
        new("calendar-upcoming-alerted.json", ShareKind.Whole),
        new("calendar-wf-trigger-fired.json", ShareKind.Whole),
        new("accounts-reauth.json", ShareKind.Whole),
        new("recent-searches.json", ShareKind.Whole),
        new("lanrera_crews.json", ShareKind.Whole),
        new("reply-templates.json", ShareKind.Whole),
        new("business-cards.json", ShareKind.Whole),
        new("business-cards-meta.json", ShareKind.Whole),
        new("insight-ai-comments.json", ShareKind.Whole),
        new("sidebar-expanded.json", ShareKind.Whole),
        new("network-org-pending-delete.json", ShareKind.DictByKey),
    ];

    /// <summary>옮긴 항목 수와 실패한 항목 수 — 호출한 쪽이 표에 남길지 판단한다.</summary>
    public static (int Moved, int Failed) MoveAccountShare(string rootDir, string accountDir, AccountFileOwnership owned)
    {
        // Moved counts entries rather than files, so a folder entry that moved many files still
        // adds one.
        var moved = 0;
        var failed = 0;
        foreach (var e in Entries)
        {
            // A failure in one entry is caught here so the remaining entries are still tried, and
            // the old files stay in place for a later sign-in.
            try
            {
                moved += MoveEntry(e, Path.Combine(rootDir, e.Name), Path.Combine(accountDir, e.Name), owned);
            }
            catch (Exception ex)
            {
                failed++;
                Log.Warning("[계정폴더] 옛 공용 파일 이관 실패 — 옛 파일은 그대로(다음 로그인에 다시) entry={Entry} kind={Kind}", e.Name, ex.GetType().Name);
            }
        }
        // Nothing is logged when the account had nothing to move, so repeated sign-ins add no
        // noise.
        if (moved > 0 || failed > 0)
            Log.Information("[계정폴더] 옛 공용 파일 이관 — 옮긴 항목 {Moved} · 실패 {Failed}", moved, failed);
        return (moved, failed);
    }

    /// <summary>항목 하나를 옮긴다. 승자는 계정의 것(이미 자리 잡은 계정이 이긴다)이다.</summary>
    private static int MoveEntry(Entry e, string src, string dst, AccountFileOwnership owned)
    {
        switch (e.Kind)
        {
            case ShareKind.Folder:
                // 폴더는 파일마다 — 묶음 전체가 다른 계정의 것이 되면 안 된다.
                return Directory.Exists(src) ? MoveFolder(e, src, dst, owned) : 0;
            case ShareKind.ArrayByField:
                // Field is always set for every ArrayByField entry in the table, which is what
                // makes the null-forgiving operator hold.
                return File.Exists(src) ? SplitArray(src, dst, e.Field!, owned) : 0;
            case ShareKind.DictByKey:
                return File.Exists(src) ? SplitDict(src, dst, owned) : 0;
            default:
                return File.Exists(src) && MoveWhole(src, dst) ? 1 : 0;
        }
    }

    private static int MoveFolder(Entry e, string src, string dst, AccountFileOwnership owned)
    {
        var n = 0;
        // Folders without a Field move every file, so only use this for folders whose whole
        // contents already belong to this account.
        foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            if (e.Field is null || RecordIsMine(file, e, owned))
                if (MoveWhole(file, Path.Combine(dst, Path.GetRelativePath(src, file)))) n++;
        // 남은 빈 폴더를 지운다.
        foreach (var dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories)
                                     .OrderByDescending(d => d.Length))
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        // The root folder stays if any file was left behind, either because it belongs to another
        // account or because it clashed with different contents.
        if (!Directory.EnumerateFileSystemEntries(src).Any()) Directory.Delete(src);
        return n;
    }

    /// <summary>옮길 기록 하나가 계정의 것인지 — 읽지 못한 기록은 옮기지 않는다(남긴다).</summary>
    private static bool RecordIsMine(string file, Entry e, AccountFileOwnership owned)
    {
        try
        {
            // A record whose top level is not an object counts as not owned and is left behind.
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject obj) return false;
            var value = FieldOf(obj, e.Field!);
            return e.FieldIsWorkflow ? owned.OwnsWorkflow(value) : owned.OwnsAddress(value);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Debug("[계정폴더] 옛 기록 파일을 못 읽음 — 남긴다 entry={Entry} kind={Kind}", e.Name, ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Matching is case-insensitive, and a non-string value such as a number counts as null, which
    /// the ownership check then decides on.
    /// </summary>
    private static string? FieldOf(System.Text.Json.Nodes.JsonObject obj, string field)
    {
        foreach (var (key, node) in obj)
            if (string.Equals(key, field, StringComparison.OrdinalIgnoreCase))
                return node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        return null;
    }

    /// <summary>파일 하나를 옮긴다. 같은 이름·같은 내용이면 계정 쪽에 맡기고 옛 것을 지운다(이관이 되풀이돼도 한 번만 감).</summary>
    private static bool MoveWhole(string src, string dst)
    {
        if (File.Exists(dst))
        {
            // A differing file leaves the source in place and returns false, so the folder around
            // it is not deleted either.
            if (!SameBytes(src, dst)) return false; // 내용이 다르면 섞지 않는다 — 옛 사본을 둔 채 남긴다.
            File.Delete(src);
            return true;
        }
        // Path.GetDirectoryName only returns null for a root path, and dst is always a file path
        // under accountDir.
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        // 임시 이름으로 복사한 뒤 제자리로 옮긴다 — 도중에 끊겨도 반쯤 쓴 파일이 제자리에 남지 않는다.
        var partial = dst + ".moving-" + Guid.NewGuid().ToString("N");
        // File.Move without overwrite throws if dst appeared in the meantime, and the finally
        // block then removes the temporary copy.
        try { File.Copy(src, partial); File.Move(partial, dst); }
        finally { if (File.Exists(partial)) File.Delete(partial); }
        // The source is deleted only after dst is complete, so a crash can leave two copies but
        // never zero.
        File.Delete(src);
        return true;
    }

    private static bool SameBytes(string a, string b)
    {
        var fa = new FileInfo(a);
        var fb = new FileInfo(b);
        // Comparing lengths first avoids reading both files when their sizes already differ.
        return fa.Length == fb.Length && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
    }

    /// <summary>배열 기록 파일을 가른다 — 계정 몫 항목만 새 자리로 옮기고, 나머지는 원래 자리에 남긴다.</summary>
    private static int SplitArray(string src, string dst, string field, AccountFileOwnership owned)
    {
        if (JsonNode.Parse(File.ReadAllText(src)) is not JsonArray arr)
        {
            Log.Warning("[계정폴더] 옛 공용 파일 꼴이 다름(배열 아님) — 그대로 둔다 file={File}", Path.GetFileName(src));
            return 0;
        }
        var mine = new List<JsonNode?>();
        var rest = new JsonArray();
        foreach (var item in arr)
        {
            // Items are deep-cloned because a JsonNode can have only one parent. Null items are
            // dropped from both lists.
            if (item is JsonObject obj && owned.OwnsAddress(FieldOf(obj, field))) mine.Add(item.DeepClone());
            else if (item is not null) rest.Add(item.DeepClone());
        }
        // When no item belongs to this account, the source is not rewritten at all.
        if (mine.Count == 0) return 0;
        var into = File.Exists(dst)
            ? JsonNode.Parse(File.ReadAllText(dst)) as JsonArray ?? new JsonArray()
            : new JsonArray();
        // Deduplication compares serialized JSON text, so the same record with its properties in a
        // different order counts as different.
        var have = into.Select(n => n?.ToJsonString()).ToHashSet();
        foreach (var item in mine)
            if (have.Add(item!.ToJsonString())) into.Add(item);
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        // The destination is written before the source is trimmed. A crash in between leaves
        // duplicates, which the next run's hash check skips.
        AtomicFile.WriteAllText(dst, into.ToJsonString());
        if (rest.Count == 0) File.Delete(src);
        else AtomicFile.WriteAllText(src, rest.ToJsonString());
        return 1;
    }

    /// <summary>사전 기록 파일을 가른다 — 계정 몫 키만 새 자리로 옮기고(이미 있는 키는 계정 쪽이 이긴다), 나머지는 원래 자리에 남긴다.</summary>
    private static int SplitDict(string src, string dst, AccountFileOwnership owned)
    {
        if (JsonNode.Parse(File.ReadAllText(src)) is not JsonObject obj)
        {
            Log.Warning("[계정폴더] 옛 공용 파일 꼴이 다름(사전 아님) — 그대로 둔다 file={File}", Path.GetFileName(src));
            return 0;
        }
        // 키가 메일 주소다.
        var mineKeys = obj.Where(kv => owned.OwnsAddress(kv.Key)).Select(kv => kv.Key).ToList();

        if (mineKeys.Count == 0) return 0;

        var into = File.Exists(dst)
            ? JsonNode.Parse(File.ReadAllText(dst)) as JsonObject ?? new JsonObject()
            : new JsonObject();
        foreach (var k in mineKeys)
        {
            // A key the account already holds keeps its value, but the legacy key is still removed
            // from the source below.
            if (into.ContainsKey(k)) continue; // 계정 쪽이 이긴다.
            into[k] = obj[k]?.DeepClone();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        AtomicFile.WriteAllText(dst, into.ToJsonString());
        foreach (var k in mineKeys) obj.Remove(k);
        if (obj.Count == 0) File.Delete(src);
        else AtomicFile.WriteAllText(src, obj.ToJsonString());
        return 1;
    }

    /// <summary>남은 예전 자리 묶음의 수 — 로그인을 하지 않은 계정의 몫은 그대로 남는다(첫 로그인까지 기다림).</summary>
    public static int CountLeftover(string rootDir)
    {
        var n = 0;
        foreach (var e in Entries)
        {
            var src = Path.Combine(rootDir, e.Name);
            if (File.Exists(src)) n++;
            else if (Directory.Exists(src) && Directory.EnumerateFileSystemEntries(src).Any()) n++;
        }
        return n;
    }

    /// <summary>부팅 때 — 로그아웃한 계정의 자리를 비우고(<see cref="AccountDataFolder.EmptySignedOut"/>),
    /// 남은 옛 공용 항목 수를 기록에 남긴다.</summary>
    public static void ReportLeftoverAtBoot(string rootDir)
    {
        // This runs before the count, so its exceptions are not caught by the try block below.
        AccountDataFolder.EmptySignedOut(rootDir);
        try
        {
            var left = CountLeftover(rootDir);
            if (left > 0) Log.Information("[계정폴더] 옛 공용 파일 남음 entries={Left}(아직 로그인하지 않은 계정의 몫이면 정상)", left);
        }
        catch (Exception ex) {
            Log.Warning("[계정폴더] 옛 공용 파일 세기 실패 kind={Kind}", ex.GetType().Name);
        }
    }

    private sealed record Entry(string Name, ShareKind Kind, string? Field = null, bool FieldIsWorkflow = false);

    private enum ShareKind
    {
        Whole = 0,
        Folder = 1,
        ArrayByField = 2,
        DictByKey = 3,
    }
}
