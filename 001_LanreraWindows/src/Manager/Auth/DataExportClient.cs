using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// "내 자료 내려받기" 의 데스크톱 쪽 — 메일로 받은 코드로 본인 자료를
/// 한 묶음으로 받아 내 컴퓨터에 저장한다. 코드는 서버가 맞는지만 본다.
///
/// 응답은 스트림으로 받아 디스크에 바로 쓴다 — 자료가 크면 통째로
/// 메모리에 담지 않는다.
/// </summary>
public sealed partial class DataExportClient
{
	internal const string CodePath = "/v1/me/export/code";
	internal const string DownloadPath = "/v1/me/export";
	internal const string DonePath = "/v1/me/export/done";
	internal const string RequestHeader = "X-Lanrera-Export-Request";
	private const string ManifestName = "manifest.json";
	private const string TempPrefix = "data-export-";

	private readonly ApiClient _api;
	private readonly AuthLogger _log;

	/// <summary>
	/// 응답을 읽는 사이 아무 일도 없으면 이만큼 기다려 본다. 서버가 파일을 다 만드는 시간이 아니라
	/// <b>읽히는 사이의 간격</b> 을 잰다 — 받는 양과 상관없이 조각이 계속 오면 끊지 않는다.
	/// 네트워크가 멈추면 그때는 끊는다.
	/// </summary>
	internal TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(120);

	public DataExportClient(ApiClient api, AuthLogger log)
	{
		_api = api;
		_log = log;
	}

	/// <summary>
	/// 코드를 보내 달라고 한다.
	/// </summary>
	public async Task<DataExportCodeResult> RequestCodeAsync(CancellationToken ct = default)
	{
		// 새로 요청할 때 남은 임시 파일을 치운다.
		ClearLeftovers();
		int status;
		string body;
		try
		{
			using var http = _api.CreateClient();
			using var content = new StringContent("{}", Encoding.UTF8, "application/json");
			using var resp = await http.PostAsync(CodePath, content, ct);
			status = (int)resp.StatusCode;
			body = await resp.Content.ReadAsStringAsync(ct);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			_log.Warn("[내려받기] 코드 요청 실패 — kind={Kind}", ex.GetType().Name);
			return new DataExportCodeResult(DataExportOutcome.Offline, null, 0, 0);
		}

		var result = ParseCode(status, body);
		if (result.Outcome == DataExportOutcome.Sent)
		{
			_log.Info("[내려받기] 코드 보냄 status={Code}", status);
		}
		else
		{
			_log.Warn("[내려받기] 코드 거절 status={Code} outcome={Outcome}", status, result.Outcome);
		}
		return result;
	}

