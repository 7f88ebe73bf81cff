/*
 * Keeps two per-calendar maps in JSON files: the last sync time as Unix seconds, and a delta link
 * string. Every setter and clear loads the whole file, changes one key and writes it back
 * atomically, all under the lock. A missing or unreadable file loads as empty, which makes the
 * next sync start from scratch. ClearAll deletes both files.
 */
using System.IO;
using System.Text.Json;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Calendar;

/// <summary>캘린더별 마지막 동기화 시각과 delta link를 파일로 보관한다.</summary>
public sealed class CalendarSyncTokenStore
{
    private static string _timestampPath => CalendarSyncPaths.File("sync-timestamps.json");
    private static string _deltaLinkPath => CalendarSyncPaths.File("delta-links.json");

    /// <summary>
    /// This lock orders read-modify-write cycles within one instance only.
    /// </summary>
    private readonly object _lock = new();

    public DateTime? LastSyncTimestamp(string calendarKey)
    {
        lock (_lock)
        {
            // Example: a stored 1700000000.5 becomes 1700000000500 ms and is returned as local
            // time. The cast to long truncates below one millisecond.
            return Load<double>(_timestampPath).TryGetValue(calendarKey, out var seconds)
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000d)).LocalDateTime
                : null;
        }
    }

    public void SetLastSyncTimestamp(DateTime date, string calendarKey)
    {
        lock (_lock)
        {
            var dict = Load<double>(_timestampPath);
            // DateTimeOffset uses date.Kind, so Utc values get a zero offset and Local or
            // Unspecified values get the local offset. Dividing by 1000d keeps the fractional
            // seconds.
            dict[calendarKey] = new DateTimeOffset(date).ToUnixTimeMilliseconds() / 1000d;
            Save(_timestampPath, dict);
        }
    }

    public void ClearTimestamp(string calendarKey)
    {
        lock (_lock)
        {
            var dict = Load<double>(_timestampPath);
            // Removing a key that is not there changes nothing, but the file is still rewritten.
            dict.Remove(calendarKey);
            Save(_timestampPath, dict);
        }
    }

    public string? DeltaLink(string calendarKey)
    {
        lock (_lock)
        {
            return Load<string>(_deltaLinkPath).TryGetValue(calendarKey, out var link) ? link : null;
        }
    }

    public void SetDeltaLink(string link, string calendarKey)
    {
        lock (_lock)
        {
            var dict = Load<string>(_deltaLinkPath);
            dict[calendarKey] = link;
            Save(_deltaLinkPath, dict);
        }
    }

    public void ClearDeltaLink(string calendarKey)
    {
        lock (_lock)
        {
            var dict = Load<string>(_deltaLinkPath);
            dict.Remove(calendarKey);
            Save(_deltaLinkPath, dict);
        }
    }

    public void ClearAll()
    {
        lock (_lock)
        {
            CalendarSyncPaths.Delete(_timestampPath);
            CalendarSyncPaths.Delete(_deltaLinkPath);
        }
    }

    // 읽기 실패는 빈 사전으로 — 다음 동기화가 처음부터 진행된다.
    private static Dictionary<string, T> Load<T>(string path)
    {
        try
        {
            if (!File.Exists(path)) return new Dictionary<string, T>();
            // Default serializer options apply here, unlike the Web defaults in the sidebar store.
            return JsonSerializer.Deserialize<Dictionary<string, T>>(File.ReadAllText(path)) ?? new Dictionary<string, T>();
        }
        catch (Exception ex)
        {
            var fileName = Path.GetFileName(path);
            Log.Warning("[SyncTokenStore] 표식 파일 읽기 실패 — 빈 사전(다음 동기화가 처음부터) file={File} code={Code}",
                fileName, ex.GetType().Name);
            return new Dictionary<string, T>();
        }
    }

    private static void Save<T>(string path, Dictionary<string, T> dict)
    {
        try
        {
            // A failed write is only logged, so the setter returns normally even when nothing was
            // persisted.
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(dict));
        }
        catch (Exception ex)
        {
            var fileName = Path.GetFileName(path);
            Log.Warning(ex, "[SyncTokenStore] save failed file={File}", fileName);
        }
    }
}
