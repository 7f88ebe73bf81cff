/*
 * Keeps three sidebar files: calendar visibility with exact-match keys, account visibility with
 * case-insensitive keys, and a cached calendar list. Every public method takes the same instance
 * lock. The two visibility dictionaries go through one GuardedJsonFile per path, and each save
 * merges in keys that exist only on disk. The calendar list is read directly and written with
 * AtomicFile. A read failure yields an empty value, and a write failure is logged and dropped.
 */
using System.IO;
using System.Text.Json;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Calendar;

/// <summary>캘린더 사이드바 표시 상태(캘린더·계정 표시 여부, 캘린더 목록 캐시)를 파일로 보관한다.</summary>
public sealed class CalendarSidebarStateStore
{
    /// <summary>
    /// These are properties, so each access asks CalendarSyncPaths for the current path. The path
    /// string is also the key for the GuardedJsonFile cache.
    /// </summary>
    private static string _visibilityPath => CalendarSyncPaths.File("sidebar-visibility.json");
    private static string _accountVisibilityPath => CalendarSyncPaths.File("sidebar-account-visibility.json");
    private static string _calendarsPath => CalendarSyncPaths.File("sidebar-cached-calendars.json");

    private readonly object _lock = new();
    /// <summary>
    /// Web defaults serialize property names in camelCase and match them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    // 경로별 GuardedJsonFile 캐시.
    private readonly Dictionary<string, GuardedJsonFile<Dictionary<string, bool>>> _dictFiles = new(StringComparer.Ordinal);

    // 읽기 실패는 빈 사전으로 시작한다.
    private Dictionary<string, bool> LoadDict(string path, StringComparer comparer)
    {
        lock (_lock)
        {
            try
            {
                var loaded = DictFile(path).Load();
                // The loaded dictionary is copied so the requested comparer applies. If two stored
                // keys differ only by case under OrdinalIgnoreCase, the copy throws and the catch
                // below returns an empty dictionary.
                return loaded is null ? new(comparer) : new Dictionary<string, bool>(loaded, comparer);
            }
            catch (Exception ex)
            {
                Log.Warning("[CalendarSidebarState] 표시 상태 담기 실패 — 빈 값으로 시작 code={Code}",
                    ex.GetType().Name);
                return new(comparer);
            }
        }
    }

    // 경로별 GuardedJsonFile을 한 번만 만든다.
    private GuardedJsonFile<Dictionary<string, bool>> DictFile(string path)
    {
        // This is reached only while _lock is held, which keeps this plain Dictionary consistent.
        if (!_dictFiles.TryGetValue(path, out var file))
        {
            file = new GuardedJsonFile<Dictionary<string, bool>>(
                () => path, "[CalendarSidebarState]", JsonOpts,
                " — 캘린더 표시 상태가 기본값으로 보인다");
            _dictFiles[path] = file;
        }
        return file;
    }

    // 디스크에만 있는 키는 저장본에 얹는다(새 값 우선).
    private void SaveDict(string path, Dictionary<string, bool> dict)
    {
        lock (_lock)
        {
            try
            {
                DictFile(path).Save(
                    () => dict,
                    disk =>
                    {
                        // This mutates the caller's dictionary, and keys the caller already has
                        // win. Example: disk {a:true, b:false} plus caller {a:false} saves
                        // {a:false, b:false}. Removing a key from the caller's dictionary
                        // therefore does not remove it from the file.
                        foreach (var kv in disk) dict.TryAdd(kv.Key, kv.Value);
                    });
            }
            // 파일 경로 대신 파일명만 남긴다.
            catch (Exception ex)
            {
                // Only the file name goes into the log, not the full path.
                var fileName = Path.GetFileName(path);
                Log.Warning(ex, "[CalendarSidebarState] save dict failed file={File}", fileName);
            }
        }
    }

    public Dictionary<string, bool> LoadVisibility() => LoadDict(_visibilityPath, StringComparer.Ordinal);
    public void SaveVisibility(Dictionary<string, bool> dict) => SaveDict(_visibilityPath, dict);

    /// <summary>
    /// Account keys are email addresses compared case-insensitively, so "A@x" and "a@x" are the
    /// same entry.
    /// </summary>
    public Dictionary<string, bool> LoadAccountVisibility() => LoadDict(_accountVisibilityPath, StringComparer.OrdinalIgnoreCase);
    public void SaveAccountVisibility(Dictionary<string, bool> dict) => SaveDict(_accountVisibilityPath, dict);

    public List<SidebarCalendarItem> LoadCalendars()
    {
        lock (_lock)
        {
            try
            {
                // A missing file means no cache yet, and an empty list is returned without a
                // warning.
                if (!File.Exists(_calendarsPath)) return [];
                return JsonSerializer.Deserialize<List<SidebarCalendarItem>>(File.ReadAllText(_calendarsPath), JsonOpts) ?? [];
            }
            catch (Exception ex)
            {
                Log.Warning("[CalendarSidebarState] 캘린더 목록 캐시 읽기 실패 — 빈 목록으로 code={Code}",
                    ex.GetType().Name);
                return [];
            }
        }
    }

    public void SaveCalendars(IEnumerable<SidebarCalendarItem> calendars)
    {
        lock (_lock)
        {
            try { AtomicFile.WriteAllText(_calendarsPath, JsonSerializer.Serialize(calendars, JsonOpts)); }
            catch (Exception ex) { Log.Warning(ex, "[CalendarSidebarState] save calendars failed"); }
        }
    }
}
