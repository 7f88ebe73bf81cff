using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

using Lanrera.Windows.Utilities;

using Serilog;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// T2 영구 로컬 버퍼 — 한 줄씩 JSON, 계정별 시간 파일
/// (<c>YYYY-MM-DD_buffer_{email16자}.jsonl</c>). 복원+필터+ack+압축을
/// 로컬에서 처리한다. 블로킹 I/O.
/// </summary>
internal sealed class BufferSink
{
	public static readonly BufferSink Shared = new();
	private static readonly TimeSpan T2MaxAge = RetentionPolicy.Keep("device.telemetry_t2", TimeSpan.FromHours(24));
	private static readonly int MaxRowsPerFile = RetentionPolicy.Count("device.telemetry_t2", 500);

	/// <summary>ack 키 — 바이트 오프셋은 파일마다 겹친다. (fileURL, offset) 쌍이어야 유일하다.</summary>
	private readonly record struct AckKey(string FileUrl, long ByteOffset);

	/// <summary>
	/// Ack compacts once 20 or more rows are pending, so small acks don't rewrite files each time.
	/// </summary>
	private const int CompactThreshold = 20;
	private readonly object _q = new();
	private readonly HashSet<AckKey> _ackedRows = new();

	// 압축은 최신 스냅샷으로 읽고 덮어쓴다. FetchBatch 로 행 좌표를 받아 간 채
	// 아직 ack 하지 못한 구간 동안에는 압축을 보류하도록 잡아 두는 기록.
	private readonly HashSet<long> _coordHolds = new();

	// 갱신본 저장이 실패하면 ack 를 남겨 두고 다음 compact 에서 같은 행을 다시 지운다.
	// 실패는 상태가 바뀔 때만 드러낸다.
	private bool _compactFailing;
	/// <summary>
	/// Hold ids start at 1 and only grow, so a released id is never handed out again.
	/// </summary>
	private long _nextCoordHold;

	private BufferSink() : this(Path.Combine(TelemetryRuntime.AppSupportRoot, "Logs")) { }

	/// <summary>시험 격리용 — 버퍼를 별도 디렉터리에 둔다.</summary>
	internal BufferSink(string logsDir)
	{
		_logsDir = logsDir;
		try { _ = Directory.CreateDirectory(_logsDir); } catch { }
	}

	// 호출자가 가져간 행이 전송 중에 압축으로 사라지지 않도록 잠근다.
	public long HoldCoordinates()
	{
		// Each call must be paired with ReleaseCoordinates; while any hold is open, Compact does
		// nothing.
		lock (_q) { long id = ++_nextCoordHold; _coordHolds.Add(id); return id; }
	}

	public void ReleaseCoordinates(long id) { lock (_q) _coordHolds.Remove(id); }

	internal int PendingAckCountForTests
	{
		get { lock (_q) return _ackedRows.Count; }
	}

	private static string TierStr(ErrorPolicy.Tier tier) => tier == ErrorPolicy.Tier.T1 ? "T1" : "T2";

	/// <summary>eventSeq 값을 long 으로 정규화.</summary>
	private static long? ExtractSeq(Dictionary<string, object> row)
	{
		if (!row.TryGetValue("eventSeq", out object? v) || v is null)
			return null;
		// Normalizes the number shapes a row can carry before or after a JSON round trip;
		// fractional doubles and non-numeric strings give null.
		return v switch
		{
			long l => l,
			int i => i,
			double d when d == Math.Floor(d)
				&& d >= long.MinValue && d <= long.MaxValue => (long)d,
			System.Text.Json.JsonElement e when
				e.ValueKind == System.Text.Json.JsonValueKind.Number
				&& e.TryGetInt64(out long l) => l,
			string s when long.TryParse(s, out long l) => l,
			_ => null
		};
	}

	/// <summary>T2 한 행 append.</summary>
	public BufferedRow? Append(Dictionary<string, object> row, ErrorPolicy.Tier tier, string account) => Append(row, tier, account, out _);

