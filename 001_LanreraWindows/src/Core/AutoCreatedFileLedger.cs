#nullable enable

using G = Lanrera.Windows.EmailControl.GuardedJsonFile<System.Collections.Generic.List<string>>;

namespace Lanrera.Windows.Core;

public static class AutoCreatedFileLedger
{
    internal const string FileName = "auto-created-files.json";

    static readonly object s_gate = new();

    // 자동표 폴더 — 문서 폴더(또는 documentsRoot) 아래의 Lanrera 폴더.
    public static string AutoFolder(string? documentsRoot = null) =>
        Path.Combine(documentsRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lanrera");

    // 이 파일이 자동표 폴더 안의 .csv·.xlsx 파일인가.
    internal static bool IsAutoSlot(string path, string? documentsRoot = null)
    {
        // Both sides go through GetFullPath so that relative paths and ".." segments are compared
        // in one form.
        string full = Path.GetFullPath(path);
        // The trailing separator keeps a sibling folder whose name starts with "Lanrera" from
        // matching the prefix.
        string folder = Path.GetFullPath(AutoFolder(documentsRoot))
                      + Path.DirectorySeparatorChar;
        if (!full.StartsWith(folder, StringComparison.Ordinal)) return false;
        string ext = Path.GetExtension(full);
        return ext.Equals(".csv", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase);
    }

    // 장부(JSON 안 경로 배열)에 path의 전체 경로를 추가한다. path가 이미 있는 파일이면 아무 일도 없고
    // false를 돌려준다. 장부에 이미 적혀 있으면 true, 새로 적으면 저장 결과를 돌려준다. 실패해도
    // 돌리던 일은 건드리지 않고 경고만 남긴 뒤 false를 돌려준다.
    public static bool RecordIfNew(string path, string? ledgerPath = null)
    {
        try
        {
            // Only a path that does not exist yet is recorded, so a file the user already had is
            // never claimed as auto-created.
            if (File.Exists(path)) return false;   // 이미 있던 파일 — 장부에 넘기지 않는다
            // One lock around load, change and save, so two concurrent calls in this process
            // cannot each load the old list and drop the other's entry.
            lock (s_gate)
            {
                string target = ledgerPath ?? AccountDataFolder.PathFor(FileName);
                var guarded = new G(() => target, "auto-created-files");
                // A missing or unreadable ledger starts as an empty list.
                var list = guarded.Load() ?? [];
                string full = Path.GetFullPath(path);
                // Paths are matched case-sensitively, so the same file written with different
                // casing becomes a second entry.
                if (list.Contains(full, StringComparer.Ordinal))
                    return true;
                list.Add(full);
                return guarded.Save(() => list);
            }
        }
        catch (Exception ex)
        {
            // path는 남기지 않는다 — 예외 종류 이름만.
            Serilog.Log.Warning("[자동표] 표식을 못 남김 — 계정 삭제 때 이 표는 남는다 code={Code}",
                ex.GetType().Name);
            // Any failure, including a failed save, is reported as false and never thrown to the
            // caller.
            return false;
        }
    }
    // 계정을 지울 때 — 그 계정 폴더의 장부에 적힌 자동표 파일을 지우고 장부도 지운다. 자동표 폴더 밖을
    // 가리키는 줄은 건드리지 않는다. (지운 수, 못 지운 수)를 돌려준다.
    public static (int deleted, int failed) PurgeForAccount(string rootDir, string accountKey, string? documentsRoot = null)
    {
        int deleted = 0, failed = 0;
        try
        {
            lock (s_gate)
            {
                string ledger = Path.Combine(AccountDataFolder.FolderFor(rootDir, accountKey), FileName);
                if (!File.Exists(ledger)) return (0, 0);
                var list = new G(() => ledger, "auto-created-files").Load() ?? [];
                foreach (string path in list)
                {
                    // Only files still inside the auto folder are removed; a path outside it was
                    // never created by the app.
                    if (!IsAutoSlot(path, documentsRoot) || !File.Exists(path)) continue;
                    try { File.Delete(path); }
                    catch (Exception ex) { Serilog.Log.Debug("[자동표] 지우기 실패 code={Code}", ex.GetType().Name); }
                    if (File.Exists(path)) failed++; else deleted++;
                }
                try { File.Delete(ledger); }
                catch (Exception ex) { failed++; Serilog.Log.Warning("[자동표] 장부를 못 지움 code={Code}", ex.GetType().Name); }
            }
        }
        catch (Exception ex)
        {
            failed++;
            Serilog.Log.Warning("[자동표] 장부를 못 읽음 — 자동표를 지우지 못했다 code={Code}", ex.GetType().Name);
        }
        return (deleted, failed);
    }
}
