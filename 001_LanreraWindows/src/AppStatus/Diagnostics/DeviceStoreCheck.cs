using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.AppStatus.Diagnostics;

// 이 PC 저장소 상태 점검 — 깨진 사본·치우지 못한 임시·임시 사본·옛 꼴·고아 파일.
public static class DeviceStoreCheck
{
    // 파일시스템 훑기는 재귀로 돌고, 3 단까지만 내려간다.
    private static readonly System.IO.EnumerationOptions Scan = new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 3,
        IgnoreInaccessible = true,
        AttributesToSkip = System.IO.FileAttributes.None,
    };

    /// <summary>저장 루트 귀퉁이 파일과 임시 사본 폴더를 센다 (부팅 점검과 자동 점검이 같이 쓴다).</summary>
    public static FileCounts ScanFiles(string root, string tempRoot)
    {
        int corrupt = CountByPattern(root, "*.corrupt-*");   // 손상 사본 — 격리됐다는 발자국
        int strays = CountByPattern(root, "*.tmp");          // 안 치운 임시
        int temp = 0; long tempBytes = 0;                    // 첨부 임시 사본 — 갯수와 용량
        if (!string.IsNullOrEmpty(tempRoot) && System.IO.Directory.Exists(tempRoot))
        {
            try
            {
                // Counts and bytes accumulate as files are enumerated, so a failure partway
                // through keeps the partial totals instead of resetting them.
                foreach (var f in new System.IO.DirectoryInfo(tempRoot).EnumerateFiles("*", Scan))
                { temp++; tempBytes += f.Length; }
            }
            catch (Exception ex) { Serilog.Log.Debug("[기기 점검] 임시 사본 세기 실패 — 센 만큼만 code={Code}", ex.GetType().Name); }
        }
        return new(corrupt, strays, temp, tempBytes);
    }

    private static int CountByPattern(string root, string pattern)
    {
        // A missing root or any enumeration error yields 0, so an unreadable folder looks the same
        // as a clean one.
        try { return System.IO.Directory.Exists(root) ? System.IO.Directory.EnumerateFiles(root, pattern, Scan).Count() : 0; }
        catch (Exception ex) { Serilog.Log.Debug("[기기 점검] 파일 세기 실패 pattern={Pattern} code={Code}", pattern, ex.GetType().Name); return 0; }
    }

    /// <summary>짝 잃은 메일 DB 부속 파일(-wal/-shm)과, 계정 목록이 주어지면 등록되지 않은 계정의 메일 DB 를 센다.</summary>
    public static int CountOrphanFiles(string root, IReadOnlyCollection<string>? accountEmails)
    {
        try
        {
            if (!System.IO.Directory.Exists(root)) return 0;
            // Top level only, unlike the recursive Scan; names containing ".parked-" are left out
            // of both the base set and the orphan count.
            var names = System.IO.Directory.EnumerateFiles(root, "EmailModel-*.db*", System.IO.SearchOption.TopDirectoryOnly)
                .Select(System.IO.Path.GetFileName).Where(n => n is not null && !n.Contains(".parked-", StringComparison.Ordinal)).Select(n => n!).ToList();
            // Only names ending exactly in ".db" are bases; "-wal" and "-shm" files are matched
            // against this set in the loop below, case-insensitively.
            var dbs = names.Where(n => n.EndsWith(".db", StringComparison.Ordinal)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            int orphan = 0;
            foreach (var n in names)
                if (!dbs.Contains(n))
                {
                    // .db 와 -wal/-shm 을 계정 하나로 센다 — 짝이 끝나는 자리에서 줄 긋기.
                    var cut = n.IndexOf(".db", StringComparison.Ordinal);
                    // A side file counts as orphaned when it has no ".db" in its name or its base
                    // database is absent; e.g. "EmailModel-a.db-wal" is paired when
                    // "EmailModel-a.db" exists, so a database and its side files count once.
                    if (cut < 0 || !dbs.Contains(n[..(cut + ".db".Length)])) orphan++;
                }
            // Null means no account list is known (for example at boot), so only unpaired side
            // files are counted; an empty list counts every database.
            if (accountEmails is not null)
            {
                // Account file names are rebuilt through SafeEmailFileName so that they compare
                // against names on disk the same way the stores are named.
                var mine = accountEmails.Select(e => "EmailModel-" + AppPaths.SafeEmailFileName(e) + ".db").ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Any base database whose name matches no registered account adds one, on top of
                // the unpaired side files counted above.
                orphan += dbs.Count(b => !mine.Contains(b));
            }
            return orphan;
        }
        catch (Exception ex) { Log.Debug("[기기 점검] 고아 파일 세기 실패 — 0 으로 둔다 code={Code}", ex.GetType().Name); return 0; }
    }

    /// <summary>로컬 저장소에 남아 있는 옛 꼴 흔적. 있으면 이전기를 손보라는 신호.</summary>
    public static IReadOnlyList<string> LegacyForms(string root)
    {
        var found = new List<string>();
        try
        {
            if (System.IO.File.Exists(System.IO.Path.Combine(root, "secrets", "index.txt"))) found.Add("secrets_index");
            if (System.IO.File.Exists(System.IO.Path.Combine(root, "WorkflowStore.db"))) found.Add("workflow_shared_db");
            var ledger = System.IO.Path.Combine(root, "ai-backfill-ledger.json");
            if (System.IO.File.Exists(ledger))
                using (var reader = new System.IO.StreamReader(ledger)) { if (reader.ReadToEnd().TrimStart().StartsWith('[')) found.Add("backfill_ledger_list"); }   // 원장 — 배열 꼴
        }
        catch (Exception ex) { Serilog.Log.Debug("[기기 점검] 옛 꼴 확인 실패 code={Code}", ex.GetType().Name); }
        return found;
    }

    /// <summary>워크플로 DB 체계 어긋남 점검 — 열린 계정이 없거나 닫힌 저장소면 null.</summary>
    public static async Task<SchemaReconcileReport?> SchemaMissingAsync(IDbContextFactory<WorkflowDbContext>? factory)
    {
        // A closed account factory returns null before CreateDbContext, so this check never
        // creates a database file.
        if (factory is null || factory is Lanrera.Windows.WorkflowEngine.Store.AccountWorkflowDbFactory { IsOpen: false }) return null;   // 로그인 전·열린 계정 없음 — DB 를 만들지도 않는다
        await using var db = factory.CreateDbContext();
        if (db.IsClosedStore) return null;
        // The false argument is passed as-is to ReconcileAsync; its result is reported as counts
        // of missing tables, columns and indexes.
        return await SqliteModelSchema.ReconcileAsync(db, "[기기 점검]", false).ConfigureAwait(false);
    }

    /// <summary>계정 DB 하나의 중복군 수 — 같은 msgid·폴더 역할을 가진 메일 묶음.</summary>
    public static async Task<int> DuplicateMailRowsAsync(EmailDbContext ctx, CancellationToken ct)
    {
        // 중복이 있을 수 없는 메일(msgid 없음)은 대조에서 뺀다.
        var groups = ctx.Emails.AsNoTracking().Where(e => e.RfcMessageID != null && e.RfcMessageID != "")
            .GroupBy(e => new { e.RfcMessageID, e.FolderRole }).Where(g => g.Count() > 1);
        return await groups.CountAsync(ct).ConfigureAwait(false);
    }

    /// <summary>모든 계정 DB 의 중복군 합. 기기 단위라 열린 계정만 세지 않는다.</summary>
    /// <returns>중복군 합과 센 계정 수. 서비스가 없으면 no_service.</returns>
    public static async Task<object> ReadMailDuplicatesAsync(IServiceProvider? services, CancellationToken ct)
    {
        var users = services?.GetService<IUserRepository>();           // 로그인 중에만 — 등록된 계정 목록의 출처
        var persistence = services?.GetService<PersistenceController>(); // 작업공간 경로 결정(열린 계정·바탕)
        // Both services exist only while signed in; without them an error object is returned
        // instead of zero counts.
        if (users is null || persistence is null) return new { error = "no_service" };
        int total = 0, accounts = 0;
        foreach (var u in await users.ListAllAsync(ct).ConfigureAwait(false))
        {
            // Accounts with a blank email are skipped and not added to the accounts count.
            if (string.IsNullOrWhiteSpace(u.Email)) continue;
            // Every registered account's store is opened, not just the open one, so the total
            // covers the whole device.
            await using var ctx = persistence.OpenStoreFor(u.Email).Create();
            total += await DuplicateMailRowsAsync(ctx, ct).ConfigureAwait(false);
            accounts++;
        }
        return new { total, accounts };
    }

    /// <summary>기기 상태 + 체계 어긋남 — 직접 점검·자동 수집이 공유하는 한 읽기.</summary>
    public static async Task<object> ReadStateAsync(IServiceProvider services, CancellationToken ct)
    {
        var root = AppDataFolder.Root;
        var files = ScanFiles(root, AppDataFolder.TempRoot);
        var schema = await SchemaMissingAsync(services?.GetService<IDbContextFactory<WorkflowDbContext>>()).ConfigureAwait(false);
        // 로그인 중이면 등록된 계정 이메일을 넘겨 등록되지 않은 계정의 메일 DB 도 센다.
        IReadOnlyCollection<string>? accountEmails = null;
        // Without a user repository accountEmails stays null, so unregistered account databases
        // are not counted.
        if (services?.GetService<IUserRepository>() is { } users)
            accountEmails = (await users.ListAllAsync(ct).ConfigureAwait(false)).Select(u => u.Email).Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        var orphans = CountOrphanFiles(root, accountEmails);
        return new
        {
            orphanFiles = orphans,
            corruptCopies = files.CorruptCopies, strayTmp = files.TmpLeftovers,
            tempCopies = files.TempCopies, tempCopyBytes = files.TempCopyBytes,
            legacyForms = LegacyForms(root),
            schemaMissing = schema is null ? (int?)null : schema.Tables + schema.Columns + schema.Indexes,
            schemaFailed = schema?.Failed,
        };
    }

    /// <summary>부팅 때 한 줄 — 치워지지 않은 흔적이 있으면 경고로.</summary>
    public static void LogAtBoot(string root, string tempRoot)
    {
        try
        {
            var files = ScanFiles(root, tempRoot);
            var legacy = LegacyForms(root);
            var orphans = CountOrphanFiles(root, null);
            // Leftover .tmp files and temp copies alone never raise a warning; only corrupt
            // copies, legacy forms or orphans do.
            if (files.CorruptCopies > 0 || legacy.Count > 0 || orphans > 0)
                Log.Warning("[기기 점검] 손상 사본 {Corrupt} · 안 치운 임시 {Tmp} · 임시 사본 {Copies}개 {Bytes}B · 옛 꼴 [{Legacy}] · 고아 파일 {Orphans}",
                    files.CorruptCopies, files.TmpLeftovers, files.TempCopies, files.TempCopyBytes, string.Join(",", legacy), orphans);
            else Log.Information("[기기 점검] 손상 사본 0 · 안 치운 임시 {Tmp} · 임시 사본 {Copies}개 {Bytes}B · 옛 꼴 0건 · 고아 파일 0", files.TmpLeftovers, files.TempCopies, files.TempCopyBytes);
        }
        catch (Exception ex) { Log.Warning("[기기 점검] 실패 — 다음 시작에 다시 code={Code}", ex.GetType().Name); }
    }

    public sealed record FileCounts(int CorruptCopies, int TmpLeftovers, int TempCopies, long TempCopyBytes);
}
