/*
 * Keeps the per-kind notification switches and the set of organization ids for mail alarms in
 * memory under one lock, and mirrors them to a JSON file under the data root. The constructor
 * loads the file once. Each setter changes memory, writes the whole state back through
 * GuardedJsonFile, and then raises Changed outside the lock. Readers consult only memory, so a
 * failed load or save leaves the app running on defaults or on unsaved in-memory values.
 */
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Workflow.Alarm;

/// <summary>
/// 알림 종류별 ON/OFF 와 메일 알람 대상 조직 필터(비우면 전체)를 데이터 루트의 notification-prefs.json 에 저장한다.
/// 기본값: 워크플로우 알람·결재 ON, 나머지 OFF.
/// </summary>
public sealed class NotificationPreferences
{
    /// <summary>
    /// Process-wide instance; constructing it reads the file immediately.
    /// </summary>
    public static readonly NotificationPreferences Shared = new();

    public event EventHandler Changed;

    /// <summary>데이터 루트 아래 알림 설정 파일 경로.</summary>
    private static string StoragePath => Path.Combine(AppDataFolder.Root, "notification-prefs.json");

    /// <summary>로그용 뒤 두 경로 마디.</summary>
    private static string StoragePathForLog
    {
        // Keeps only the parent folder and file name, e.g. a root ending in Data yields
        // Data/notification-prefs.json. Any failure to resolve the path returns the fixed fallback
        // text instead.
        get
        {
            try
            {
                var path = StoragePath;
                return Path.GetFileName(Path.GetDirectoryName(path)) + "/" + Path.GetFileName(path);
            }
            catch
            {
                return "notification-prefs.json (데이터 루트 없음)";
            }
        }
    }

    private readonly Dictionary<string, bool> _enabled = new();
    private readonly HashSet<string> _mailOrgIds = new();
    private readonly object _lock = new();

    /// <summary>알림 설정 파일 모듈.</summary>
    private GuardedJsonFile<PersistShape> _file;

    /// <summary>
    /// Created on first use, with the path passed as a delegate rather than a resolved string.
    /// </summary>
    private GuardedJsonFile<PersistShape> File_ => _file ??= new GuardedJsonFile<PersistShape>(() => StoragePath, "[NotificationPrefs]", null, " — 전 카테고리 기본값으로 시작");

    public NotificationPreferences() => Load();

    public bool IsEnabled(NotificationCategory category)
    {
        lock (_lock)
        {
            // A kind absent from the file falls back to its default, e.g. NewMail with no saved
            // entry reads as off.
            return _enabled.TryGetValue(category.StorageKey(), out var enabled) ? enabled : category.DefaultEnabled();
        }
    }

    public void Set(NotificationCategory category, bool enabled)
    {
        lock (_lock)
        {
            var oldValue = _enabled.TryGetValue(category.StorageKey(), out var current) ? current : category.DefaultEnabled();
            Log.Information("[NotificationPrefs] 알림 설정 변경 — {Key}: {Old} → {New} (file={Path})",
                category.StorageKey(), oldValue, enabled, StoragePathForLog);
            _enabled[category.StorageKey()] = enabled;
            // Persist runs while the lock is held, so concurrent setters save one after another.
            Persist();
        }
        // Raised outside the lock, and raised even when the value is unchanged.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>메일 알람 대상 조직 — 비우면 전체 조직</summary>
    public IReadOnlySet<string> MailAlarmOrgIds()
    {
        lock (_lock)
        {
            // Returns a copy, so callers can iterate it without holding the lock while setters
            // change the original.
            return new HashSet<string>(_mailOrgIds);
        }
    }

    public bool IsMailAlarmOrgSelected(string orgId)
    {
        lock (_lock)
        {
            // An empty set returns false for every id, so this reports explicit selection only.
            return _mailOrgIds.Contains(orgId);
        }
    }

    public void SetMailAlarmOrg(string orgId, bool selected)
    {
        lock (_lock)
        {
            Log.Information("[NotificationPrefs] 메일 알람 조직 필터 변경 — org={OrgId}: {Old} → {New} (선택 조직 {Count}개 → 결과 반영 전, file={Path})",
                orgId, _mailOrgIds.Contains(orgId), selected, _mailOrgIds.Count, StoragePathForLog);
            // Adding an id already present, or removing one that is absent, changes nothing but
            // still saves and raises Changed.
            if (selected)
            {
                _mailOrgIds.Add(orgId);
            }
            else
            {
                _mailOrgIds.Remove(orgId);
            }
            Persist();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Load()
    {
        try
        {
            var parsed = File_.Load();
            // A null result keeps the empty collections, so every kind uses its default and no
            // organization is selected.
            if (parsed == null)
            {
                return;
            }
            lock (_lock)
            {
                _enabled.Clear();
                foreach (var pair in parsed.Enabled)
                {
                    _enabled[pair.Key] = pair.Value;
                }
                _mailOrgIds.Clear();
                foreach (var orgId in parsed.MailOrgIds)
                {
                    _mailOrgIds.Add(orgId);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[NotificationPrefs] notification-prefs.json 불러오기 실패 — {Path} (전 카테고리 기본값으로 시작)", StoragePathForLog);
        }
    }

    private void Persist()
    {
        try
        {
            var dir = Path.GetDirectoryName(StoragePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // 디스크에만 있는 항목은 메모리 값을 덮지 않고 합친다.
            var saved = File_.Save(
                snapshot: () => new PersistShape { Enabled = new Dictionary<string, bool>(_enabled), MailOrgIds = _mailOrgIds.ToList() },
                onRecovered: disk =>
                {
                    foreach (var pair in disk.Enabled)
                    {
                        // TryAdd keeps the in-memory value for any key both sides hold, so the
                        // setting just changed is not overwritten by the disk copy.
                        _enabled.TryAdd(pair.Key, pair.Value);
                    }
                    // 조직 필터는 합집합이다.
                    foreach (var orgId in disk.MailOrgIds)
                    {
                        _mailOrgIds.Add(orgId);
                    }
                });
            // When Save reports false, the debug summary is skipped, but the in-memory change
            // remains.
            if (!saved)
            {
                return;
            }
            Log.Debug("[NotificationPrefs] 저장 — enabled={Enabled} mailOrgs={OrgCount} {Path}",
                string.Join(",", _enabled.Select(kv => kv.Key + "=" + kv.Value)), _mailOrgIds.Count, StoragePathForLog);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[NotificationPrefs] notification-prefs.json 저장 실패 — {Path} (다음 실행에 알림 설정이 되돌아간다)", StoragePathForLog);
        }
    }

    /// <summary>
    /// Shape of the JSON file: a map from StorageKey strings to flags, plus a list of organization
    /// ids.
    /// </summary>
    private sealed class PersistShape
    {
        public Dictionary<string, bool> Enabled { get; set; } = new();
        public List<string> MailOrgIds { get; set; } = new();
    }
}