	/// <summary>실패 사유까지 드러내는 append — 버리더라도 사유를 남긴다(조용한 구멍 금지).</summary>
	public BufferedRow? Append(Dictionary<string, object> row, ErrorPolicy.Tier tier, string account, out string? failure)
	{
		failure = null;
		lock (_q)
		{
			long? seq = ExtractSeq(row);
			// A row without a usable eventSeq is never written, because FetchBatch could not
			// return it later.
			if (seq is null)
			{
				failure = "event_seq_missing";
				return null;
			}

			string tierStr = TierStr(tier);
			var enriched = new Dictionary<string, object>(row) { ["tier"] = tierStr };
			string line;
			try
			{
				line = JsonSerializer.Serialize(enriched, JsonOpts) + "\n";
			}
			catch (Exception e)
			{
				failure = "serialize:" + e.GetType().Name;
				return null; // 직렬화 실패는 조용히 삼키지 않는다
			}
			string canon = NormalizeAccount(account);
			// The file name uses the UTC date at append time, so rows written after midnight go to
			// a new file.
			string url = UrlForToday(canon);
			EnsureFileExists(url);
			byte[] data = Encoding.UTF8.GetBytes(line);
			long offset;
			try
			{
				using (var fs = new FileStream(url, FileMode.Append, FileAccess.Write))
				{
					// Offset is the file length before the write; together with the path it is the
					// row's ack key.
					offset = fs.Position;
					fs.Write(data, 0, data.Length);
				}
			}
			catch (Exception e)
			{
				// 읽기전용 폴더·임시폴더 정리·드라이브 부재·계정 변경 중 — 사유를 남긴다.
				failure = "write:" + e.GetType().Name;
				return null;
			}
			return new BufferedRow(seq.Value, url, offset, data.Length, tierStr, enriched);
		}
	}

	/// <summary>미송출 분 한 줄씩(<b>스트리밍</b>).</summary>
	public List<BufferedRow> FetchBatch(ErrorPolicy.Tier tier, int limit = 50,
		string? account = null)
	{
		lock (_q)
		{
			string tierStr = TierStr(tier);
			var result = new List<BufferedRow>();
			foreach (string url in account != null ? BufferFiles(account) : AllBufferFiles())
			{
				if (result.Count >= limit)
					break;
				byte[] data;
				try
				{
					data = File.ReadAllBytes(url);
				}
				catch
				{
					continue;
				}
				long offset = 0;
				foreach (byte[] lineData in SplitLines(data))
				{
					long aStart = offset;
					// Each line counts its own bytes plus the '\n', matching the offsets Append
					// records. Blank lines are skipped by SplitLines yet contribute no bytes here,
					// so a file with empty lines would shift the keys.
					offset += lineData.Length + 1; // 다음 줄은 여기서부터.
					if (result.Count >= limit)
						break;
					// Acked rows stay in the file until compaction, so they have to be skipped
					// here.
					if (_ackedRows.Contains(new AckKey(url, aStart)))
						continue;
					var row = ParseLine(lineData);
					if (row is null)
						continue; // must be valid JSON
					if (row.GetValueOrDefault("tier") as string is not string tierValue || tierValue != tierStr)
						continue;
					long? seq = ExtractSeq(row);
					if (seq is null)
						continue;
					result.Add(new BufferedRow(seq.Value, url, aStart, lineData.Length + 1,
						tierValue, row));
				}
			}

			return result;
		}
	}

	/// <summary>서버 ack 된 줄을 표시.</summary>
	public void Ack(List<BufferedRow> rows)
	{
		lock (_q)
		{
			foreach (var r in rows)
				_ = _ackedRows.Add(new AckKey(r.FileUrl, r.ByteOffset));
			if (_ackedRows.Count >= CompactThreshold)
				Compact();
		}
	}

	/// <summary>송출 성공 배치 수에 의존하지 않고 같은 조건을 다시 본다. 누적이 실재할 때만 다시 쓴다.</summary>
	public void CompactIfNeeded()
	{
		lock (_q) { if (_ackedRows.Count > 0) Compact(); }
	}

	/// <summary>강제 다시 쓰기 — 누적이 없으면 아무 비용이 없다(진단 번들 생성 직전).</summary>
	public void CompactNow()
	{
		lock (_q) { if (_ackedRows.Count > 0) Compact(); }
	}

