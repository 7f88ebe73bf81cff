using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.EmailLogic;

// 보관 경로만 사용자 지정 가능(평소는 계정 데이터 폴더 아래 streams), 구독마다 JSON 파일 하나를 쓴다.
// 비동기 읽기/쓰기는 한 자리로 줄 서 다룬다(잘못 읽히는 창을 막는다).
public sealed class FileStreamMembershipStore : IStreamMembershipStore
{
	private readonly string? _fixedBaseDir;
	private readonly string _rootDir;
	/// <summary>
	/// When a fixed base directory was given it always wins; otherwise the folder is resolved on
	/// every access, so the streams path follows the current account folder.
	/// </summary>
	private string _baseDir => _fixedBaseDir ?? Core.AccountDataFolder.DirUnder(_rootDir, "streams");
	/// <summary>
	/// A single-slot gate, so at most one async load or save touches disk at a time. The sync Load
	/// and Save do not take it.
	/// </summary>
	private readonly SemaphoreSlim _ioGate = new(1, 1);

	public FileStreamMembershipStore(Core.AppPaths paths) { _rootDir = paths.RootDir; }

	public FileStreamMembershipStore(string? baseDir = null)
	{
		_rootDir = ViewModels.AppDataFolder.Root;
		_fixedBaseDir = baseDir;
		// Only a caller-supplied directory is created here. The account-derived folder is left to
		// AccountDataFolder.DirUnder.
		if (baseDir != null) Directory.CreateDirectory(baseDir);
	}

	private string FilePathFor(string rootId)
	{
		// 파일명에 원본 식별자를 그대로 쓰지 않는다(슬래시·예약 문자·대소문자·과도한 길이 문제를 막는다) — 정규화된 식별자를
		// 해시로 바꿔 한 가지 모양의 안전한 파일명으로 만든다.
		string hash = StreamId.HashedKey(StreamId.Normalize(rootId));
		return Path.Combine(_baseDir, hash + ".json");
	}

	private static void WriteAtomic(string path, string contents) => Utilities.AtomicFile.WriteAllText(path, contents);

	public IReadOnlyList<string>? Load(string rootId)
	{
		string path = FilePathFor(rootId);
		if (!File.Exists(path)) return null;                                     // 파일 없음 = 처음 구독.

		string json = File.ReadAllText(path);

		// 새 모양({ rootId, members: [...] })을 먼저 해석 시도한다.
		StreamMembershipFile? file = null;
		// A legacy plain array fails to parse as the object shape and throws, which routes it to
		// the legacy branch below.
		try { file = JsonSerializer.Deserialize<StreamMembershipFile>(json, StreamMembershipFile.JsonOptions); }
		catch { /* 새 모양이 아니면 예전 모양으로 아래에서 처리한다 */ }

		// A parsed file with zero members returns null below. It is never reinterpreted as a
		// legacy array, so it is never rewritten.
		if (file != null && file.Members.Count > 0)
		{
			List<string> ids = file.Members.Select(m => StreamId.Normalize(m.Id)).ToList();
			// After the Count check above, ids is never empty, so this always returns ids.
			return ids.Count == 0 ? null : ids;   // 새 모양이면 ids만 돌려준다.
		}

		// 새 모양인데 멤버가 비어 있으면 예전 모양으로 오인해 덮어쓰지 않고 null을 돌려준다.
		if (file != null) return null;

		// 예전 모양(바로 ids 배열) — 그대로 읽고, 새 모양으로 덮어 쓴다.
		List<string> legacy = (JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>())
		                      .Select(StreamId.Normalize).Where(id => id.Length > 0).ToList();
		// An empty or all-blank legacy array returns null and leaves the file untouched on disk.
		if (legacy.Count == 0) return null;
		// Migrated members get DateTime.MinValue as their added time, because the legacy shape
		// never recorded one.
		DateTime added = DateTime.MinValue;   // 실제 추가 시각을 모르므로 기본값.
		var members = legacy.Select(id => new StreamMembershipFile.Member(id, StreamMembershipFile.MemberOrigin.StreamSeed, added)).ToList();
		var migrated = new StreamMembershipFile(rootId, members);
		// The file is rewritten in the new shape under the same path. Later loads take the object
		// branch, so migration runs once per file.
		WriteAtomic(path, JsonSerializer.Serialize(migrated, StreamMembershipFile.JsonOptions));
		// Returns the normalized legacy ids, matching what the rewritten file now holds.
		return legacy;
	}

