using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.EmailControl;

/// <summary>
/// Guarded load/save for a small JSON settings file. An unreadable or corrupt file is preserved
/// beside the original and treated as empty; a transient read error holds saves instead so a live
/// or cloud-synced file is never overwritten by empty state.
/// </summary>
internal sealed class GuardedJsonFile<T> where T : class
{
    private readonly Func<string> _path;
    private readonly string _tag;
    private readonly System.Text.Json.JsonSerializerOptions? _options;
    private readonly string _lossNote;

    /// <summary>What a save is allowed to do after an unclean load.</summary>
    private enum Hold { None, LoadRetry, CorruptCopy }
    private Hold _hold = Hold.None;
    private int _heldSaves;

    public GuardedJsonFile(Func<string> path, string tag, System.Text.Json.JsonSerializerOptions? options = null, string? lossNote = null)
    {
        _path = path;
        _tag = tag;
        _options = options;
        _lossNote = lossNote ?? string.Empty;
    }

    /// <summary>True while a save would be dropped — so callers can skip serializing their snapshot.</summary>
    public bool IsHeld => _hold != Hold.None;
    public ReadOutcome LastLoad { get; private set; } = ReadOutcome.Missing;

    /// <summary>
    /// Reads and deserializes the file. Missing → null silently. Transient read error → null + hold
    /// saves. Unreadable or corrupt → null, original preserved, saves HELD until a clean read: if the
    /// preserve copy fails we must not let Save overwrite the still-original file.
    /// </summary>
    public T? Load()
    {
        // LastLoad is recorded for every outcome, including Missing, so callers can tell a first
        // run apart from a corrupt file.
        var outcome = Read(out var value, out var error);
        LastLoad = outcome;

        switch (outcome)
        {
            case ReadOutcome.Ok:
                return value;

            case ReadOutcome.Missing:
                return null;

            case ReadOutcome.Transient:
                // The hold is set before returning empty state, so a later Save re-reads the file
                // instead of overwriting it with nothing.
                _hold = Hold.LoadRetry;
                Serilog.Log.Warning("{Tag:l} {File} 읽기 실패(일시 오류 — 손상 아님) — 빈 상태로 시작, 저장 보류(다음 저장 때 다시 읽는다) code={Code}{Note:l}",
                    _tag, PathForLog(), error?.GetType().Name ?? "?", _lossNote);
                return null;

            default:
                // HandleCorrupt decides whether saves are held, depending on whether the original
                // could be copied aside.
                HandleCorrupt(error);
                return null;
        }
    }

    /// <summary>Outcome-exposing core so callers that need the difference can tell Missing from Corrupt.</summary>
    internal ReadOutcome Read(out T? value, out Exception? error)
    {
        value = null;
        error = null;

        string json;
        try
        {
            var path = _path();
            // A missing file counts as a first run rather than an error; any exception from the
            // path delegate or the read is treated as transient.
            if (!System.IO.File.Exists(path)) return ReadOutcome.Missing;
            json = System.IO.File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            error = ex;
            return ReadOutcome.Transient;
        }

        try
        {
            value = System.Text.Json.JsonSerializer.Deserialize<T>(json, _options);
        }
        catch (Exception ex)
        {
            error = ex;
            return ReadOutcome.Corrupt;
        }

        // Valid JSON that deserializes to null ("null") is as unusable as a parse failure, so it also
        // takes the preserve + hold route, not a silent first-run.
        if (value != null) return ReadOutcome.Ok;
        // A document that deserialises to null is classed as Corrupt, so it goes through
        // preservation rather than being silently replaced.
        return ReadOutcome.Corrupt;
    }

    private void HandleCorrupt(Exception? ex)
    {
        // Log the size, not the content of the file.
        long len = -1;
        try
        {
            var src = new System.IO.FileInfo(_path());
            len = src.Exists ? src.Length : -1;
        }
        catch (Exception infoEx)
        {
            Serilog.Log.Debug("{Tag:l} 손상 파일 길이 조회 실패 — 길이 모름(-1) code={Code}", _tag, infoEx.GetType().Name);
        }

        // Preservation runs after the length lookup, so the logged length is that of the original
        // file.
        var preserved = PreserveCorrupt(out var savedAs);
        if (!preserved)
        {
            // The original could NOT be copied aside, and the next Save would overwrite it with the
            // empty in-memory state. Hold saves until the original is known to be preserved — writing
            // an empty file here would destroy the only remaining evidence of what was lost.
            _hold = Hold.CorruptCopy;
            savedAs += " — 저장 보류(다음 저장 때 다시 복사)";
        }
        Serilog.Log.Error("{Tag:l} {File} 손상 — 빈 상태로 시작, 원본 보존={Kept} len={Len} code={Code}{Note:l}",
            _tag, PathForLog(), savedAs, len, ex?.GetType().Name ?? "JSON null", _lossNote);
    }

