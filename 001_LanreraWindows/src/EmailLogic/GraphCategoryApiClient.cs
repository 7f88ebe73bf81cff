/*
 * Wraps the Microsoft Graph endpoint for the signed-in user's Outlook master categories. It can
 * list the first page, create a category, change a category's color by id, and delete a category
 * by display name, which first fetches the list to find the id. Each request puts the caller's
 * access token in its own Bearer header and goes through one shared static HttpClient. Send and
 * parse exceptions are caught and returned as null, false or Failed. Fetch remembers each token's
 * last outcome in shared static state, so a repeated identical result is logged at a lower level.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.EmailLogic;

public sealed class GraphCategoryApiClient
{
    /// <summary>
    /// Builds the names "preset0" to "preset24" with the invariant culture, so the digits do not
    /// depend on the current culture. These are the same 25 names that PresetColorHex matches.
    /// </summary>
    public static readonly IReadOnlyList<string> PresetKeys = Enumerable
        .Range(0, 25)
        .Select(i => "preset" + i.ToString(CultureInfo.InvariantCulture))
        .ToArray();

    /// <summary>
    /// GET and POST use this collection URL, while PATCH and DELETE append an escaped id to the
    /// same path.
    /// </summary>
    private const string CategoriesUrl = "https://graph.microsoft.com/v1.0/me/outlook/masterCategories";

    /// <summary>
    /// The token goes on each request message rather than on the client's default headers, so this
    /// one static client can serve any token.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _http = Lanrera.Windows.Manager.Networking.ExternalApiHttp.Shared;

    // 토큰별 직전 GET 결과 서명 — 같은 결과가 연속될 때 같은 로그를 되풀이하지 않기 위해 기록한다.
    private static readonly ConcurrentDictionary<int, string> _fetchSignatures = new();

    /// <summary>마지막 GET 결과 서명과 다를 때만 <c>true</c>(그리고 즉시 갱신). 로그를 "실패"가 아니라
    /// "이전 상태 대비 달라진 점"으로 바꾼다.</summary>
    private static bool FetchSignatureChanged(string accessToken, string signature, out string previous)
    {
        // Once more than 64 entries are held, the whole map is dropped before the lookup. The next
        // call for any token then finds no previous value and logs at full level again.
        if (_fetchSignatures.Count > 64)
        {
            _fetchSignatures.Clear();
        }

        // The key is the ordinal hash of the token, not the token text, and a null token hashes as
        // the empty string.
        var key = StringComparer.Ordinal.GetHashCode(accessToken ?? string.Empty);
        // A result counts as changed when nothing is stored, in which case previous is null, or
        // when the text differs. For example, "http:401" followed by "http:401" gives false, while
        // "http:401" followed by "ok:3" gives true.
        var changed = !_fetchSignatures.TryGetValue(key, out previous) || !string.Equals(previous, signature, StringComparison.Ordinal);
        // The new signature is stored on every call, so the next comparison is always against the
        // most recent outcome for that token.
        _fetchSignatures[key] = signature;

        return changed;
    }

    /// <summary>
    /// Reads the body once, passes the raw text to the diagnostic debug helper, and returns only
    /// the BodyShapeForLog result for the log line. A read failure returns a marker naming the
    /// exception type instead, so a failure log never throws.
    /// </summary>
    private static async Task<string> ReadBodyForLogAsync(System.Net.Http.HttpResponseMessage resp)
    {
        try
        {
            var raw = await resp.Content.ReadAsStringAsync();
            Lanrera.Windows.Manager.Networking.ApiClient.DebugBodyIfDiagnostic("Graph masterCategories", raw);

            return Lanrera.Windows.Manager.Networking.ApiClient.BodyShapeForLog(raw);
        }
        catch (Exception ex)
        {
            return "(몸통 읽기 실패: " + ex.GetType().Name + ")";
        }
    }

    // 범주 로그 전용 — 표시 이름을 그대로 남기지 않고 익명화한다.
    private static string NameForLog(string? name)
    {
        try
        {
            // The result has the form "pseudonym(shape)". Create and delete use it, while fetch
            // logs only counts.
            return LogPrivacy.Pseudonym(name) + "(" + LogPrivacy.Shape(name) + ")";
        }
        catch (Exception) // ANTI-PATTERN-IGNORE(bare-catch): 로그 헬퍼는 절대 실패해서는 안 된다
        {
            // 헬퍼 자체의 버그로 로그를 잃지 않는다 — "이름 미상"으로 남긴다.
            return "?";
        }
    }

    /// <summary>
    /// Fetch creates these only with a non-empty Id and DisplayName, and Color stays null when the
    /// server omits it.
    /// </summary>
    public sealed record GraphCategory(string Id, string DisplayName, string? Color);

    /// <summary>First page only.</summary>
    public async Task<IReadOnlyList<GraphCategory>?> FetchMasterCategoriesAsync(string accessToken)
    {
        if (string.IsNullOrEmpty(accessToken))
        {
            // 토큰이 없으면 조회하지 않는다 — null은 "알 수 없음"이다.
            Log.Debug("[Graph/범주] GET masterCategories 생략 — 토큰 없음(null 폴백)");

            return null;
        }

        // Timing starts before the send, so the logged milliseconds include network time.
        var sw = Stopwatch.StartNew();

        try
        {
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, CategoriesUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var resp = await _http.SendAsync(req);

            if (!resp.IsSuccessStatusCode)
            {
                var status = (int)resp.StatusCode;

                // The signature is "http:" plus the status code. With two 401s in a row, the first
                // logs a Warning and reads the body, and the second logs at Debug and never reads
                // the body.
                if (FetchSignatureChanged(accessToken, "http:" + status, out var prev))
                {
                    // Elapsed time is taken before the body is read, so the body read is not
                    // counted in it.
                    var ms = sw.ElapsedMilliseconds;
                    var body = await ReadBodyForLogAsync(resp);
                    Log.Warning("[Graph/범주] GET /me/outlook/masterCategories 실패 status={Status} {Ms}ms body={Body}", status, ms, body);
                }
                else
                {
                    // 같은 실패가 반복되면 실패가 아니라 "계속 그 상태"다 — 같은 몸통을 또 찍지 않는다.
                    Log.Debug("[Graph/범주] GET /me/outlook/masterCategories 실패 반복 status={Status} {Ms}ms (같은 서명 — 몸통 생략)", status, sw.ElapsedMilliseconds);
                }

                return null;
            }

            var list = new List<GraphCategory>();

            // Malformed JSON throws here and goes to the catch below, which produces null and an
            // "ex:JsonException" signature.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());

            // Only this page's "value" array is read. A missing or non-array value gives an empty
            // list, not null, and still counts as success.
            if (doc.RootElement.TryGetProperty("value", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    // GetString throws when the property is not a JSON string, for example a
                    // number, and that one entry makes the whole fetch return null.
                    var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;

                    // 표시 이름 앞뒤 공백은 정규화해서 쓴다.
                    var displayName = item.TryGetProperty("displayName", out var nameEl) ? nameEl.GetString()?.Trim() : null;
                    var color = item.TryGetProperty("color", out var colorEl) ? colorEl.GetString() : null;

                    // Entries without an id, or whose trimmed name is empty, are skipped silently,
                    // so the count can be lower than the server's array length.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(displayName))
                    {
                        list.Add(new GraphCategory(id, displayName, color));
                    }
                }
            }

            // 같은 서명의 연속 조회는 Verbose로 내린다 — 결과가 달라졌을 때만 Debug/Information 줄을 남긴다.
            if (FetchSignatureChanged(accessToken, "ok:" + list.Count, out var priorSignature))
            {
                // The signature holds only the count, so a rename with the same count reads as
                // unchanged. For example, "http:503" then "ok:4" logs an Information recovery
                // line, "ok:4" then "ok:5" logs at Debug, and a first call with no previous
                // signature also logs at Debug.
                if (priorSignature is not null && !priorSignature.StartsWith("ok", StringComparison.Ordinal))
                {
                    // 실패가 이어지던 구간의 복구.
                    Log.Information("[Graph/범주] GET /me/outlook/masterCategories 복구 — {Count}개 {Ms}ms", list.Count, sw.ElapsedMilliseconds);
                }
                else
                {
                    Log.Debug("[Graph/범주] GET /me/outlook/masterCategories 200 {Count}개 {Ms}ms", list.Count, sw.ElapsedMilliseconds);
                }
            }
            else
            {
                Log.Verbose("[Graph/범주] GET /me/outlook/masterCategories 200 {Count}개 {Ms}ms — 직전과 같음", list.Count, sw.ElapsedMilliseconds);
            }

            return list;
        }
        catch (Exception ex)
        {
            // The signature is the exception type name, so a repeating HttpRequestException logs
            // its stack once and then at Debug.
            if (FetchSignatureChanged(accessToken, "ex:" + ex.GetType().Name, out var prev))
            {
                Log.Warning(ex, "[Graph/범주] GET /me/outlook/masterCategories 예외 {Ms}ms — null 폴백", sw.ElapsedMilliseconds);
            }
            else
            {
                Log.Debug("[Graph/범주] GET /me/outlook/masterCategories 예외 반복 {Type} {Ms}ms (같은 서명 — 스택 생략)", ex.GetType().Name, sw.ElapsedMilliseconds);
            }

            // An exception and a failure status both return null, so callers see the same value
            // for either.
            return null;
        }
    }

    /// <summary>
    /// 범주 <b>생성</b>(POST). 성공이면 <c>Created</c>, 토큰이 없거나 전송 예외면 <c>Failed</c>,
    /// 그 밖의 실패 상태는 <see cref="RemoteNameCreate.OutcomeOf"/>로 판정한다.
    /// </summary>
    public async Task<RemoteNameCreateOutcome> CreateMasterCategoryAsync(
        string displayName,
        string accessToken,
        string color = "preset0")
    {
        if (string.IsNullOrEmpty(accessToken))
        {
            Log.Information("[Graph/범주] POST masterCategories 생략 — 토큰 없음 name={Name}", NameForLog(displayName));

            return RemoteNameCreateOutcome.Failed;
        }

        try
        {
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, CategoriesUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // color는 preset 이름으로 보낸다. 기본값은 프리셋 목록의 첫 항목.
            var content = JsonSerializer.Serialize(new { displayName, color });
            // Sends {"displayName":…,"color":…} with the name exactly as given, whereas fetch
            // trims names.
            req.Content = new System.Net.Http.StringContent(content, Encoding.UTF8, "application/json");

            // Timing starts after the body is built, so it measures only the send.
            var sw = Stopwatch.StartNew();

            using var resp = await _http.SendAsync(req);

            if (resp.IsSuccessStatusCode)
            {
                Log.Information(
                    "[Graph/범주] POST /me/outlook/masterCategories {Status} name={Name} color={Color} {Ms}ms",
                    (int)resp.StatusCode,
                    NameForLog(displayName),
                    color,
                    sw.ElapsedMilliseconds);

                return RemoteNameCreateOutcome.Created;
            }
            else
            {
                // 실패는 상태·표시 이름·본문 줄을 전부 남긴다.
                var status = (int)resp.StatusCode;
                var name = NameForLog(displayName);
                var ms = sw.ElapsedMilliseconds;
                // Status, name and elapsed time are captured before the body read, so the logged
                // time excludes the read.
                var body = await ReadBodyForLogAsync(resp);
                Log.Warning(
                    "[Graph/범주] POST /me/outlook/masterCategories 실패 status={Status} name={Name} color={Color} {Ms}ms body={Body}",
                    status,
                    name,
                    color,
                    ms,
                    body);
            }

            // Success returned earlier, so only failure status codes reach the OutcomeOf mapping.
            return RemoteNameCreate.OutcomeOf(resp.StatusCode);
        }
        catch (Exception ex)
        {
            // 전송 예외는 항상 Failed다.
            Log.Warning(ex, "[Graph/범주] POST /me/outlook/masterCategories 예외 name={Name}", NameForLog(displayName));

            return RemoteNameCreateOutcome.Failed;
        }
    }

    /// <summary>
    /// 서버 범주의 <b>색</b> 변경(PATCH). 성공이면 <c>true</c>, 입력이 비었거나 실패·예외면 <c>false</c>.
    /// </summary>
    public async Task<bool> UpdateMasterCategoryColorAsync(
        string id,
        string color,
        string accessToken)
    {
        // Any empty argument returns false without sending a request or writing a log line.
        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(color))
        {
            return false;
        }

        try
        {
            // EscapeDataString keeps characters such as '/' or '=' in the id inside a single path
            // segment.
            using var req = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Patch,
                "https://graph.microsoft.com/v1.0/me/outlook/masterCategories/" + Uri.EscapeDataString(id));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // Only color is in the body, so the category's name is left unchanged.
            var body = JsonSerializer.Serialize(new { color });
            req.Content = new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req);

            if (resp.IsSuccessStatusCode)
            {
                return true;
            }

            var status = (int)resp.StatusCode;
            var respBody = await ReadBodyForLogAsync(resp);
            Log.Warning("[Outlook/범주색] PATCH 실패 status={Status} id={Id} color={Color} body={Body}", status, id, color, respBody);

            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Outlook/범주색] PATCH 예외 id={Id}", id);
            return false;
        }
    }

    /// <summary>Deletes by first matching displayName. No-op when category is absent.</summary>
    public async Task<bool> DeleteMasterCategoryAsync(string displayName, string accessToken)
    {
        // displayName?.Length guards a null argument, in which case the logged length is 0.
        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(displayName))
        {
            Log.Information("[Graph/범주] DELETE 생략 — 토큰 또는 이름 없음 nameLen={Len}", displayName?.Length ?? 0);

            return false;
        }

        // Each delete triggers a fresh GET with its own logging, and that GET also updates this
        // token's fetch signature.
        var list = await FetchMasterCategoriesAsync(accessToken);

        if (list is null)
        {
            Log.Warning(
                "[Graph/범주] DELETE 불가 — id 해석용 GET 실패(앞선 GET 줄 참조) name={Name}",
                NameForLog(displayName));

            return false;
        }

        // Matching is case-insensitive ordinal and the first match wins. Fetched names are trimmed
        // but the argument is not, so " Work" does not match "Work".
        var target = list.FirstOrDefault(c => string.Equals(c.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));

        // A name that is absent counts as already deleted, so repeating a delete still returns
        // true.
        if (target is null)
        {
            Log.Information("[Graph/범주] DELETE 생략 — 서버에 없는 범주(성공 취급) name={Name} 서버범주={Count}개", NameForLog(displayName), list.Count);

            return true;
        }

        try
        {
            using var req = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Delete,
                "https://graph.microsoft.com/v1.0/me/outlook/masterCategories/" + Uri.EscapeDataString(target.Id));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var sw = Stopwatch.StartNew();

            using var resp = await _http.SendAsync(req);

            // A 404 here means the category vanished between the lookup and the delete, and it
            // also counts as success.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                Log.Information("[Graph/범주] DELETE /me/outlook/masterCategories/{Id} 404 — 이미 없음(성공 취급) name={Name} {Ms}ms", target.Id, NameForLog(displayName), sw.ElapsedMilliseconds);

                return true;
            }

            if (resp.IsSuccessStatusCode)
            {
                Log.Information(
                    "[Graph/범주] DELETE /me/outlook/masterCategories/{Id} {Status} name={Name} {Ms}ms",
                    target.Id,
                    (int)resp.StatusCode,
                    NameForLog(displayName),
                    sw.ElapsedMilliseconds);

                return true;
            }

            // 삭제 실패는 상태와 본문 줄을 남긴다.
            var deleteStatus = (int)resp.StatusCode;
            var deleteName = NameForLog(displayName);
            var deleteMs = sw.ElapsedMilliseconds;
            // Status, name and elapsed time are captured before the body read, so the logged time
            // excludes it.
            var deleteBody = await ReadBodyForLogAsync(resp);
            Log.Warning(
                "[Graph/범주] DELETE /me/outlook/masterCategories/{Id} 실패 status={Status} name={Name} {Ms}ms body={Body}",
                target.Id,
                deleteStatus,
                deleteName,
                deleteMs,
                deleteBody);

            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Graph/범주] DELETE /me/outlook/masterCategories/{Id} 예외 name={Name}", target.Id, NameForLog(displayName));

            return false;
        }
    }

    /// <summary>
    /// Lowercases with the invariant culture, so "PRESET7" matches "preset7". A null input becomes
    /// the empty string and returns null, as does any name outside the 25 presets.
    /// </summary>
    public static string? PresetColorHex(string? preset)
    {
        return (preset ?? string.Empty).ToLowerInvariant() switch
        {
            "preset0" => "#D13438",
            "preset1" => "#FF8C00",
            "preset2" => "#8E562E",
            "preset3" => "#EAA300",
            "preset4" => "#498205",
            "preset5" => "#008272",
            "preset6" => "#7A7D00",
            "preset7" => "#0078D4",
            "preset8" => "#8764B8",
            "preset9" => "#C30052",
            "preset10" => "#69797E",
            "preset11" => "#41535B",
            "preset12" => "#7A7574",
            "preset13" => "#4D4D4D",
            "preset14" => "#000000",
            "preset15" => "#A4262C",
            "preset16" => "#CA5010",
            "preset17" => "#5E3929",
            "preset18" => "#C19C00",
            "preset19" => "#0B6A0B",
            "preset20" => "#005E5E",
            "preset21" => "#4C5400",
            "preset22" => "#003C82",
            "preset23" => "#5C2E91",
            "preset24" => "#831241",
            _ => null,
        };
    }
}
