using System.Globalization;
using System.IO;
using Serilog;

namespace Lanrera.Windows.Core;

/// <summary>
/// 계정이 사라져 로컬 DB가 지워지기 전에 그 저장소를 격리 폴더에 남긴다. 작은 저장소는 격리 폴더에
/// <b>사본만</b> 뜨고, 큰 저장소는 격리 폴더로 <b>이동</b>해서 치운다.
/// </summary>
/// <remarks>
/// <para>
/// 격리분은 타임스탬프 이름의 폴더(<see cref="StampFormat"/>)에 놓이며, 보존기간
/// (<see cref="RetentionDays"/>, 설정 <c>device.account_gone_quarantine</c>, 기본 14일)이 지나면
/// 새 격리 폴더를 만들 때 지워진다(<see cref="PruneExpired"/>).
/// </para>
/// <para>
/// 저장소 원본은 <c>-wal</c>·<c>-shm</c> 쌍 파일과 함께 다룬다. 로그에는 스토어 종류와 개수만 남기고
/// 경로는 남기지 않는다.
/// </para>
/// </remarks>
internal static class AccountGoneQuarantine
{
    /// <summary>격리 폴더 루트 이름.</summary>
    internal const string RootName = "Quarantine-AccountGone";

    /// <summary>복사하지 않고 이동할 큰 저장소 기준(256MB) — 사본이 또 디스크를 먹으면 안 된다.</summary>
    internal const long CopyThresholdBytes = 256L * 1024 * 1024;

    /// <summary>저장소 파일 확장자.</summary>
    private const string StoreSuffix = ".db";

    /// <summary>
    /// 보존 기간(일) — 설정 <c>device.account_gone_quarantine</c>(기본 <c>14</c>).
    /// 보존기간이 차면 다음 격리 때 실제로 파일을 지운다(<see cref="PruneExpired"/>).
    /// </summary>
    internal static readonly int RetentionDays = Utilities.RetentionPolicy.KeepDays(
        "device.account_gone_quarantine", 14);

    /// <summary>저장소 원본 + 반드시 함께 옮기는 쌍 파일 — 따로 두면 원본과 어긋난다.</summary>
    private static readonly string[] Sidecars = ["", "-wal", "-shm"];

    /// <summary>격리 폴더의 전체 경로 — 루트를 써서 정리하는 쪽이 만들기 쪽과 어긋나지 않게 한 곳에서 둔다.</summary>
    internal static string RootPath(string rootDir) => Path.Combine(rootDir, RootName);

    /// <summary>
    /// 보존기간이 지난 격리 항목(폴더·파일)을 지운다 — 격리 폴더를 만들 때(<see cref="CreateDirectory"/>)
    /// 그 안에서 함께 돈다. 지우는 기준은 항목의 <b>생성</b> 시각(<b>UTC</b>)이다.
    /// 날짜를 읽을 수 없는 항목은 남긴다. 지우기에 실패한 항목은 건너뛰고 센다 — 다음 번에
    /// 다시 시도된다.
    /// </summary>
    internal static QuarantinePruneResult PruneExpired(
        string rootDir, int? retentionDays = null, DateTime? nowUtc = null,
        Func<string, DateTime?>? createdUtc = null)
    {
        var root = RootPath(rootDir);
        string[] entries;
        try
        {
            if (!Directory.Exists(root))
                return default;
            entries = Directory.GetFileSystemEntries(root);
        }
        catch (Exception ex)
        {
            // 루트를 못 읽으면 아무것도 지우지 않는다 — 지울 근거를 모르는 상태다.
            Log.Warning("[격리] 보존기간 정리 — 격리 루트를 못 읽음(아무것도 지우지 않는다) kind={Kind}", ex.GetType().Name);
            // Returns Failed 1 with Examined 0, so the caller's summary line, which only logs when
            // Examined is above 0, stays silent. The warning above is the only trace.
            return new QuarantinePruneResult(0, 0, 0, 1);
        }

        // Retention is counted from the UTC creation time. With 14 days and a now of 15 Mar 12:00
        // UTC, the cutoff is 1 Mar 12:00 UTC, and an item created at 11:59 that day is older than
        // the cutoff and is deleted.
        var cutoff = (nowUtc ?? DateTime.UtcNow) - TimeSpan.FromDays(retentionDays ?? RetentionDays);
        var readCreated = createdUtc ?? ReadCreatedUtc;
        int pruned = 0, unknownDate = 0, failed = 0;
        foreach (var item in entries)
        {
            var created = readCreated(item);
            if (created is null)
            {
                unknownDate++;          // 생성 시각을 모름 — 지우기보다 남기고 기록한다.
                continue;
            }

            // An item created exactly at the cutoff is kept. Only an item strictly older than the
            // cutoff is deleted.
            if (created.Value >= cutoff)
                continue;

            try
            {
                // 파일과 폴더를 모두 지운다.
                if (Directory.Exists(item)) Directory.Delete(item, recursive: true);
                else File.Delete(item);
                pruned++;
            }
            catch (Exception ex)
            {
                failed++;
                Log.Warning("[격리] 보존기간 지난 사본을 못 지움 folder={Folder} kind={Kind}",
                    Path.GetFileName(item), ex.GetType().Name);
            }
        }

        // 경로는 남기지 않고 개수만.
        return new QuarantinePruneResult(entries.Length, pruned, unknownDate, failed);
    }

