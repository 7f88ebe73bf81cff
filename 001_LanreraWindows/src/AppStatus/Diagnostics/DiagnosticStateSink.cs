/*
 * Collects supporting data from DiagnosticStateField.Read callbacks in lists guarded by one lock,
 * so several callbacks can add at the same time. Once Seal runs, further additions are silently
 * dropped and the contents are fixed. The getters return copies taken under the same lock, so a
 * list already handed out never changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// DiagnosticStateField.Read로 넘기는 싱크. 봉합되기 전까지 작업흐름 스냅샷·실행 ID·오류 코드를 모으고,
/// 읽을 때는 사본을 돌려준다.
/// </summary>
public sealed class DiagnosticStateSink
{
    /// <summary>
    /// One lock covers all four lists and the sealed flag, which keeps them consistent with each
    /// other.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<DiagnosticWorkflowSnapshot> _workflows = new();
    private readonly List<string> _runIds = new();
    private readonly List<string> _errorCodes = new();
    private readonly List<DiagnosticErrorMark> _errors = new();
    private bool _sealed;

    /// <summary>
    /// Workflows are not deduplicated, so adding the same id twice keeps two snapshots.
    /// </summary>
    public void AddWorkflow(string id, string? hash, string json)
    {
        lock (_gate)
        {
            if (!_sealed)
                _workflows.Add(new DiagnosticWorkflowSnapshot(id, hash, json));
        }
    }

    public void AddRunId(string? runId)
    {
        if (string.IsNullOrWhiteSpace(runId)) return;
        lock (_gate)
        {
            // Duplicate run IDs are skipped by an ordinal, case-sensitive search, which keeps the
            // order in which each ID first appeared.
            if (!_sealed && !_runIds.Contains(runId))
                _runIds.Add(runId);
        }
    }

    /// <summary>
    /// The code-only form records a mark with no timestamp.
    /// </summary>
    public void AddErrorCode(string code) => AddError(code, null);

    public void AddError(string code, DateTimeOffset? at)
    {
        if (string.IsNullOrWhiteSpace(code)) return;
        lock (_gate)
        {
            if (_sealed) return;
            // ErrorCodes keeps each code once while _errors keeps every mark: AddError("x", t1)
            // followed by AddError("x", t2) gives ErrorCodes [x] and two marks.
            if (!_errorCodes.Contains(code))
                _errorCodes.Add(code);
            _errors.Add(new DiagnosticErrorMark(code, at));
        }
    }

    /// <summary>
    /// 싱크를 봉합한다. 봉합 이후 Add*는 조용히 무시된다.
    /// </summary>
    internal void Seal()
    {
        // Sealing cannot be undone, since nothing resets _sealed; the getters keep working
        // afterwards.
        lock (_gate)
            _sealed = true;
    }

    internal IReadOnlyList<DiagnosticWorkflowSnapshot> Workflows
    {
        get
        {
            // ToList copies under the lock, so a caller can enumerate the result while other
            // threads are still adding.
            lock (_gate)
                return _workflows.ToList();
        }
    }

    internal IReadOnlyList<string> RunIds
    {
        get
        {
            lock (_gate)
                return _runIds.ToList();
        }
    }

    internal IReadOnlyList<string> ErrorCodes
    {
        get
        {
            lock (_gate)
                return _errorCodes.ToList();
        }
    }

    internal IReadOnlyList<DiagnosticErrorMark> Errors
    {
        get
        {
            lock (_gate)
                return _errors.ToList();
        }
    }
}

/// <summary>Read가 넘겨 준 작업흐름 파일 스냅샷.</summary>
public sealed record DiagnosticWorkflowSnapshot(string Id, string? Hash, string Json);

/// <summary>Read가 기여한 오류 표식(값 없는 코드는 무시).</summary>
public sealed record DiagnosticErrorMark(string Code, DateTimeOffset? At);
