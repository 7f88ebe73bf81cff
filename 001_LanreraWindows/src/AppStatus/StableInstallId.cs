/*
 * Returns an install identifier stored in a file under the telemetry support root and caches it
 * for the process. When the file is missing or blank, a new GUID in "N" form (32 hex digits) is
 * written atomically.
 */
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 재설치와 무관한 안정 식별자를 별도 파일에 보관합니다.
/// </summary>
internal static class StableInstallId
{
    private const string FileName = "stable_install_user_id.txt";
    private static readonly object Lk = new();
    private static string? _cached;

    public static string UserId()
    {
        // The lock makes concurrent first calls share a single identifier.
        lock (Lk)
        {
            if (_cached is not null)
                return _cached;
            try
            {
                var root = TelemetryRuntime.AppSupportRoot;
                Directory.CreateDirectory(root);
                var p = Path.Combine(root, FileName);
                if (File.Exists(p))
                {
                    // Whitespace-only content is treated as missing, so a new ID is generated.
                    var raw = File.ReadAllText(p).Trim();
                    if (!string.IsNullOrEmpty(raw))
                    {
                        _cached = raw;
                        return raw;
                    }
                }

                var id = Guid.NewGuid().ToString("N");
                AtomicFile.WriteAllText(p, id);
                _cached = id;
                return id;
            }
            catch
            {
                // If file access fails, the new ID is cached only in memory, so a later process
                // will try the file again.
                _cached = Guid.NewGuid().ToString("N");
                return _cached;
            }
        }
    }
}