	/// <summary>
	/// 받은 코드로 자료를 받는다.
	/// </summary>
	public async Task<DataExportDownload> DownloadAsync(
		string code,
		Action<long>? progress = null,
		CancellationToken ct = default)
	{
		// Any earlier data-export-* file is removed here, including a finished but unsaved bundle
		// from a previous call. Its path becomes invalid once a new download starts.
		ClearLeftovers();
		string temp;
		try
		{
			Directory.CreateDirectory(ExportFolder());
			temp = Path.Combine(ExportFolder(), TempPrefix + Guid.NewGuid().ToString("N") + ".part");
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			_log.Warn("[내려받기] 임시 폴더를 못 만듦 — kind={Kind}", ex.GetType().Name);
			return new DataExportDownload(DataExportOutcome.WriteFailed, null, null, null, 0);
		}

		// The temp file survives only on the Ok path. Every other exit, including thrown
		// exceptions, deletes it in the finally block. After Ok, the caller owns the temp path and
		// must hand it to SaveTo or Discard.
		var finished = false;
		try
		{
			using var http = _api.CreateClient();
			using var request = new HttpRequestMessage(HttpMethod.Post, DownloadPath)
			{
				Content = new StringContent(
					JsonSerializer.Serialize(new { code }),
					Encoding.UTF8,
					"application/json"),
			};
			// ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
			// by CopyBodyAsync instead of being buffered in memory.
			using var resp = await http.SendAsync(
				request,
				HttpCompletionOption.ResponseHeadersRead,
				ct);

			var status = (int)resp.StatusCode;
			if (status < 200 || status >= 300)
			{
				// 오류 본문은 짧다 — 받아서 코드만 읽고 버린다. 데이터는 쓰지 않는다.
				var err = await resp.Content.ReadAsStringAsync(ct);
				var outcome = Classify(status, err);
				_log.Warn("[내려받기] 거절 status={Code} outcome={Outcome}", status, outcome);
				return new DataExportDownload(outcome, null, null, null, 0);
			}

			// Several header values are joined with no separator. The manifest's "request" field
			// must equal that joined string exactly.
			var requestId = resp.Headers.TryGetValues(RequestHeader, out var values)
				? string.Join("", values)
				: null;

			// 본문은 스트림으로 받아 디스크에 바로 쓴다 — 자료가 크면 메모리에 통째로 잡히지 않는다.
			var total = await CopyBodyAsync(resp, temp, progress, ct);

			// 다 받았다는 것과 믿을 만한 묶음이라는 것은 별개다 — 목록과 파일 지문이 맞아야 남긴다.
			var signed = VerifyBundle(temp, requestId, out var reason);
			// A bundle is kept only if it verified and the response carried a request id.
			// VerifyBundle already fails when the id is null, so the id check also covers an empty
			// id.
			if (signed is null || string.IsNullOrEmpty(requestId))
			{
				_log.Warn("[내려받기] 묶음을 믿을 수 없어 버림 reason={Reason} bytes={Bytes}",
					reason ?? "no_request_id", total);
				return new DataExportDownload(DataExportOutcome.Incomplete, null, null, null, 0);
			}

			finished = true;
			_log.Info("[내려받기] 다 받음 bytes={Bytes}", total);
			return new DataExportDownload(DataExportOutcome.Ok, temp, requestId, signed, total);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (OperationCanceledException)
		{
			// 우리가 거두는 것은 멈춤 시한뿐이다.
			_log.Warn("[내려받기] 멈춤 시한 · 시간 초과 — 끝나지 않은 묶음을 버림");
			return new DataExportDownload(DataExportOutcome.Incomplete, null, null, null, 0);
		}
		catch (HttpRequestException ex)
		{
			_log.Warn("[내려받기] 요청 실패 — kind={Kind}", ex.GetType().Name);
			return new DataExportDownload(DataExportOutcome.Offline, null, null, null, 0);
		}
		catch (ExportWriteException ex)
		{
			_log.Warn("[내려받기] 임시 파일에 못 씀 — kind={Kind}", ex.InnerException?.GetType().Name);
			return new DataExportDownload(DataExportOutcome.WriteFailed, null, null, null, 0);
		}
		catch (IOException ex)
		{
			_log.Warn("[내려받기] 본문이 끊김 — kind={Kind}", ex.GetType().Name);
			return new DataExportDownload(DataExportOutcome.Incomplete, null, null, null, 0);
		}
		finally
		{
			if (!finished)
			{
				Discard(temp);
			}
		}
	}

	private async Task<long> CopyBodyAsync(
		HttpResponseMessage resp,
		string temp,
		Action<long>? progress,
		CancellationToken ct)
	{
		await using var source = await resp.Content.ReadAsStreamAsync(ct);
		FileStream opened;
		try
		{
			opened = new FileStream(
				temp,
				FileMode.CreateNew,
				FileAccess.Write,
				FileShare.None,
				bufferSize: 81920,
				useAsync: true);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			throw new ExportWriteException(ex);
		}
		await using var file = opened;
		var buffer = new byte[81920];
		long total = 0;
		while (true)
		{
			// 읽을 때만 기다림을 잰다 — 디스크 쓰기에 걸린 시간까지 재지 않는다.
			using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// The stall window restarts on every pass because the linked source is created anew
			// each loop. A body that keeps trickling in is never cut off, while a single read that
			// waits longer than StallTimeout is. The write below uses only the caller's token, so
			// slow disk writes do not count against the window.
			stall.CancelAfter(StallTimeout);
			var n = await source.ReadAsync(buffer, stall.Token);
			if (n == 0)
			{
				return total;
			}
			try
			{
				await file.WriteAsync(buffer.AsMemory(0, n), ct);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// 받아오는 IOException 과 구분해 WriteFailed 로 올린다.
				throw new ExportWriteException(ex);
			}
			total += n;
			progress?.Invoke(total);
		}
	}

	/// <summary>
	/// 임시 본을 사용자가 고른 경로로 옮긴다. 도착하지 않은 본을 고른 이름으로 남기지 않는다:
	/// 복사본을 같은 폴더에 만든 다음 교체한다.
	/// </summary>
	public bool SaveTo(string tempPath, string destination)
	{
		var part = destination + ".part";
		try
		{
			// The copy goes to destination + ".part" first, so an interrupted copy never appears
			// under the chosen name. The move then replaces any existing destination.
			File.Copy(tempPath, part, true);
			File.Move(part, destination, true);
			_log.Info("[내려받기] 저장함");
			return true;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
		{
			// 못 쓴 경로는 남기지 않는다.
			_log.Warn("[내려받기] 저장 실패 — kind={Kind}", ex.GetType().Name);
			Discard(part);
			return false;
		}
		finally
		{
			// The temp copy is deleted whether or not saving succeeded, so a failed save requires
			// a new download.
			Discard(tempPath);
		}
	}

	/// <summary>비운다 — 없는 파일은 그대로 끝낸다.</summary>
	public void Discard(string? path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return;
		}

		try
		{
			File.Delete(path);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
		{
			_log.Warn("[내려받기] 임시 파일을 못 지움 — kind={Kind}", ex.GetType().Name);
		}
	}

	/// <summary>
	/// 받은 번호와 저장한 묶음의 지문을 보내 받음을 알린다 — 2xx 만 성공으로 본다.
	/// </summary>
	public async Task<bool> ConfirmDeliveredAsync(string requestId, string manifestSha256, CancellationToken ct = default)
	{
		try
		{
			using var http = _api.CreateClient();
			using var content = new StringContent(
				JsonSerializer.Serialize(new { request = requestId, manifest = manifestSha256 }),
				Encoding.UTF8,
				"application/json");
			using var resp = await http.PostAsync(DonePath, content, ct);
			var status = (int)resp.StatusCode;
			// Only 2xx counts as confirmed. Transport failures and cancellation both return false
			// instead of throwing.
			if (status is >= 200 and < 300) return true;
			_log.Warn("[내려받기] 마감 거절 status={Code}", status);
			return false;
		}
		catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
		{
			_log.Warn("[내려받기] 마감 요청 실패 — kind={Kind}", ex.GetType().Name);
			return false;
		}
	}

	/// <summary>
	/// 받은 묶음이 이 요청의 것이고 목록에 적힌 파일마다 지문이 맞는지 본다 — 맞으면 목록의
	/// SHA-256 을, 아니면 null 과 그 까닭을 돌려준다.
	/// </summary>
	internal static string? VerifyBundle(
		string path,
		string? requestId,
		out string? reason)
	{
		reason = null;
		try
		{
			using var zip = ZipFile.OpenRead(path);
			var manifestEntry = zip.GetEntry(ManifestName);
			if (manifestEntry is null)
			{
				reason = "no_manifest";
				return null;
			}

			byte[] manifestBytes;
			using (var stream = manifestEntry.Open())
			using (var mem = new MemoryStream())
			{
				stream.CopyTo(mem);
				manifestBytes = mem.ToArray();
			}

			using var doc = JsonDocument.Parse(manifestBytes);
			var root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
			{
				reason = "manifest_shape";
				return null;
			}

			if (requestId is null
				|| !root.TryGetProperty("request", out var rq)
				|| rq.ValueKind != JsonValueKind.String
				|| rq.GetString() != requestId)
			{
				reason = "request_mismatch";
				return null;
			}

			// 한 칸이라도 어긋나면 전체를 버린다 — 반쪽 묶음으로 보이지 않게.
			var counted = 0;
			foreach (var section in new[] { "stores", "files", "reports" })
			{
				if (!root.TryGetProperty(section, out var rows) || rows.ValueKind != JsonValueKind.Array)
				{
					reason = "manifest_shape";
					return null;
				}
				foreach (var row in rows.EnumerateArray())
				{
					if (!VerifyRow(zip, row))
					{
						reason = "file_digest";
						return null;
					}
					counted++;
				}
			}

			// The redis row is optional, but when it is present as an object it is verified and
			// counted like any other row.
			if (root.TryGetProperty("redis", out var redis) && redis.ValueKind == JsonValueKind.Object)
			{
				if (!VerifyRow(zip, redis))
				{
					reason = "file_digest";
					return null;
				}
				counted++;
			}

			// 목록에 없는 파일이 끼어 있으면 믿지 않는다 — 목록 자체 하나를 더한 수와 같아야 한다.
			if (counted == 0 || zip.Entries.Count != counted + 1)
			{
				reason = "file_count";
				return null;
			}

			// The lowercase hex SHA-256 of the raw manifest bytes is what ConfirmDeliveredAsync
			// sends as the manifest fingerprint.
			return Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant();
		}
		catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException or UnauthorizedAccessException or KeyNotFoundException)
		{
			reason = ex.GetType().Name;
			return null;
		}
	}

	/// <summary>
	/// 목록의 한 칸이 가리키는 파일이 묶음에 있고, 그 SHA-256 이 적힌 값과 같은지.
	/// </summary>
	private static bool VerifyRow(ZipArchive zip, JsonElement row)
	{
		if (row.ValueKind != JsonValueKind.Object
			|| !row.TryGetProperty("file", out var file) || file.ValueKind != JsonValueKind.String
			|| !row.TryGetProperty("sha256", out var sha) || sha.ValueKind != JsonValueKind.String)
		{
			return false;
		}
		// Entry lookup is by exact name. A listed file that is absent from the zip fails the row.
		var entry = zip.GetEntry(file.GetString()!);
		if (entry is null) return false;
		using var stream = entry.Open();
		// ToHexString produces uppercase, so the comparison ignores case to accept manifests
		// written in either case.
		return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha.GetString(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// 코드 요청의 응답을 결과로 옮긴다 — 2xx 면 보냄(받는 주소·유효 초·재발송 대기 초), 아니면 <see cref="Classify"/>.
	/// </summary>
	internal static DataExportCodeResult ParseCode(int status, string body)
	{
		if (status is < 200 or >= 300) return new DataExportCodeResult(Classify(status, body));
		try
		{
			using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
			var root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object) return new DataExportCodeResult(DataExportOutcome.Sent);
			string? sentTo = root.TryGetProperty("sent_to", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
			int expires = root.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var ei) ? ei : 0;
			int resend = root.TryGetProperty("resend_after", out var r) && r.TryGetInt32(out var ri) ? ri : 0;
			return new DataExportCodeResult(DataExportOutcome.Sent, sentTo, expires, resend);
		}
		catch (JsonException)
		{
			Log.Debug("[내려받기] 코드 응답 본문이 JSON 이 아님 — 보냄으로만 본다");
			return new DataExportCodeResult(DataExportOutcome.Sent);
		}
	}

	/// <summary>
	/// 오류 본문의 코드를 받기 결과로 옮긴다 — 모르는 코드는 429 면 RateLimited, 아니면 Unknown.
	/// </summary>
	internal static DataExportOutcome Classify(int status, string body) => ErrorCode(body) switch
	{
		"export_code_wrong" => DataExportOutcome.WrongCode,
		"export_code_locked" => DataExportOutcome.CodeLocked,
		"export_code_expired" => DataExportOutcome.CodeExpired,
		"export_code_cooldown" => DataExportOutcome.Cooldown,
		"export_code_daily_limit" => DataExportOutcome.CodeDailyLimit,
		"export_daily_limit" => DataExportOutcome.DailyLimit,
		"export_in_progress" => DataExportOutcome.InProgress,
		"export_busy" => DataExportOutcome.Busy,
		"export_code_send_failed" => DataExportOutcome.SendFailed,
		"export_no_login_address" => DataExportOutcome.NoLoginAddress,
		"ACCOUNT_DELETION_PENDING" => DataExportOutcome.DeletionPending,
		_ => status == 429 ? DataExportOutcome.RateLimited : DataExportOutcome.Unknown,
	};

	/// <summary>오류 본문에서 코드를 뽑는다 — JSON 이 아니거나 코드가 문자열이 아니면 비운다.</summary>
	private static string? ErrorCode(string body)
	{
		if (string.IsNullOrWhiteSpace(body)) return null;
		try
		{
			using var doc = JsonDocument.Parse(body);
			if (doc.RootElement.ValueKind != JsonValueKind.Object
				|| !doc.RootElement.TryGetProperty("detail", out var detail)
				|| detail.ValueKind != JsonValueKind.Object)
			{
				return null;
			}
			// error_code is checked before code. The first one found that is a string wins.
			foreach (var key in new[] { "error_code", "code" })
			{
				if (detail.TryGetProperty(key, out var code) && code.ValueKind == JsonValueKind.String)
				{
					return code.GetString();
				}
			}
			return null;
		}
		catch (JsonException)
		{
			Log.Debug("[내려받기] 오류 본문이 JSON 이 아님 — 코드 모름");
			return null;
		}
	}

	/// <summary>일시 보관 폴더 — 앱 자료 폴더 아래에 둔다.</summary>
	private static string ExportFolder() => Path.Combine(AppDataFolder.Root, "exports");

	private void ClearLeftovers()
	{
		try
		{
			if (!Directory.Exists(ExportFolder()))
			{
				return;
			}
			foreach (var path in Directory.EnumerateFiles(ExportFolder(), TempPrefix + "*"))
			{
				Discard(path);
			}
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			_log.Warn("[내려받기] 남은 임시 파일을 못 봄 — kind={Kind}", ex.GetType().Name);
		}
	}

	/// <summary>응답을 쓰던 도중 디스크가 거부한 일 — 네트워크 끊김과 따로 잡힌다.</summary>
	private sealed class ExportWriteException(Exception inner) : Exception("write_failed", inner);
}