	public void Save(string rootId, IReadOnlyList<string> members)
	{
		IEnumerable<string> filtered = members.Select(StreamId.Normalize);
		string path = FilePathFor(rootId);
		string normalizedRootId = StreamId.Normalize(rootId);
		DateTime now = DateTime.UtcNow;

		// 기존 파일을 읽지 않고 그대로 쓰므로, 기존 멤버의 Added/Origin은 남지 않는다.
		HashSet<string> seen = new(StringComparer.Ordinal);
		List<string> normalized = new();
		foreach (string id in filtered)
		{
			if (id.Length == 0) continue;
			// The ordinal set keeps first-seen order. For example ["a","b","a"] is saved as
			// ["a","b"].
			if (!seen.Add(id)) continue;   // 중복 제거 — 먼저 나온 것만 남긴다
			normalized.Add(id);
		}

		// Every member is stamped StreamSeed and the current UTC time, even if it was already in
		// the file.
		List<StreamMembershipFile.Member> normalizedMembers = normalized.Select(id => new StreamMembershipFile.Member(id, StreamMembershipFile.MemberOrigin.StreamSeed, now)).ToList();
		var file = new StreamMembershipFile(normalizedRootId, normalizedMembers);
		WriteAtomic(path, JsonSerializer.Serialize(file, StreamMembershipFile.JsonOptions));
	}

	// 디스크에 있는 모든 구독 파일을 훑어 rootId를 모은다. 파일 이름은 해시라 쓰지 않는다.
	public IReadOnlyList<string> AllRootIds()
	{
		HashSet<string> roots = new(StringComparer.Ordinal);
		// Throws if the folder does not exist yet. Only the constructor with baseDir creates it up
		// front.
		foreach (string path in Directory.EnumerateFiles(_baseDir, "*.json"))
		{
			try
			{
				string json = File.ReadAllText(path);
				// 새 모양은 내부 rootId로 집계하고, 예전 모양(바로 ids 배열)은 첫 멤버가 기준이었다.
				StreamMembershipFile? file = null;
				try { file = JsonSerializer.Deserialize<StreamMembershipFile>(json, StreamMembershipFile.JsonOptions); }
				catch { /* 새 모양이 아니면 예전 모양으로 */ }

				if (file != null)
				{
					string root = StreamId.Normalize(file.RootId);
					if (root.Length > 0) roots.Add(root);
				}
				else
				{
					List<string>? legacy = null;
					try { legacy = JsonSerializer.Deserialize<List<string>>(json); }
					catch { /* 둘 다 아니면 건너뜀 */ }
					// A legacy file has no root field, so its first entry stands in as the root.
					// Blank first entries are skipped.
					if (legacy is { Count: > 0 } && !string.IsNullOrEmpty(legacy[0])) roots.Add(StreamId.Normalize(legacy[0]));
				}
			}
			catch
			{
				// 읽지 못한 파일은 건너뜀 — 그 파일을 지우지도 않는다(보존).
			}
		}
		return roots.ToList();
	}

	// 모든 구독의 멤버를 모아 중복 없이 돌려준다.
	public IReadOnlyList<string> AllMemberIds()
	{
		HashSet<string> members = new(StringComparer.Ordinal);
		foreach (string root in AllRootIds())
		{
			// Load may migrate legacy files in passing, so this read can write to disk.
			IReadOnlyList<string>? stored = Load(root);
			if (stored == null) continue;
			foreach (string id in stored) members.Add(StreamId.Normalize(id));
		}
		return members.ToList();
	}

	// 비동기 파일 접근을 한 자리로 줄 세운다(ioGate) — 잘못 읽히거나 부분 쓰기가 덮어쓰이지 않는다.
	public async Task<IReadOnlyList<string>?> LoadAsync(string rootId)
	{
		await _ioGate.WaitAsync().ConfigureAwait(false);
		// Work runs off the caller's thread while the gate is still held, so a concurrent
		// SaveAsync cannot interleave with it.
		try { return await Task.Run(() => Load(rootId)).ConfigureAwait(false); }
		finally { _ioGate.Release(); }
	}

	public async Task SaveAsync(string rootId, IReadOnlyList<string> members)
	{
		await _ioGate.WaitAsync().ConfigureAwait(false);
		try { await Task.Run(() => Save(rootId, members)).ConfigureAwait(false); }
		finally { _ioGate.Release(); }
	}
}
