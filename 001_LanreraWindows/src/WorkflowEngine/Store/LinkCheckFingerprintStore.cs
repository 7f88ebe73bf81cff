using System;
using System.Collections.Generic;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// <c>[LinkIntegrity]</c> 검토 지문의 디스크 저장소. 지문이 디스크에 남아 재시작 뒤에도 바뀜 판정의 기준선이 유지된다.
///
/// 항목은 키 → 지문 문자열.
/// 쓰기는 <see cref="GuardedJsonFile{T}"/> 경유 — 저장 보류·저장 실패는 이번 실행 동안만 기억되고 재시작에 남지 않는다.
/// 저장 파일명은 <c>link-check-fingerprints.json</c>.
/// </summary>
public sealed class LinkCheckFingerprintStore
{
    internal const string FileName = "link-check-fingerprints.json";

    // 계정이 바뀌면 경로를 새 계정 폴더로 돌린다(AccountDataFolder).
    private readonly GuardedJsonFile<Dictionary<string, string>> _file;
    private readonly Dictionary<string, string> _values;
    private readonly object _gate = new();
    private string _boundPath = AccountDataFolder.PathFor(FileName);

    private LinkCheckFingerprintStore()
    {
        _file = new GuardedJsonFile<Dictionary<string, string>>(() => _boundPath, "[LinkIntegrity/지문]");
        // Keys compare ordinally, so case differences make distinct entries.
        _values = new Dictionary<string, string>(_file.Load() ?? new(), StringComparer.Ordinal);
        // Only the shared instance follows account switches; instances built with an explicit path
        // never reload.
        AccountDataFolder.Subscribe(this, static s => s.ReloadForAccount());
    }

    // 계정 전환 — 새 계정 폴더 파일을 다시 읽고 경로도 새 계정으로 돌린다.
    private void ReloadForAccount()
    {
        lock (_gate)
        {
            // The path is rebound before Load, since the file's path delegate reads _boundPath at
            // load time.
            _boundPath = AccountDataFolder.PathFor(FileName);
            // Clearing first means a missing or unreadable file leaves the new account with no
            // fingerprints rather than the old account's.
            _values.Clear();
            foreach (var kv in _file.Load() ?? new())
                _values[kv.Key] = kv.Value;
        }
    }

    /// <summary>현재 계정의 AccountDataFolder 루트를 쓰는 공용 인스턴스.</summary>
    public static readonly LinkCheckFingerprintStore Shared = new();

    /// <summary>경로를 직접 지정한다.</summary>
    internal LinkCheckFingerprintStore(Func<string> path)
    {
        _file = new GuardedJsonFile<Dictionary<string, string>>(path, "[LinkIntegrity/지문]");
        _values = new Dictionary<string, string>(_file.Load() ?? new(), StringComparer.Ordinal);
    }

    /// <summary>지문을 돌려준다 — 기록이 없으면 <c>null</c>.</summary>
    public string? Read(string key)
    {
        lock (_gate) return _values.TryGetValue(key, out var fp) ? fp : null;
    }

    /// <summary>지문을 기록한다(<paramref name="value"/> <c>null</c> = 지운다). 성공 여부 반환.</summary>
    public bool Write(string key, string? value)
    {
        Dictionary<string, string> snapshot;
        lock (_gate)
        {
            if (value is null)
            {
                // Removing a key that is absent changes nothing, so it counts as success and skips
                // the save.
                if (!_values.Remove(key)) return true;
            }
            else if (_values.TryGetValue(key, out var prev) && string.Equals(prev, value, StringComparison.Ordinal))
            {
                // An identical fingerprint skips the save and reports success.
                return true;
            }
            else
            {
                _values[key] = value;
            }
            // The copy is taken inside the lock so Persist can save outside it without racing
            // later writes; the in-memory change stays even if the save fails.
            snapshot = new Dictionary<string, string>(_values, StringComparer.Ordinal);
        }
        return Persist(snapshot, value is null ? "clear" : "set", key);
    }

    // scope 라벨 — ".preRun." 키를 가진 지문과 그 밖의 지문을 로그에서 구분한다.
    private bool Persist(Dictionary<string, string> snapshot, string op, string key)
    {
        // A key containing ".preRun." is logged as scope preRun; every other key is logged as
        // startup.
        var scope = key.Contains(".preRun.", StringComparison.Ordinal) ? "preRun" : "startup";
        try
        {
            if (_file.Save(() => snapshot))
                return true;
            Log.Warning("[LinkIntegrity/지문] 기록 저장 보류 — 이번 실행 동안만 기억 reason=save_held op={Op} scope={Scope} keys={Count}", op, scope, snapshot.Count);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            Log.Warning("[LinkIntegrity/지문] 기록 저장 실패 — 이번 실행 동안만 기억 reason=save_failed op={Op} scope={Scope} error={Error}", op, scope, ex.GetType().Name);
        }
        return false;
    }
}
