/*
 * Lists and revokes the devices signed in to the account through the injected ApiClient. ListAsync
 * sends a GET, checks the status, and hands the body to ParseList, which keeps only rows with a
 * well-formed id. RevokeAsync and RevokeOthersAsync each build a small JSON body and share
 * PostRevokeAsync, which turns the status and body into an outcome through ParseRevoke and
 * DetailCode. Cancellation the caller asked for is rethrown; any other exception during the
 * request becomes a failure result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Networking;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// 내 계정에 로그인한 기기들을 보고 끊는다 — GET /auth/devices 와
/// POST /auth/devices/revoke.
///
/// 목록 모양: { "devices": [ { "id", "current", "os"?, "last_used", "signed_in" } ] }.
/// 꼴이 안 맞는 항목은 버린다.
/// 끊기 모양: 요청은 { "device_id": "..." } 이거나 { "others": true }. 본문 없는 2xx 도
/// 성공으로 치고 끊은 수는 0 으로 둔다.
///
/// 이 타입은 민감 본문·가명을 로그에 싣지 않는다 — 예외 종류·상태 코드·개수만 둔다.
/// </summary>
public sealed class DeviceSessionsClient
{
    internal const string ListPath = "/auth/devices";
    internal const string RevokePath = "/auth/devices/revoke";

    /// <summary>
    /// Ids must be exactly 12 lowercase hex characters, so "0a1b2c3d4e5f" passes while an uppercase
    /// or 13-character value fails. The same check gates outgoing revokes and filters incoming list
    /// rows.
    /// </summary>
    private static readonly Regex HandlePattern = new("^[0-9a-f]{12}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The comparison is ordinal, so "Windows" is not accepted. An unknown os only becomes null; it
    /// does not drop the row.
    /// </summary>
    private static readonly HashSet<string> OsKinds = new(StringComparer.Ordinal)
    {
        "macos", "windows", "linux", "other",
    };

    private readonly ApiClient _api;
    private readonly AuthLogger _log;

    public DeviceSessionsClient(ApiClient api, AuthLogger log) { _api = api; _log = log; }

    /// <summary>계정에 로그인한 기기 목록을 가져온다. 거절·오류·모름이면 ok=false.</summary>
    public async Task<DeviceSessionList> ListAsync(CancellationToken ct = default)
    {
        int code; string body;
        try
        {
            using var http = _api.CreateClient();
            using var resp = await http.GetAsync(ListPath, ct);
            code = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // 이유는 종류 하나만 — 예외 메시지를 싣지 않는다.
            _log.Warn("[기기목록] 목록 요청 실패 — kind={Kind}", ex.GetType().Name);
            // Code 0 marks a request that never got a response. This separates it from the HTTP
            // failures below, which carry their real status.
            return new DeviceSessionList(false, Array.Empty<DeviceSession>(), 0);
        }
        if (code is < 200 or >= 300)
        {
            _log.Warn("[기기목록] 목록 응답 status={Code}", code);
            return new DeviceSessionList(false, Array.Empty<DeviceSession>(), code);
        }
        var items = ParseList(body, out var dropped);
        // A null result covers an empty body, non-JSON, or a root without a "devices" array. The
        // 2xx code is kept even though ok is false.
        if (items is null) { _log.Warn("[기기목록] 목록 응답 꼴이 틀림 — 비움"); return new DeviceSessionList(false, Array.Empty<DeviceSession>(), code); }
        _log.Info("[기기목록] 목록 받음 count={Count} dropped={Dropped}", items.Count, dropped);
        return new DeviceSessionList(true, items, code);
    }

    /// <summary>이 기기만 끊는다 — { "device_id" } 를 보낸다. 가명 꼴이 아니면 보내지 않는다.</summary>
    public Task<DeviceRevokeResult> RevokeAsync(string deviceId, CancellationToken ct = default)
    {
        // The check happens before any network call. A Rejected outcome can therefore come from
        // this local check or from the server.
        if (string.IsNullOrEmpty(deviceId) || !HandlePattern.IsMatch(deviceId))
        {
            _log.Warn("[기기목록] 끊기 — 가명 꼴이 아니라 보내지 않음");
            return Task.FromResult(new DeviceRevokeResult(DeviceRevokeOutcome.Rejected, 0));
        }
        // The anonymous type's property name becomes the JSON key as written, giving
        // {"device_id":"..."}. The scope string is used only in log lines.
        return PostRevokeAsync(JsonSerializer.Serialize(new { device_id = deviceId }), "one", ct);
    }

    /// <summary>이 기기만 남기고 다 끊는다 — { "others": true } 를 보낸다.</summary>
    public Task<DeviceRevokeResult> RevokeOthersAsync(CancellationToken ct = default)
    {
        return PostRevokeAsync(JsonSerializer.Serialize(new { others = true }), "others", ct);
    }

    private async Task<DeviceRevokeResult> PostRevokeAsync(string json, string scope, CancellationToken ct)
    {
        int code; string body;
        try
        {
            using var http = _api.CreateClient();
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(RevokePath, content, ct);
            code = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // 이유는 종류 하나만 — 예외 메시지를 싣지 않는다.
            _log.Warn("[기기목록] 끊기 요청 실패 scope={Scope} kind={Kind}", scope, ex.GetType().Name);
            // Offline means the request could not complete. Failed is kept for 5xx responses in
            // ParseRevoke.
            return new DeviceRevokeResult(DeviceRevokeOutcome.Offline, 0);
        }
        var r = ParseRevoke(code, body);
        if (r.Outcome == DeviceRevokeOutcome.Done)
            _log.Info("[기기목록] 끊기 scope={Scope} revoked={Revoked}", scope, r.Revoked);
        else
            _log.Warn("[기기목록] 끊기 거절 · 실패 scope={Scope} status={Code} outcome={Outcome}", scope, code, r.Outcome);
        return r;
    }

    /// <summary>목록 응답을 처리한다 — 꼴이 안 맞는 항목은 버리고(dropped) 개수를 센다.</summary>
    internal static IReadOnlyList<DeviceSession>? ParseList(string body, out int dropped)
    {
        // The out value is assigned before any return. It stays 0 for an empty body or a wrong
        // shape, and becomes -1 only for invalid JSON.
        dropped = 0;
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("devices", out var arr)
                || arr.ValueKind != JsonValueKind.Array) return null;
            var rows = new List<DeviceSession>();
            foreach (var row in arr.EnumerateArray())
            {
                // Non-object rows and rows whose id is missing or not a string get a null id.
                // Those rows are then counted as dropped.
                var id = row.ValueKind == JsonValueKind.Object
                         && row.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                    ? idEl.GetString()
                    : null;
                if (id is null || !HandlePattern.IsMatch(id)) { dropped++; continue; }
                // Only a JSON true counts as the current device. A missing value, false, or the
                // string "true" all give false.
                var isCurrent = row.TryGetProperty("current", out var cur) && cur.ValueKind == JsonValueKind.True;
                var os = row.TryGetProperty("os", out var osEl)
                         && osEl.ValueKind == JsonValueKind.String
                         && OsKinds.Contains(osEl.GetString()!)
                    ? osEl.GetString()
                    : null;
                // Both timestamps are optional. A malformed one becomes null without dropping the
                // row.
                rows.Add(new DeviceSession(id, isCurrent, os, ReadTime(row, "last_used"), ReadTime(row, "signed_in")));
            }
            return rows;
        }
        catch (JsonException)
        {
            Serilog.Log.Debug("[기기목록] 목록 본문이 JSON 이 아님 — 비움");
            // -1 tells an unparseable body apart from a valid list with zero drops.
            dropped = -1;
            return null;
        }
    }

    /// <summary>
    /// Any 2xx gives Done, and the count comes from "revoked" only if it is a non-negative Int32.
    /// So {"revoked":3} gives 3, while -1 or "3" gives 0. A 5xx gives Failed, and every other code
    /// is classified by detail.code.
    /// </summary>
    internal static DeviceRevokeResult ParseRevoke(int code, string body)
    {
        if (code is >= 200 and < 300)
        {
            var revoked = 0;
            try
            {
                // An empty body is parsed as "{}", so a 2xx with no body is Done with a count of
                // 0.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("revoked", out var r)
                    && r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var n) && n >= 0)
                    revoked = n;
            }
            catch (JsonException)
            {
                Serilog.Log.Debug("[기기목록] 끊기 2xx 본문이 JSON 이 아님 — 끊은 수 0 으로 둔다");
            }
            return new DeviceRevokeResult(DeviceRevokeOutcome.Done, revoked);
        }
        // Codes below 200 and 3xx codes are neither 2xx nor 5xx. They fall through to the
        // detail-code mapping like 4xx, and an unknown code becomes Rejected.
        if (code >= 500) return new DeviceRevokeResult(DeviceRevokeOutcome.Failed, 0);
        return DetailCode(body) switch
        {
            "DEVICE_NOT_FOUND" => new DeviceRevokeResult(DeviceRevokeOutcome.NotFound, 0),
            "CURRENT_DEVICE" => new DeviceRevokeResult(DeviceRevokeOutcome.CurrentDevice, 0),
            _ => new DeviceRevokeResult(DeviceRevokeOutcome.Rejected, 0),
        };
    }

    /// <summary>detail.code — DEVICE_NOT_FOUND / CURRENT_DEVICE — 를 뺀다. 모르면 null.
    /// detail 메시지는 읽지도 남기지도 않는다.</summary>
    private static string? DetailCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // "detail" must be an object holding a string "code". A plain string detail or a
            // missing code yields null, which ParseRevoke maps to Rejected.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("detail", out var detail)
                   && detail.ValueKind == JsonValueKind.Object
                   && detail.TryGetProperty("code", out var code)
                   && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (JsonException)
        {
            Serilog.Log.Debug("[기기목록] 끊기 거절 본문이 JSON 이 아님 — 코드 모름");
            return null;
        }
    }

    /// <summary>ISO-8601 시각 — 꼴이 안 맞으면 null.</summary>
    private static DateTimeOffset? ReadTime(JsonElement row, string name)
    {
        // AssumeUniversal treats a time without an offset as UTC. AdjustToUniversal shifts the
        // result to offset zero, so a value written with +09:00 comes back nine hours earlier at
        // +00:00.
        return row.TryGetProperty(name, out var el)
               && el.ValueKind == JsonValueKind.String
               && DateTimeOffset.TryParse(el.GetString(), CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t
            : null;
    }
}