	/// <summary>ack 행만 제거해 tmp 에 쓴 뒤 원본을 덮는다. 파일별 ack 집합 방식.</summary>
	private void Compact()
	{
		// 좌표를 잡아 둔 호출자가 하나라도 있으면 통째로 보류한다(다음 기회로 미룸).
		if (_coordHolds.Count > 0)
			return;
		List<string> files = AllBufferFiles();
		int failed = 0;
		string? lastErr = null;
		foreach (string fileUrl in files)
		{
			// Acks are matched per file because the same offset can appear in several files.
			HashSet<AckKey> acked = _ackedRows.Where(k => k.FileUrl == fileUrl).ToHashSet();
			if (acked.Count == 0)
				continue;

			// 최신 스냅샷으로 다시 읽는다.
			byte[] cur;
			try { cur = File.ReadAllBytes(fileUrl); }
			catch (Exception e) { failed++; lastErr ??= e.GetType().Name; continue; }

			var live = new List<byte[]>();
			long off = 0;
			foreach (byte[] lineData in SplitLines(cur))
			{
				int len = lineData.Length + 1;
				var key = new AckKey(fileUrl, off);
				off += len;
				// Keys are rebuilt from this fresh read, so a row appended after its ack was
				// recorded keeps its place.
				if (!acked.Contains(key)) live.Add(lineData);
			}
			string tmp = Path.ChangeExtension(fileUrl, ".tmp");
			try
			{
				using (var w = new FileStream(tmp, FileMode.Create, FileAccess.Write))
				{
					foreach (byte[] d in live)
					{
						w.Write(d, 0, d.Length);
						w.WriteByte((byte)'\n');
					}
				}
				// 복사는 대상이 있어도 그 자리에서 덮는다.
				File.Copy(tmp, fileUrl, overwrite: true);
				// Acks are cleared only after the copy succeeds; on failure they stay and the next
				// pass removes the same rows.
				_ = _ackedRows.RemoveWhere(k => k.FileUrl == fileUrl);
				try { File.Delete(tmp); } catch { }
			}
			catch (Exception e)
			{
				// 원본은 온전하고 ack 는 남는다 — 다음 compact 가 같은 행을 다시 지운다.
				try { File.Delete(tmp); } catch { }
				failed++;
				lastErr ??= e.GetType().Name;
			}
		}

		// 사라진 파일의 잔재가 쌓이지 않도록 어느 파일에도 속하지 않는 ack 항목은 훑어 버린다.
		var live_set = new HashSet<string>(files, StringComparer.Ordinal);
		// Drops acks whose file is neither listed nor on disk, e.g. after PurgeAll or an outside
		// deletion.
		_ = _ackedRows.RemoveWhere(k => !live_set.Contains(k.FileUrl) && !File.Exists(k.FileUrl));

		// 변화에서만 드러낸다 — 지속되는 실패가 매번 기록을 부풀리지 않게.
		if (failed > 0 && !_compactFailing)
			Log.Warning("⚠️ [BufferSink] compact 실패 — 파일 {N}개 · {Err} (ack 는 남긴다 — 그 행은 보내지 않고 다음 compact 가 다시 지운다)", failed, lastErr ?? "?");
		else if (failed == 0 && _compactFailing)
			Log.Information("[BufferSink] compact 다시 성공 — 남겨 둔 ack 를 지웠다");
		// Remembering the last outcome means a warning or recovery message is logged only when it
		// changes.
		_compactFailing = failed > 0;
	}

