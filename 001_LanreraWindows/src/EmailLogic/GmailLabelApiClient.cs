/*
 * Calls the Gmail v1 REST endpoints for labels and messages through one shared HttpClient, sending
 * the caller's bearer token on each request. The request methods turn HTTP failures and exceptions
 * into an empty list, false or a failure outcome instead of throwing. Label listing remembers a
 * signature of the last result per token, so a repeated identical result or failure is logged at a
 * lower level. Trash, untrash and modify all go through one POST helper that counts 404 as success
 * and reports each call to a sensor. The batch variants run that helper for many ids at once and
 * return the ids that succeeded.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Serilog;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// <see href="https://gmail.googleapis.com/gmail/v1/users/me/labels">Gmail v1 Labels API</see>와 Messages API를 HttpClient로 직접 호출한다 —
/// 라벨 조회·생성·색 변경·삭제, 메시지 휴지통 이동·복원·라벨 변경.
/// </summary>
public sealed class GmailLabelApiClient
{
	// 공유 HttpClient — 매번 새 핸들러(소켓)를 만들지 않는다(소켓 고갈 차단).
	private static readonly HttpClient _http = Manager.Networking.ExternalApiHttp.Shared;
	/// <summary>
	/// Both URLs act on the user "me", so the access token alone decides which mailbox is touched.
	/// </summary>
	private const string LabelsUrl = "https://gmail.googleapis.com/gmail/v1/users/me/labels";
	private const string MessagesUrl = "https://gmail.googleapis.com/gmail/v1/users/me/messages";
	/// <summary>
	/// Each batch call makes its own semaphore from this value, so the cap is per batch, not across
	/// the whole client.
	/// </summary>
	private const int MaxParallelMessageActions = 6;

	// 목록조회 반복 기록이 같은 내용으로 로그를 덮던 문제 해소 — 직전 목록조회 결과의 서명을 토큰(계정)별로 기억하고,
	// 같은 서명이 반복되면 낮은 수준으로만 남긴다.
	private static readonly ConcurrentDictionary<int, string> _fetchSignatures = new();

	/// <summary>직전 목록조회 서명을 새로 단다. 처음이거나 서명이 바뀌었으면 true, 같은 서명의 반복이면 false다.
	/// <paramref name="previous"/>는 직전 서명(없으면 null).</summary>
	private static bool FetchSignatureChanged(string accessToken, string signature, out string? previous)
	{
		// Once more than 64 entries exist, clearing them all means the next fetch for any token
		// counts as changed and logs once at the higher level.
		if (_fetchSignatures.Count > 64) _fetchSignatures.Clear();   // 토큰을 바꿔 쓸 때 항목이 쌓이지 않도록 한도를 둔다
		// The key is the ordinal hash of the token, so the token text itself is not stored in the
		// map; a null token hashes as the empty string.
		int key = StringComparer.Ordinal.GetHashCode(accessToken ?? string.Empty);
		// Example: the first "ok:12:5" for a token gives true, the same "ok:12:5" next time gives
		// false, then "http:401" gives true again.
		bool changed = !_fetchSignatures.TryGetValue(key, out string? last) || !string.Equals(last, signature, StringComparison.Ordinal);
		previous = last;
		// The new signature is stored whether or not it changed, so every call compares against
		// the result just before it.
		_fetchSignatures[key] = signature;
		return changed;
	}

	// 실패 몸통을 모양(shape)으로 줄여 경고 줄에 남긴다(원문은 진단용 디버그 경로로만 보낸다).
	private static async Task<string> ReadBodyForLogAsync(HttpResponseMessage resp)
	{
		// The body is read only for logging; if reading fails, the log line still gets the
		// exception type name.
		try
		{
			string body = await resp.Content.ReadAsStringAsync();
			Lanrera.Windows.Manager.Networking.ApiClient.DebugBodyIfDiagnostic("Gmail labels", body);
			return Lanrera.Windows.Manager.Networking.ApiClient.BodyShapeForLog(body);
		}
		catch (Exception ex) { return "(몸통 읽기 실패: " + ex.GetType().Name + ")"; }
	}

	// 로그에 남기는 라벨 이름은 가명과 모양만 드러낸다(이름은 사용자 지정이라 원문을 남기지 않는다).
	private static string NameForLog(string name)
	{
		// Any failure in the privacy helpers yields "?", so building a log line never breaks the
		// request.
		try { return ViewModels.LogPrivacy.Pseudonym(name) + "(" + ViewModels.LogPrivacy.Shape(name) + ")"; }
		catch { return "?"; }
	}

	/// <summary>
	/// An empty list comes back for a failed status, a parse error or any exception, so an empty
	/// result alone does not tell "no labels" from "fetch failed".
	/// </summary>
	public async Task<IReadOnlyList<GmailLabel>> FetchLabelsAsync(string accessToken)
	{
		var sw = Stopwatch.StartNew();
		try
		{
			using var req = new HttpRequestMessage(HttpMethod.Get, LabelsUrl);
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

			using var resp = await _http.SendAsync(req);
			if (!resp.IsSuccessStatusCode)
			{
				int failStatus = (int)resp.StatusCode;
				// With the signature "http:<status>", a repeated 401 logs the warning and body
				// once, then only a Debug line until the outcome changes.
				if (FetchSignatureChanged(accessToken, $"http:{failStatus}", out _))
				{
					Debug.WriteLine($"[GmailLabelApiClient] GET labels → {(int)resp.StatusCode} ({sw.ElapsedMilliseconds}ms)");
					Log.Warning("[Gmail/라벨] GET /labels 실패 status={Status} {Ms}ms body={Body}", failStatus, sw.ElapsedMilliseconds, await ReadBodyForLogAsync(resp));
				}
				else Log.Debug("[Gmail/라벨] GET /labels 실패 반복 status={Status} {Ms}ms (같은 서명 — 몸통 생략)", failStatus, sw.ElapsedMilliseconds);
				return Array.Empty<GmailLabel>();
			}

			string body = await resp.Content.ReadAsStringAsync();

			var labels = new List<GmailLabel>();
			using var doc = JsonDocument.Parse(body);
			// A missing or non-array "labels" property yields an empty list that still counts as
			// success and records the signature "ok:0:0".
			if (doc.RootElement.TryGetProperty("labels", out var arr) && arr.ValueKind == JsonValueKind.Array)
			{
				foreach (var item in arr.EnumerateArray())
				{
					string? id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
					string? name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
					// A missing "type" defaults to "user"; a JSON null type reads as null and is
					// replaced with "user" when the label is built.
					string? type = item.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : "user";
					string? bg = null;
					// The background is taken only when "color" is an object holding a string
					// backgroundColor; textColor is never read here.
					if (item.TryGetProperty("color", out var colorEl) &&
					    colorEl.ValueKind == JsonValueKind.Object &&
					    colorEl.TryGetProperty("backgroundColor", out var bgEl) &&
					    bgEl.ValueKind == JsonValueKind.String)
						bg = bgEl.GetString();
					// Entries without an id or a name are dropped without a log.
					if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
						labels.Add(new GmailLabel(id, name, type ?? "user", bg));
				}
			}

			Debug.WriteLine($"[GmailLabelApiClient] ✅ labels 수신: {labels.Count}개 ({sw.ElapsedMilliseconds}ms)");
			Debug.WriteLine($"[GmailLabelApiClient] user 라벨: {labels.Count(l => l.Type == "user")}개");
			int userLabelCount = labels.Count(l => l.Type == "user");
			// The signature holds only the two counts, so a renamed label with unchanged counts is
			// logged as a repeat at Verbose.
			if (FetchSignatureChanged(accessToken, $"ok:{labels.Count}:{userLabelCount}", out string? prevSignature))
			{
				// 실패 뒤 첫 성공은 복구로 Information에 남기고, 그 밖의 새 결과는 Debug로 — 같은 결과의 반복은 Verbose로 낮춘다.
				if (prevSignature != null && !prevSignature.StartsWith("ok", StringComparison.Ordinal))
					Log.Information("[Gmail/라벨] GET /labels 복구 — {Count}개 {Ms}ms", labels.Count, sw.ElapsedMilliseconds);
				else
					Log.Debug("[Gmail/라벨] GET /labels 200 {Count}개(사용자 {User}) {Ms}ms", labels.Count, userLabelCount, sw.ElapsedMilliseconds);
			}
			else
				Log.Verbose("[Gmail/라벨] GET /labels 200 {Count}개(사용자 {User}) {Ms}ms — 직전과 같음", labels.Count, userLabelCount, sw.ElapsedMilliseconds);
			return labels;
		}
		catch (Exception ex)
		{
			// The signature uses only the exception type, so different messages of the same type,
			// such as two timeouts, count as a repeat.
			if (FetchSignatureChanged(accessToken, "ex:" + ex.GetType().Name, out _))
			{
				Debug.WriteLine($"[GmailLabelApiClient] ❌ FetchLabelsAsync 오류: {ex.Message} ({sw.ElapsedMilliseconds}ms)");
				Log.Warning(ex, "[Gmail/라벨] GET /labels 예외 {Ms}ms — 빈 목록 반환", sw.ElapsedMilliseconds);
			}
			else Log.Debug("[Gmail/라벨] GET /labels 예외 반복 {Type} {Ms}ms (같은 서명 — 스택 생략)", ex.GetType().Name, sw.ElapsedMilliseconds);
			return Array.Empty<GmailLabel>();
		}
	}

	/// <summary>
	/// 라벨 생성(POST /labels). 성공이면 Created, 실패 상태는 <see cref="RemoteNameCreate"/>.OutcomeOf로,
	/// 예외는 Failed로 돌려준다. 재시도는 없다.
	/// </summary>
	public async Task<RemoteNameCreateOutcome> CreateLabelAsync(string name, string accessToken)
	{
		try
		{
			using var req = new HttpRequestMessage(HttpMethod.Post, LabelsUrl);
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
			// Only the name comes from the caller, and the serializer escapes it; the new label is
			// set visible in both the label list and the message list.
			string payload = JsonSerializer.Serialize(new { name, labelListVisibility = "labelShow", messageListVisibility = "show" });
			req.Content = new StringContent(payload, Encoding.UTF8, "application/json");

			// The stopwatch starts after the request is built, so the logged time covers the send
			// and response only.
			var sw = Stopwatch.StartNew();
			using var resp = await _http.SendAsync(req);
			if (resp.IsSuccessStatusCode)
			{
				Debug.WriteLine($"[GmailLabelApiClient] ✅ CreateLabel: {(int)resp.StatusCode} ({sw.ElapsedMilliseconds}ms)");
				Log.Information("[Gmail/라벨] POST /labels {Status} name={Name} {Ms}ms", (int)resp.StatusCode, NameForLog(name), sw.ElapsedMilliseconds);
				return RemoteNameCreateOutcome.Created;
			}
			Debug.WriteLine($"[GmailLabelApiClient] ❌ CreateLabel: {(int)resp.StatusCode}");
			Log.Warning("[Gmail/라벨] POST /labels 실패 status={Status} name={Name} {Ms}ms body={Body}",
				(int)resp.StatusCode, NameForLog(name), sw.ElapsedMilliseconds, await ReadBodyForLogAsync(resp));
			// The failure body has already been read for the warning before the status is mapped
			// to an outcome.
			return RemoteNameCreate.OutcomeOf(resp.StatusCode);
		}
		catch (Exception ex)
		{
			Debug.WriteLine($"[GmailLabelApiClient] ❌ CreateLabel 오류: {ex.Message}");
			Log.Warning(ex, "[Gmail/라벨] POST /labels 예외 name={Name}", NameForLog(name));
			return RemoteNameCreateOutcome.Failed;
		}
	}

	/// <summary>
	/// 라벨 색상 지정/변경(PATCH /labels/{id}) — <paramref name="backgroundColor"/> = label.color.backgroundColor,
	/// <paramref name="textColor"/> = label.color.textColor. 실패 → false.
	/// </summary>
	public async Task<bool> UpdateLabelColorAsync(string id, string backgroundColor, string textColor, string accessToken)
	{
		try
		{
			// Escaping the id keeps reserved characters from changing the request path.
			string url = LabelsUrl + "/" + Uri.EscapeDataString(id);
			using var req = new HttpRequestMessage(HttpMethod.Patch, url);
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
			// Both colors are sent together under "color", with no local check of their values.
			string payload = JsonSerializer.Serialize(new { color = new { backgroundColor, textColor } });
			req.Content = new StringContent(payload, Encoding.UTF8, "application/json");

			using var resp = await _http.SendAsync(req);
			if (resp.IsSuccessStatusCode)
			{
				Debug.WriteLine($"[GmailLabelApiClient] ✅ UpdateLabelColor: {id} → {backgroundColor} ({(int)resp.StatusCode})");
				return true;
			}
			Debug.WriteLine($"[GmailLabelApiClient] ❌ UpdateLabelColor({id}) {(int)resp.StatusCode}");
			Log.Warning("[Gmail/라벨색] PATCH 실패 status={Status} id={Id} bg={Bg} body={Body}",
				(int)resp.StatusCode, id, backgroundColor, await ReadBodyForLogAsync(resp));
			return false;
		}
		catch (Exception ex)
		{
			Debug.WriteLine($"[GmailLabelApiClient] ❌ UpdateLabelColor({id}) 예외: {ex.Message}");
			Log.Warning(ex, "[Gmail/라벨색] PATCH 예외 id={Id}", id);
			return false;
		}
	}

	/// <summary>
	/// 라벨 삭제(DELETE /labels/{id}). 404는 이미 없다는 뜻이라 성공으로 받는다.
	/// </summary>
	public async Task<bool> DeleteLabelAsync(string id, string accessToken)
	{
		try
		{
			string url = LabelsUrl + "/" + Uri.EscapeDataString(id);
			using var req = new HttpRequestMessage(HttpMethod.Delete, url);
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

			var sw = Stopwatch.StartNew();
			using var resp = await _http.SendAsync(req);
			// 404 is checked first because it is not a success status; deleting a label that is
			// already gone still reports true.
			if (resp.StatusCode == HttpStatusCode.NotFound)
			{
				Debug.WriteLine($"[GmailLabelApiClient] DeleteLabel {id}: 404 — 이미 없음 👍");
				Log.Information("[Gmail/라벨] DELETE /labels/{Id} 404 — 이미 없음(성공 취급) {Ms}ms", id, sw.ElapsedMilliseconds);
				return true;
			}
			if (resp.IsSuccessStatusCode)
			{
				Debug.WriteLine($"[GmailLabelApiClient] ✅ DeleteLabel: {id} ({(int)resp.StatusCode})");
				Log.Information("[Gmail/라벨] DELETE /labels/{Id} {Status} {Ms}ms", id, (int)resp.StatusCode, sw.ElapsedMilliseconds);
				return true;
			}
			Debug.WriteLine($"[GmailLabelApiClient] ❌ DeleteLabel({id}) {(int)resp.StatusCode}");
			Log.Warning("[Gmail/라벨] DELETE /labels/{Id} 실패 status={Status} {Ms}ms body={Body}",
				id, (int)resp.StatusCode, sw.ElapsedMilliseconds, await ReadBodyForLogAsync(resp));
			return false;
		}
		catch (Exception ex)
		{
			Debug.WriteLine($"[GmailLabelApiClient] ❌ DeleteLabel({id}) 예외: {ex.Message}");
			Log.Warning(ex, "[Gmail/라벨] DELETE /labels/{Id} 예외", id);
			return false;
		}
	}

	/// <summary>메시지 동작(POST /messages/{id}/{action}) 공통 경로 — 404는 목표 달성으로 친다.</summary>
	private async Task<bool> PostMessageActionAsync(string messageId, string action, string? bodyJson, string accessToken, CancellationToken ct)
	{
		// A blank id returns false at once, with no request and no sensor record.
		if (string.IsNullOrWhiteSpace(messageId)) return false;
		string endpoint = $"{MessagesUrl}/{Uri.EscapeDataString(messageId)}/{action}";
		// The sensor call starts before the try block so the finally block can always end it with
		// the same id.
		Guid callId = Lanrera.Windows.AppStatus.Sensors.APICallSensor.Start(
			endpoint,
			"GmailLabelApiClient",
			"messages." + action);
		long callStart = Stopwatch.GetTimestamp();
		// If an exception happens before any response, the status stays 0 and the sensor receives
		// 0 together with the captured exception.
		int statusCode = 0;
		Exception? capturedError = null;
		try
		{
			using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
			if (bodyJson != null) req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

			using var resp = await _http.SendAsync(req, ct);
			statusCode = (int)resp.StatusCode;
			// This also covers modify, so a missing message reports success even though no label
			// changed.
			if (resp.StatusCode == HttpStatusCode.NotFound) return true;   // 이미 휴지통/없음 — 목표 달성으로 친다
			if (!resp.IsSuccessStatusCode)
			{
				Log.Error("❌ GmailLabelApiClient messages.{Action} 실패: status={Status} id={Id}", action, statusCode, ViewModels.LogPrivacy.MailTag(messageId));
				return false;
			}
			return true;
		}
		catch (Exception ex)
		{
			capturedError = ex;
			Log.Error("❌ GmailLabelApiClient messages.{Action} 실패: {Reason} id={Id}", action, ex.Message, ViewModels.LogPrivacy.MailTag(messageId));
			return false;
		}
		finally
		{
			// The duration is truncated to whole milliseconds when it is passed on.
			double dur = Stopwatch.GetElapsedTime(callStart).TotalMilliseconds;
			Lanrera.Windows.AppStatus.Sensors.APICallSensor.End(
				callId,
				endpoint,
				statusCode,
				capturedError,
				(int)dur,
				0);
		}
	}

	/// <summary>
	/// Trash and untrash send no body; the action name alone selects the endpoint.
	/// </summary>
	public Task<bool> TrashMessageAsync(string messageId, string accessToken, CancellationToken ct = default)
		=> PostMessageActionAsync(messageId, "trash", bodyJson: null, accessToken, ct);

	public Task<bool> UntrashMessageAsync(string messageId, string accessToken, CancellationToken ct = default)
		=> PostMessageActionAsync(messageId, "untrash", bodyJson: null, accessToken, ct);

	/// <summary>
	/// 메시지 라벨 부착/제거(POST /messages/{id}/modify). 더할 것도 뺄 것도 없으면 호출하지 않고 true를 돌려준다.
	/// </summary>
	public Task<bool> ModifyMessageAsync(string messageId, IReadOnlyList<string> addLabelIds, IReadOnlyList<string> removeLabelIds, string accessToken, CancellationToken ct = default)
	{
		// Null or empty lists are left out of the payload, e.g. add ["L1"] with remove [] sends
		// {"addLabelIds":["L1"]}.
		var payload = new Dictionary<string, IReadOnlyList<string>>();
		if (addLabelIds is { Count: > 0 }) payload["addLabelIds"] = addLabelIds;
		if (removeLabelIds is { Count: > 0 }) payload["removeLabelIds"] = removeLabelIds;
		// This check runs before the id check, so a blank id with nothing to change returns true,
		// while a blank id with changes returns false.
		if (payload.Count == 0) return Task.FromResult(true);   // 더할 것도 뺄 것도 없는 호출 — 보내지 않는다
		return PostMessageActionAsync(messageId, "modify", JsonSerializer.Serialize(payload), accessToken, ct);
	}

	// 배치 — 최대 MaxParallelMessageActions개씩 동시에 돌리고, 성공한 메시지 id만 돌려준다.
	public Task<HashSet<string>> TrashMessagesAsync(IReadOnlyList<string> messageIds, string accessToken, CancellationToken ct = default)
		=> RunMessageActionBatchAsync(messageIds, id => TrashMessageAsync(id, accessToken, ct));

	public Task<HashSet<string>> UntrashMessagesAsync(IReadOnlyList<string> messageIds, string accessToken, CancellationToken ct = default)
		=> RunMessageActionBatchAsync(messageIds, id => UntrashMessageAsync(id, accessToken, ct));

	/// <summary>
	/// The same add and remove lists are applied to every message in the batch.
	/// </summary>
	public Task<HashSet<string>> ModifyMessagesAsync(IReadOnlyList<string> messageIds, IReadOnlyList<string> addLabelIds, IReadOnlyList<string> removeLabelIds, string accessToken, CancellationToken ct = default)
		=> RunMessageActionBatchAsync(messageIds, id => ModifyMessageAsync(id, addLabelIds, removeLabelIds, accessToken, ct));

	private static async Task<HashSet<string>> RunMessageActionBatchAsync(IReadOnlyList<string> messageIds, Func<string, Task<bool>> action)
	{
		var ok = new HashSet<string>(StringComparer.Ordinal);
		// Null or empty input returns an empty set without creating a semaphore.
		if (messageIds is null || messageIds.Count == 0) return ok;
		using var gate = new SemaphoreSlim(MaxParallelMessageActions, MaxParallelMessageActions);
		// All tasks are created at once, and the semaphore lets at most MaxParallelMessageActions
		// of them past WaitAsync; duplicate ids are each sent and collapse in the result set.
		var results = await Task.WhenAll(messageIds.Select(async id =>
		{
			await gate.WaitAsync().ConfigureAwait(false);
			try { return (Id: id, Ok: await action(id).ConfigureAwait(false)); }
			finally { gate.Release(); }
		})).ConfigureAwait(false);
		// Only successes are returned, so callers find the failed ids by subtracting this set from
		// their input.
		foreach (var r in results) if (r.Ok) ok.Add(r.Id);
		return ok;
	}

	/// <summary>Gmail Labels API 응답에서 추출한 라벨 정보.</summary>
	public sealed record GmailLabel(
		string Id,
		string Name,
		string Type,                   // "system" | "user"
		string? BackgroundColor = null // Gmail color.backgroundColor (null = 색 없음)
	);
}