    /// <summary>
    /// Serializes <paramref name="snapshot"/> and writes atomically. Skips the write while held.
    /// </summary>
    public bool Save(Func<T> snapshot, Action<T>? onRecovered = null)
    {
        // While a hold is active, nothing is written until TryReleaseHold clears it; the snapshot
        // delegate is not even called.
        if (_hold != Hold.None && !TryReleaseHold(onRecovered)) return false;

        // The snapshot is taken only after the hold check, so it already includes any templates
        // merged by onRecovered.
        WriteAtomic(_path(), System.Text.Json.JsonSerializer.Serialize(snapshot(), _options));
        return true;
    }

    private bool TryReleaseHold(Action<T>? onRecovered)
    {
        if (_hold == Hold.CorruptCopy)
        {
            // All that is still missing is the preserve copy. The original was never overwritten, so
            // it is still there to copy — now.
            if (!PreserveCorrupt(out var kept))
                return StillHeld($"손상 원본 보존 재시도 실패({kept})");

            Serilog.Log.Information("{Tag:l} {File} 저장 보류 해제 — 손상 원본 보존={Kept} 건너뛴 저장 {Held}회", _tag, PathForLog(), kept, _heldSaves);
            _hold = Hold.None;
            _heldSaves = 0;
            return true;
        }

        // A LoadRetry hold is released only after a fresh read shows that writing is safe.
        switch (Read(out var disk, out var err))
        {
            case ReadOutcome.Transient:
                return StillHeld($"아직 못 읽음 code={err?.GetType().Name ?? "?"}");

            case ReadOutcome.Missing:
                Serilog.Log.Information("{Tag:l} {File} 저장 보류 해제 — 파일이 없어짐, 메모리 상태로 저장 건너뛴 저장 {Held}회", _tag, PathForLog(), _heldSaves);
                break;

            case ReadOutcome.Ok:
                // A peer may have written while held — let the caller merge before we replace it.
                onRecovered?.Invoke(disk!);
                Serilog.Log.Information("{Tag:l} {File} 저장 보류 해제 — 다시 읽기 성공(디스크 내용과 합쳐 저장) 건너뛴 저장 {Held}회", _tag, PathForLog(), _heldSaves);
                break;

            default:
                // Read() re-quarantines an empty-but-valid file; if that quarantine also fails we are
                // still held and must not write over the original.
                _hold = Hold.None;
                HandleCorrupt(err);
                if (_hold != Hold.None) return StillHeld("손상 원본 보존 실패");
                break;
        }

        _hold = Hold.None;
        _heldSaves = 0;
        return true;
    }

    /// <summary>
    /// Logs the hold ONCE at Warning and then at Debug level only, so repeated skipped writes do not
    /// flood the log.
    /// </summary>
    private bool StillHeld(string why)
    {
        _heldSaves++;
        // The warning fires only on the first skipped save of a hold; _heldSaves is reset whenever
        // the hold is released.
        if (_heldSaves == 1)
            Serilog.Log.Warning("{Tag:l} {File} 저장 보류 — 원본을 덮지 않는다({Why}). 이번 변경은 메모리에만 남는다", _tag, PathForLog(), why);
        else
            Serilog.Log.Debug("{Tag:l} {File} 저장 보류 유지 — {Why} 건너뛴 저장 {Held}회", _tag, PathForLog(), why, _heldSaves);
        return false;
    }

    /// <summary>
    /// Atomic replace delegated to AtomicFile.
    /// </summary>
    internal static void WriteAtomic(string path, string contents) => AtomicFile.WriteAllText(path, contents);