    /// <summary>
    /// 항목의 생성 시각(UTC). 못 읽은 이유는 Debug 로만, 파일 이름만 남긴다.
    /// </summary>
    private static DateTime? ReadCreatedUtc(string path)
    {
        try
        {
            // This checks for a directory first, so a quarantine folder gets its directory
            // creation time and a loose file gets the file's own creation time.
            var created = Directory.Exists(path)
                ? Directory.GetCreationTimeUtc(path)
                : File.GetCreationTimeUtc(path);
            // 생성 시각이 비정상(예: 1601)이면 모름 취급 — 날짜를 잘못 읽어 바로 없애는 쪽보다 남기는 쪽.
            return created.Year > 1601 ? created : null;
        }
        catch (Exception ex)
        {
            var name = Path.GetFileName(path);     // 전체 경로는 로그에 남기지 않고 파일 이름만
            Log.Debug("[격리] 생성 시각을 못 읽음 — 남긴다 folder={Folder} kind={Kind}", name, ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// 이번 격리분의 폴더를 만든다 — 타임스탬프 이름으로 시점을 분별한다(여러 번 격리되어도 폴더가 갈라져 뒤집어쓰지 않게).
    /// 만들기에 실패하면 <c>null</c>.
    /// </summary>
    internal static string? CreateDirectory(
        string rootDir, int? retentionDays = null, DateTime? nowLocal = null,
        Func<string, DateTime?>? createdUtc = null)
    {
        var now = nowLocal ?? DateTime.Now;

        // 새 격리분을 얹기 전에 보존기간이 지난 사본부터 치운다 — 이 경로가 있어서 격리 사본이
        // 쌓이기만 하지 않는다. 정리가 실패해도 만들기는 계속한다.
        var retention = PruneExpired(rootDir, retentionDays, now.ToUniversalTime(), createdUtc);
        // A missing or empty root gives Examined 0, so the first quarantine writes no retention
        // line.
        if (retention.Examined > 0)
        {
            Log.Information("[격리] 보존기간 정리 — 훑음 {Examined} · 지움 {Pruned} · 날짜 몰라 남김 {Unknown} · 실패 {Failed}",
                retention.Examined, retention.Pruned, retention.KeptUnknownDate, retention.Failed);
        }

        // The folder name uses local time with one-second resolution. Two quarantines in the same
        // second share one folder, and in that case the copy and move steps skip names that
        // already exist.
        var dir = Path.Combine(RootPath(rootDir), now.ToString(StampFormat, CultureInfo.InvariantCulture));
        try
        {
            Directory.CreateDirectory(dir);
            return dir;
        }
        catch (Exception ex)
        {
            Log.Warning("[격리] 폴더를 못 만듦 — 사본 없이 진행 kind={Kind}", ex.GetType().Name);
            return null;
        }
    }

    internal const string StampFormat = "yyyyMMdd-HHmmss";

    /// <summary>
    /// 지워지려는 로컬 DB 중 작은 저장소를 격리 폴더로 비파괴 복사하고, 큰 저장소는 목록으로 돌려준다.
    /// </summary>
    /// <remarks>
    /// 잠긴 파일은 공유 읽기 스트림으로 다시 복사한다. 목적지에 이미 같은 이름의 파일이 있으면 건너뛴다.
    /// </remarks>
    internal static QuarantineSnapshot CopySmallStores(
        string rootDir, string destination, long copyThresholdBytes = CopyThresholdBytes,
        IReadOnlySet<string>? skip = null)          // 사본에서 뺄 다른 계정의 저장소 파일 이름
    {
        var large = new List<string>();
        int copied = 0, failed = 0, skippedByName = 0;

        string[] files;
        try
        {
            files = Directory.GetFiles(rootDir);
        }
        catch (Exception ex)
        {
            // 폴더를 못 읽으면 남길 사본이 없다.
            Log.Warning("[격리] 앱 데이터 폴더를 못 읽음 — 사본 0 kind={Kind}", ex.GetType().Name);
            // The destination is still returned with an empty large list. Move then does nothing,
            // and the single failure is recorded.
            return new QuarantineSnapshot(destination, large, 0, 1);
        }

        foreach (var item in files)
        {
            // Only files ending in .db start a store. The -wal and -shm files are picked up
            // through their owning .db and never on their own.
            if (!item.EndsWith(StoreSuffix, StringComparison.OrdinalIgnoreCase))
                continue;

            var name = Path.GetFileName(item);
            // The skip set is matched against the bare file name, not the full path.
            if (skip is not null && skip.Contains(name))
            {
                skippedByName++;            // 다른 계정의 저장소 — 사본을 뜨지 않는다
                continue;
            }

            long length;
            try
            {
                length = new FileInfo(item).Length;
            }
            catch (Exception ex)
            {
                // 크기를 모르면 작은 쪽으로 보고 복사한다.
                Log.Information("[격리] 스토어 크기를 못 읽음 — 복사로 진행 store={Kind} kind={Err}",
                    StoreKind(name), ex.GetType().Name);
                // A store whose length cannot be read is counted as size 0. It falls under any
                // non-negative threshold and is copied rather than moved.
                length = 0;
            }

            // A store exactly at the threshold (256 MB by default) is still copied. Only a
            // strictly larger store goes on the move list.
            if (length > copyThresholdBytes)
            {
                large.Add(item);
                continue;
            }

            // The empty suffix handles the .db file itself, and the -wal and -shm files follow it,
            // each counted on its own. A store whose three files all exist adds 3 to Copied.
            foreach (var suffix in Sidecars)
            {
                var src = item + suffix;
                // A sidecar may be missing, for example after a clean checkpoint. A missing
                // sidecar is skipped and is not counted as a failure.
                if (!File.Exists(src)) continue;

                var dst = Path.Combine(destination, name + suffix);
                if (File.Exists(dst)) continue;     // 먼저 있던 사본을 보존

                try
                {
                    CopyFile(src, dst);
                    copied++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.Warning("[격리] 사본 실패 store={Kind} part={Part} kind={Err}",
                        StoreKind(name), suffix.Length == 0 ? "db" : suffix.TrimStart('-'), ex.GetType().Name);
                }
            }
        }

        if (skippedByName > 0)
            Log.Information("[격리] 다른 계정 저장소 {Skipped}개는 사본에서 뺌(이 계정 것만 사본)", skippedByName);

        return new QuarantineSnapshot(destination, large, copied, failed);
    }

    /// <summary>
    /// 큰 저장소를 격리 폴더로 이동한다 — 복사는 디스크를 먹는다. 이동이면 원본이 격리 폴더에
    /// 한 벌만 남고, 그 한 벌도 보존기간이 지나면 지운다(<see cref="PruneExpired"/>).
    /// 목적지에 이미 같은 이름의 파일이 있으면 건너뛴다. 이동 결과는 개수만 돌려준다.
    /// 호출자는 <see cref="CopySmallStores"/> 가 돌려준 <see cref="QuarantineSnapshot"/> 을 넘긴다.
    /// </summary>
    internal static (int Moved, int MoveFailed) MoveLargeStores(QuarantineSnapshot snapshot)
    {
        int moved = 0, moveFailed = 0;
        // Each large store is moved with its sidecars, one part at a time. If a move fails
        // partway, some parts end up in quarantine while the others stay at the source.
        foreach (var item in snapshot.LargeStores)
        {
            var name = Path.GetFileName(item);
            foreach (var suffix in Sidecars)
            {
                var src = item + suffix;
                if (!File.Exists(src)) continue;

                var dst = Path.Combine(snapshot.Destination, name + suffix);
                if (File.Exists(dst)) continue;     // 타임스탬프 폴더라 겹칠 일은 없다 — 겹치면 먼저 있던 것을 보존

                try
                {
                    // File.Move leaves no copy behind at the source, so a successful part exists
                    // only in the quarantine folder until it is pruned.
                    File.Move(src, dst);
                    moved++;
                }
                catch (Exception ex)
                {
                    moveFailed++;
                    Log.Warning("[격리] 이동 실패 — wipe 가 지운다 store={Kind} part={Part} kind={Err}",
                        StoreKind(name), suffix.Length == 0 ? "db" : suffix.TrimStart('-'), ex.GetType().Name);
                }
            }
        }

        return (moved, moveFailed);
    }

    /// <summary>
    /// 로그용 스토어 종류 라벨 — 원칙: 스토어 종류만 남기고 파일 이름에 섞인 주소는 버린다.
    /// </summary>
    private static string StoreKind(string fileName)
    {
        // 알려진 이름만 남기고, 모르는 값이면 other 로 묶는다.
        if (fileName.StartsWith("EmailModel-", StringComparison.OrdinalIgnoreCase))
            return "EmailModel";

        if (fileName.StartsWith("WorkflowStore-", StringComparison.OrdinalIgnoreCase))
            return "WorkflowStore";

        var stem = Path.GetFileNameWithoutExtension(fileName);
        // Names that match only through a prefix above are already labelled. This check handles
        // exact stems, and anything else is logged as "other" so that no account text reaches the
        // log.
        return stem is "UserStore" or "WorkflowStore" or "FailedUIDCache" ? stem : "other";
    }

    /// <summary>파일을 지우거나 옮기지 않고 사본만 만든다. 잠긴 파일은 공유 읽기 스트림으로 다시 복사한다.</summary>
    private static void CopyFile(string src, string dst)
    {
        try
        {
            // With overwrite false, an existing destination throws an IOException. That exception
            // is caught below and the copy is then redone through FileMode.Create.
            File.Copy(src, dst, overwrite: false);
        }
        catch (IOException ex) when (File.Exists(src))
        {
            // 잠긴 파일 — 쓰기 허용 공유로 열어 다시 복사한다.
            Log.Debug("[격리] File.Copy 실패 — 공유 읽기 스트림으로 다시 kind={Kind}", ex.GetType().Name);
            // FileShare.ReadWrite | FileShare.Delete lets the file be opened even while the live
            // database holds it open for writing. The copy may therefore catch the file partway
            // through a write.
            using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
        }
    }
}

/// <summary>
/// 격리 복사의 결과 — 목적지, 이동할 큰 저장소 목록, 복사한 개수와 실패한 개수.
/// </summary>
internal sealed record QuarantineSnapshot(
    string Destination,
    IReadOnlyList<string> LargeStores,
    int Copied,
    int Failed);

/// <summary>보존기간 정리의 결과 — 개수만 남긴다(경로는 남기지 않는다).</summary>
internal readonly record struct QuarantinePruneResult(
    int Examined,
    int Pruned,
    int KeptUnknownDate,
    int Failed);
