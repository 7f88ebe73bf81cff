using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Core;

/// <summary>
/// 예약된 지움 표시의 둘째 자리 — 이룸 폴더(첫 자리)에 못 쓸 때 쓴다.
/// </summary>
internal static class PendingMarkerFallback
{
    /// <summary>둘째 자리 폴더 — 사용자 임시 폴더 아래에, 이룸 폴더 경로의 SHA-256 앞 16자리마다 따로 둔다.</summary>
    internal static string DirFor(string rootDir)
    {
        // The full path is hashed so different spellings of the same root share one folder.
        // Sixteen hex characters means 64 bits of the hash, for example "3f9a…" cut to 16
        // characters.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(rootDir)))).Substring(0, 16).ToLowerInvariant();
        return Path.Combine(Path.GetTempPath(), AppDataFolder.FolderName + ".markers", key);
    }

    /// <summary>
    /// 둘째 자리에 쓴다 — 성공하면 true. 폴더를 못 만들거나 못 쓰면 false.
    /// </summary>
    internal static bool Write(string rootDir, string markerName, string text)
    {
        try
        {
            var dir = DirFor(rootDir);
            Directory.CreateDirectory(dir);
            // Limits the folder to its owner on Unix. On Windows this throws
            // PlatformNotSupportedException, which is handled here.
            try { File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
            catch (PlatformNotSupportedException)
            {
                Log.Debug("[PendingMarker] 이 OS 에는 폴더 권한 칸이 없다 — 사용자 임시 폴더가 이미 사용자 전용이다");
            }
            AtomicFile.WriteAllText(Path.Combine(dir, markerName), text);
            // Success is logged as a warning because reaching this fallback means the primary
            // location could not be written.
            Log.Warning("[PendingMarker] 첫 자리에 못 써 둘째 자리에 남김 marker={Marker}", markerName);
            return true;
        }
        catch (Exception ex)
        {
            // Every failure is turned into false so the caller decides what to do, and no
            // exception reaches it.
            Log.Error("[PendingMarker] 둘째 자리에도 못 씀 — 다음 시작이 지울 단서가 없다 marker={Marker} kind={Kind}",
                markerName, ex.GetType().Name);
            return false;
        }
    }

    /// <summary>둘째 자리를 읽는다 — 없거나 못 읽으면 null.</summary>
    internal static string? TryRead(string rootDir, string markerName)
    {
        var path = Path.Combine(DirFor(rootDir), markerName);
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception ex)
        {
            Log.Warning("[PendingMarker] 둘째 자리를 읽지 못함 marker={Marker} kind={Kind}", markerName, ex.GetType().Name);
            return null;
        }
    }

    /// <summary>둘째 자리를 지운다 — 없으면 그대로 넘어간다.</summary>
    internal static void Delete(string rootDir, string markerName)
    {
        var path = Path.Combine(DirFor(rootDir), markerName);
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex)
        {
            Log.Warning("[PendingMarker] 둘째 자리를 지우지 못함 marker={Marker} kind={Kind}", markerName, ex.GetType().Name);
        }
    }
}