    /// <summary>
    /// Reads the file fresh, applies a mutation, and saves. For settings files that a peer may also
    /// write — last-writer-wins would resurrect a draft list or a removed mapping. Reload-then-merge
    /// narrows the window to the instant of the write itself.
    /// Corrupt → preserve + empty (same as Load). Transient → return false WITHOUT persisting, so
    /// the next attempt retries from a clean disk.
    /// </summary>
    public bool Update(Func<T> empty, Func<T, bool> mutate)
    {
        switch (Read(out var current, out var err))
        {
            case ReadOutcome.Transient:
                LastLoad = ReadOutcome.Transient;
                // A failed read means there is NO state to merge into, so the next save must retry
                // from a clean read — otherwise it would write an empty file over an unread (possibly
                // intact) one.
                _hold = Hold.LoadRetry;
                return UpdateRefused($"못 읽음 code={err?.GetType().Name ?? "?"}");

            case ReadOutcome.Corrupt:
                LastLoad = ReadOutcome.Corrupt;
                // The hold is cleared so that, after HandleCorrupt, a non-None value can only mean
                // the copy failed during this call.
                _hold = Hold.None;
                HandleCorrupt(err);
                if (_hold != Hold.None) return UpdateRefused("손상 원본 보존 실패");
                current = empty();
                break;

            case ReadOutcome.Missing:
                LastLoad = ReadOutcome.Missing;
                current = empty();
                break;

            default:
                LastLoad = ReadOutcome.Ok;
                break;
        }

        // A clean read supersedes any earlier unclean one.
        if (_hold != Hold.None || _heldSaves > 0)
        {
            Serilog.Log.Information("{Tag:l} {File} 저장 보류 해제 — 다시 읽기 성공 건너뛴 저장 {Held}회", _tag, PathForLog(), _heldSaves);
            _hold = Hold.None;
            _heldSaves = 0;
        }

        // When mutate returns false, the call still counts as a success; it simply avoids
        // rewriting the file.
        if (!mutate(current!)) return true;   // nothing to persist — skip the rewrite (keeps mtime stable)
        WriteAtomic(_path(), System.Text.Json.JsonSerializer.Serialize(current, _options));
        return true;
    }

    private bool UpdateRefused(string why)
    {
        _heldSaves++;
        if (_heldSaves == 1)
            Serilog.Log.Warning("{Tag:l} {File} 덮지 않음 — {Why} · 원본을 지키려 이번 변경은 남기지 않는다", _tag, PathForLog(), why);
        else
            Serilog.Log.Debug("{Tag:l} {File} 덮지 않음 유지 — {Why} 건너뛴 변경 {Held}회", _tag, PathForLog(), why, _heldSaves);
        return false;
    }

    /// <summary>Read-only peek for callers that must merge without writing back.</summary>
    public T? Peek()
    {
        return Read(out var value, out _) == ReadOutcome.Ok ? value : null;
    }

    internal enum ReadOutcome { Missing, Ok, Transient, Corrupt }

    /// <summary>
    /// Copies the unreadable file aside (once). Returns false only when the original is present but
    /// could not be copied — the caller must then hold the next save.
    /// </summary>
    internal bool PreserveCorrupt(out string kept)
    {
        try
        {
            var path = _path();
            var src = new System.IO.FileInfo(path);
            // If the file has vanished, there is nothing left to lose, so preservation reports
            // success and lets the save proceed.
            if (!src.Exists) { kept = "원본 없음"; return true; }

            // The hash is computed at most once per preserve, and only on an existing path.
            byte[]? srcHash = null;
            var dir = src.DirectoryName;
            if (dir != null && System.IO.Directory.Exists(dir))
            {
                foreach (var existing in System.IO.Directory.EnumerateFiles(dir, src.Name + ".corrupt-*"))
                {
                    var c = new System.IO.FileInfo(existing);
                    // Copies with a different length cannot match, so the hash is computed only
                    // for copies whose size is the same.
                    if (c.Length != src.Length) continue;            // cheap pre-check
                    srcHash ??= HashFile(path);
                    // An identical earlier copy is reused, so repeated loads of the same corrupt
                    // file do not pile up copies.
                    if (System.MemoryExtensions.SequenceEqual(HashFile(existing).AsSpan(), srcHash))
                    {
                        kept = c.Name + "(같은 사본 있음 — 복사 건너뜀)";
                        return true;
                    }
                }
            }

            var stamp = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var dest = path + ".corrupt-" + stamp;
            // If a copy with the same second-resolution stamp exists, "-2", "-3" and so on are
            // appended until the name is free.
            for (var suffix = 2; System.IO.File.Exists(dest); suffix++) dest = $"{path}.corrupt-{stamp}-{suffix}";
            // File.Copy without overwrite throws if the name is taken in the meantime, and that
            // surfaces as a false return.
            System.IO.File.Copy(path, dest);
            kept = System.IO.Path.GetFileName(dest);
            return true;
        }
        catch (Exception ex)
        {
            kept = "보존 실패(" + ex.GetType().Name + ")";
            return false;
        }
    }

    private static byte[] HashFile(string path)
    {
        using var fs = System.IO.File.OpenRead(path);
        return System.Security.Cryptography.SHA256.HashData(fs);
    }

    private string PathForLog()
    {
        try { return System.IO.Path.GetFileName(_path()); }
        catch (Exception ex)
        {
            Serilog.Log.Debug("{Tag:l} 로그용 파일 이름 조회 실패 code={Code}", _tag, ex.GetType().Name);
            return "?";
        }
    }
}
