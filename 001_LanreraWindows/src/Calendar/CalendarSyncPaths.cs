using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// 캘린더 동기화 상태 파일 전용 폴더.
/// </summary>
internal static class CalendarSyncPaths
{
    // 계정별 데이터 폴더 아래에 둔다.
    private static string Dir => AccountDataFolder.DirUnder(AppDataFolder.Root, "calendar-sync");

    /// <summary>
    /// The folder comes from the account data path, so each account gets its own state files.
    /// </summary>
    public static string File(string name) => System.IO.Path.Combine(Dir, name);

    public static void Delete(string path)
    {
        try
        {
            // A missing file is treated as already deleted and is not logged.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
        catch (Exception ex)
        {
            // 남아 있으면 다음 읽기 때 다시 처리된 변경으로 보일 수 있다. 숨기지 않는다.
            var file = System.IO.Path.GetFileName(path);
            // Failure only logs; callers such as Clear return normally even though the file is
            // still there.
            Log.Warning("[CalendarSyncPaths] 파일 삭제 실패 — 남아 있다 file={File} code={Code}", file, ex.GetType().Name);
        }
    }
}