	/// <summary>
	/// 만료 보관 기준(T2MaxAge) 을 지난 미송출 T2 행을 ack(드롭) 로 표시한다.
	/// 실제 파일 정리는 이후의 compact 가 맡는다.
	/// </summary>
	public void PurgeExpiredT2()
	{
		lock (_q)
		{
			// Rows older than now minus T2MaxAge (24 h by default) are dropped; e.g. with 24 h, a
			// row 25 h old goes.
			long cutoffEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)T2MaxAge.TotalSeconds;
			foreach (string url in AllBufferFiles())
			{
				byte[] data;
				try { data = File.ReadAllBytes(url); }
				catch { continue; }

				long offset = 0;
				foreach (byte[] lineData in SplitLines(data))
				{
					int len = lineData.Length + 1;
					var key = new AckKey(url, offset);
					offset += len;
					if (_ackedRows.Contains(key))
						continue;
					var row = ParseLine(lineData);
					if (row is null)
						continue;
					if (row.GetValueOrDefault("tier") as string is not string tierValue || tierValue != "T2")
						continue;
					// Rows with a missing or unparseable ts are never expired.
					if (row.GetValueOrDefault("ts") is not string ts || !DateTime.TryParse(ts,
						    null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime rowTs))
						continue;
					// A ts without an offset is read as Unspecified, and DateTimeOffset then
					// treats it as local time.
					if (new DateTimeOffset(rowTs).ToUnixTimeSeconds() < cutoffEpoch)
						_ = _ackedRows.Add(key);
				}
			}
		}
	}

	/// <summary>파일당 MaxRowsPerFile 초과분 중 eventSeq 가장 낮은 것부터 ack.</summary>
	public void PurgeOverflow(string account)
	{
		lock (_q)
		{
			foreach (string url in BufferFiles(account))
			{
				byte[] data;
				try
				{
					data = File.ReadAllBytes(url);
				}
				catch
				{
					continue;
				}
				var liveKeys = new List<(AckKey Key, long Seq)>();
				int liveCount = 0;
				long offset = 0;
				foreach (byte[] lineData in SplitLines(data))
				{
					int len = lineData.Length + 1;
					var key = new AckKey(url, offset);
					offset += len;
					if (_ackedRows.Contains(key))
						continue;
					// Every unacked line counts toward the limit, but only T2 rows with a seq can
					// be dropped. With 600 live rows and 500 allowed, the 100 lowest seq among
					// those are acked; if fewer qualify, the file stays over the limit.
					liveCount++;
					var row = ParseLine(lineData);
					if (row is null)
						continue;
					if (row.GetValueOrDefault("tier") as string is not string tierValue || tierValue != "T2")
						continue;
					if (ExtractSeq(row) is long seq)
						liveKeys.Add((key, seq));
				}
				int overflow = liveCount - MaxRowsPerFile;
				if (overflow <= 0)
					continue;
				foreach (var y in liveKeys.OrderBy(e => e.Seq).Take(overflow))
					_ = _ackedRows.Add(y.Key);
			}
		}
	}

	/// <summary>미송출 건수(UI 노출).</summary>
	public int UnsentCount(ErrorPolicy.Tier tier, string? account = null)
	{
		lock (_q)
		{
			string tierStr = TierStr(tier);
			int count = 0;
			foreach (string url in account != null ? BufferFiles(account) : AllBufferFiles())
			{
				byte[] data;
				try { data = File.ReadAllBytes(url); }
				catch { continue; }
				long offset = 0;
				foreach (byte[] lineData in SplitLines(data))
				{
					long aStart = offset;
					offset += lineData.Length + 1;
					if (_ackedRows.Contains(new AckKey(url, aStart)))
						continue;
					var row = ParseLine(lineData);
					if (row is null)
						continue;
					if (row.GetValueOrDefault("tier") as string is not string tv || tv != tierStr)
						continue;
					// seq 부재 행도 미송출로 센다 — 그래야 노출 수치가 버퍼의 실제
					// 적재를 숨기지 않는다(전송 경로인 FetchBatch 는 해석 불가 행을
					// 건너뛰되, 여기는 건수 세기다).
					count++;
				}
			}

			return count;
		}
	}

	/// <summary>계정 캐시 삭제 시 전부 폐기.</summary>
	public void PurgeAll()
	{
		lock (_q)
		{
			// 1) 티어 버퍼(계정별 시간 파일).
			foreach (string url in AllBufferFiles())
				try { File.Delete(url); } catch { }
			_ackedRows.Clear();
			// Holds are cleared too, so the next Compact is no longer blocked by callers from
			// before the purge.
			_coordHolds.Clear();

			// 2) 계정 무관 일반 로그 파일(<date>.jsonl) 도 정리한다 — 로컬 보관 내용 전량 폐기.
			try
			{
				if (Directory.Exists(_logsDir))
					foreach (string f in Directory.GetFiles(_logsDir, "*.jsonl"))
						if (!Path.GetFileName(f).Contains("_buffer_"))
							try { File.Delete(f); } catch { }
			}
			catch { }

			// 3) 실패 이벤트 격리 폴더 전체 삭제.
			string fdir = Path.Combine(_logsDir, "FailedEvents");
			if (Directory.Exists(fdir))
				try { Directory.Delete(fdir, true); } catch { /* 권한/락 — 다음 호출에서 재시도 */ }
		}
	}


	/// <summary>
	/// 한 줄(UTF-8 바이트)을 <c>Dictionary&lt;string, object&gt;</c> 로 복원.
	/// JsonDocument 로 파싱해 String/Int/Double/Bool/List/Map 로 정규화 — 중첩·배열 보존.
	/// </summary>
	private static Dictionary<string, object>? ParseLine(byte[] lineData)
	{
		try
		{
			using JsonDocument doc = JsonDocument.Parse(lineData);
			if (doc.RootElement.ValueKind != JsonValueKind.Object)
				return null;
			var res = new Dictionary<string, object>();
			foreach (var prop in doc.RootElement.EnumerateObject())
				res[prop.Name] = Normalize(prop.Value);
			return res;
		}
		catch
		{
			return null;
		}
	}

	private static object? Normalize(JsonElement el)
	{
		return el.ValueKind switch
		{
			JsonValueKind.String => el.GetString(),
			JsonValueKind.Number => el.TryGetInt64(out long l) ? l : (object)el.GetDouble(),
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			JsonValueKind.Null => null,
			JsonValueKind.Object => NormalizeObject(el),
			JsonValueKind.Array => NormalizeArray(el),
			_ => null
		};
	}

	private static Dictionary<string, object> NormalizeObject(JsonElement el)
	{
		var res = new Dictionary<string, object>();
		foreach (var prop in el.EnumerateObject())
			res[prop.Name] = Normalize(prop.Value);
		return res;
	}

	private static List<object> NormalizeArray(JsonElement el)
	{
		var res = new List<object>();
		foreach (var item in el.EnumerateArray())
			res.Add(Normalize(item));
		return res;
	}

	/// <summary>\n 로 분할. 오프셋 재계산에 쓰는 경로(<c>offset += line.length + 1</c>).</summary>
	private static IEnumerable<byte[]> SplitLines(byte[] data)
	{
		int start = 0;
		for (int i = 0; i < data.Length; i++)
		{
			if (data[i] != (byte)'\n')
				continue;
			int len = i - start;
			// Empty lines are dropped, and a trailing line without '\n' is still returned.
			if (len > 0)
			{
				var line = new byte[len];
				Array.Copy(data, start, line, 0, len);
				yield return line;
			}

			start = i + 1;
		}

		if (start < data.Length)
		{
			int len = data.Length - start;
			var line = new byte[len];
			Array.Copy(data, start, line, 0, len);
			yield return line;
		}
	}

	// ---- path lifecycle: 계정별 파일 -----

	/// <summary>이메일 앞 16자 lowercase trim.</summary>
	private static string NormalizeAccount(string email) =>
		new string(email.Trim().ToLowerInvariant().Take(16).ToArray());

	private readonly string _logsDir;

	private string UrlForToday(string account)
	{
		string today = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
		return Path.Combine(_logsDir, $"{today}_buffer_{account}.jsonl");
	}

	private static void EnsureFileExists(string url)
	{
		if (!File.Exists(url))
		{
			try
			{
				using var _ = File.Create(url);
			}
			catch
			{
				// 조용히 무시 — 이어지는 append 가 실패 사유를 남긴다.
			}
		}
	}

	private List<string> BufferFiles(string account)
	{
		string key = NormalizeAccount(account);
		// The date prefix is not checked, so every day's file for the account is included.
		return AllBufferFiles().Where(f => Path.GetFileName(f).EndsWith($"_buffer_{key}.jsonl"))
			.ToList();
	}

	private List<string> AllBufferFiles()
	{
		try
		{
			if (!Directory.Exists(_logsDir))
				return new List<string>();
			// 열거·치환·폐기가 어느 기계에서도 같은 순서를 보도록 서수 비교로 고정한다(로캘 무관).
			return Directory.GetFiles(_logsDir, "*.jsonl")
				.Where(f => Path.GetFileName(f).Contains("_buffer_"))
				.OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
				.ToList();
		}
		catch
		{
			return new List<string>();
		}
	}

	/// <summary>
	/// Relaxed escaping writes non-ASCII text as raw UTF-8, so byte lengths come from the actual
	/// encoded line.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOpts = new()
	{
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};
}
