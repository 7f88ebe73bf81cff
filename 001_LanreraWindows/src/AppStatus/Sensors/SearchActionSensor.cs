/*
 * Tracks one search session from submit to the result list appearing and later list changes,
 * emitting telemetry events linked by a shared search session id. Submitted starts a new session
 * id and clears the first-visible marker. Visible reuses the active id, or starts one if none
 * exists, drops repeats of the same id and count inside the dedup window, and tags whether this is
 * the session's first visible event. ListChanged attaches the id only while the session is under
 * five minutes old. The static fields are read and written under Lk, while the SensorHub calls run
 * outside the lock.
 */
using System;
using System.Collections.Generic;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// 검색 action E2E 횡단 센서.
/// 검색 발화 → submit emit → 검색결과 list 가시화(visible/0건 emit) 까지의 연결고리.
/// </summary>
public static class SearchActionSensor
{
    /// <summary>
    /// ListChanged links its event to the session only within this age, measured from _submittedAt.
    /// </summary>
    static readonly TimeSpan AssociationTTL = TimeSpan.FromMinutes(5);
    static readonly TimeSpan DedupWindow = ErrorPolicy.Dedup.Observability;
    /// <summary>
    /// Guards every static field below.
    /// </summary>
    static readonly object Lk = new();
    static string? _activeSid;
    static DateTime? _submittedAt;
    static DateTime? _lastVisibleAt;
    static string? _lastVisibleSid;
    static int? _lastResultCount;
    /// <summary>
    /// Holds the session id whose first visible event has been sent; it is reset to null on each
    /// new session so the next Visible reports first_visible true.
    /// </summary>
    static string? _firstVisibleCommittedSid;

    public static string Submitted(string surface = "header", string scope = "all") {
        var sid = Guid.NewGuid().ToString();
        lock (Lk) { _activeSid = sid; _submittedAt = DateTime.UtcNow; _firstVisibleCommittedSid = null; }
        SensorHub.Raise(ErrorCode.SearchSubmit, "EmailList", "Search", "submit", ErrorLevel.Info, extraTags: new() {
            ["action"] = "search_submit", ["searchSessionId"] = sid,
            ["search_surface"] = surface, ["search_scope"] = scope });
        return sid;
    }

    public static void Visible(int resultCount, string surface = "header", string scope = "all", string inbox = "", string? account = null) {
        var now = DateTime.UtcNow;
        string sid; bool firstVisible;
        lock (Lk) {
            // Visible without an earlier Submitted starts an implicit session here, with its start
            // time set to now.
            sid = _activeSid ?? Guid.NewGuid().ToString();
            if (_activeSid is null) {
                _activeSid = sid;
                _submittedAt = now;
                _firstVisibleCommittedSid = null;
            }
            // Example: Visible(12) twice for the same session inside the window emits once, while
            // Visible(12) followed by Visible(13) emits both because the count differs.
            if (_lastVisibleAt is { } t
                && _lastVisibleSid == sid
                && _lastResultCount == resultCount
                && now - t < DedupWindow) {
                return;
            }
            // Only decided here; it is committed after Resolve, in the second lock block.
            firstVisible = _firstVisibleCommittedSid != sid;
        }
        // Any count of zero or below is reported as zero_hit.
        var outcome = resultCount > 0 ? "valid" : "zero_hit";
        SensorHub.Resolve(ErrorCode.SearchSubmit, "EmailList", "Search", "visible", extraTags: new() {
            ["action"] = "search_visible", ["searchSessionId"] = sid,
            ["resultCount"] = resultCount.ToString(),
            ["search_surface"] = surface, ["search_scope"] = scope,
            ["inbox"] = inbox, ["account"] = PIIRedactor.NormalizedAccountRef(account ?? "-"),
            ["first_visible"] = firstVisible ? "true" : "false",
            ["search_outcome"] = outcome,
        });
        // The dedup state is recorded after emitting, so it compares only against events that were
        // actually sent.
        lock (Lk) {
            _lastVisibleAt = now;
            _lastVisibleSid = sid;
            _lastResultCount = resultCount;
            if (firstVisible) {
                _firstVisibleCommittedSid = sid;
            }
        }
    }

    public static void ListChanged(int resultCount, string surface = "header", string scope = "all", string inbox = "", string? account = null, int changeCount = 0) {
        var tags = new Dictionary<string, string> {
            ["action"] = "search_list_changed",
            ["search_surface"] = surface, ["search_scope"] = scope,
            ["inbox"] = inbox, ["account"] = PIIRedactor.NormalizedAccountRef(account ?? "-"),
            ["search_list_change_count"] = changeCount.ToString(),
            ["resultCount"] = resultCount.ToString(),
        };
        string? sid; DateTime? submittedAt;
        lock (Lk) { sid = _activeSid; submittedAt = _submittedAt; }
        // Example: a ListChanged six minutes after submit is still emitted, but without a
        // searchSessionId tag.
        if (sid is not null && submittedAt is { } t && DateTime.UtcNow - t < AssociationTTL) { tags["searchSessionId"] = sid; }
        SensorHub.Resolve(ErrorCode.SearchSubmit, "EmailList", "Search", "list_changed", extraTags: tags);
    }
}
