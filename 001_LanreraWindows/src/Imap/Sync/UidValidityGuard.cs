using System.Threading;
using Serilog;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Alarm;
using Microsoft.EntityFrameworkCore;

namespace Lanrera.Windows.Imap.Sync;

/// <summary>
/// UIDVALIDITY 가드 + 로컬 purge (Phase F3-3).
///
/// 폴더 재생성/ACL 변경 시 폴더의 UIDVALIDITY 가 변하는 경우에 대비해 로컬 캐시(SQLite) 일관성을
/// 확보한다. 폴더 스코프별로 baseline UIDVALIDITY 를 비교하고, 변경 시
/// 기존 로컬 baseline 을 정리한 뒤 다음 sync 가 재구성토록 한다.
/// </summary>
public static class UidValidityGuard
{
	/// <summary>purge 배치 크기 — Id 를 SQL 파라미터로 보내 Contains→IN 캡(32k) 회피.</summary>
	private const int PurgeBatchSize = 500;

	/// <summary>계정별 마지막 UIDVALIDITY 재동기화 사용자 알림 — 짧은 시간 내 반복 알림 방지.</summary>
	private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _lastResyncNoticeUtc = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>재동기화 알림 재표출 억제 창(계정별).</summary>
	private static readonly TimeSpan ResyncNoticeSuppression = TimeSpan.FromMinutes(10);
	/// <summary>폴더 스코프.</summary>
	public enum FolderScope
	{
		/// <summary>받은편지함 (INBOX).</summary>
		Inbox,

		/// <summary>휴지통 (Gmail [Gmail]/Trash 등).</summary>
		Trash,

		/// <summary>스팸 (Gmail [Gmail]/Spam 등).</summary>
		Spam
	}

	/// <summary>
	/// 서버 UIDVALIDITY 와 로컬 baseline 을 비교해 변경을 감지한다.
	/// 변경 감지 시 true + 로컬 데이터 정리, 미변경이면 false.
	/// </summary>
	/// <param name="email">계정 이메일.</param>
	/// <param name="folderPath">폴더 경로 (스코프 외 폴더일 때만 사용).</param>
	/// <param name="scope">폴더 스코프 (Trash/Spam/Inbox).</param>
	/// <param name="serverUidValidity">이번에 서버에서 받은 UIDVALIDITY.</param>
	/// <param name="ct">CancellationToken.</param>
	/// <returns>변경 감지(정리 수행) 시 true.</returns>
	public static Task<bool> CheckAsync(string email, string folderPath, FolderScope scope, long serverUidValidity, CancellationToken ct = default)
		=> CheckAsync(email, folderPath, scope, serverUidValidity, syncState: null, persistence: null, ct);

	/// <summary>서비스(SyncStateManager/PersistenceController) 주입 오버로드 — 싱글톤 해소 환경에서 사용합니다.</summary>
	/// <param name="email">계정 이메일.</param>
	/// <param name="folderPath">폴더 경로.</param>
	/// <param name="scope">폴더 스코프.</param>
	/// <param name="serverUidValidity">서버 UIDVALIDITY.</param>
	/// <param name="syncState">동기화 상태 저장소(생략 시 서비스 컨테이너에서 해소).</param>
	/// <param name="persistence">영속성 컨트롤러(생략 시 서비스 컨테이너에서 해소).</param>
	/// <param name="ct">CancellationToken.</param>
	/// <returns>변경 감지(정리) 여부.</returns>
	public static async Task<bool> CheckAsync(string email, string folderPath, FolderScope scope, long serverUidValidity, SyncStateManager? syncState, PersistenceController? persistence, CancellationToken ct = default)
	{
		var log = Resolve<ImapLogger>();
		// Values of zero or below are not real UIDVALIDITY values. They are ignored and the stored
		// baseline stays as it is.
		if (serverUidValidity <= 0) return false;
		if (string.IsNullOrWhiteSpace(email)) return false;

		var sync = syncState ?? Resolve<SyncStateManager>();
		if (sync == null)
		{
			log?.Warn("[UidValidityGuard] SyncStateManager 미해소 — 가드 skip ({Email})", email);
			return false;
		}

		// Trash and Spam each use a fixed key. Every other scope is keyed by the normalized folder
		// role, so several folders can share one baseline.
		var stateFolder = StateFolder(scope, folderPath);
		var (changed, oldUidValidity) = await sync.CheckUidValidityChangeAsync(serverUidValidity, email, stateFolder, ct);
		// The first value seen for this folder becomes the baseline and nothing is purged, so no
		// stored value always means "no change".
		if (oldUidValidity == null)
		{
			await sync.UpdateUidValidityAsync(serverUidValidity, email, stateFolder, ct);
			log?.Trace($"🧭 [UidValidityGuard] baseline 저장: {email} {scope}({stateFolder}) → {serverUidValidity}");
			return false;
		}
		if (!changed) return false;

		log?.Warn(
			"[UidValidityGuard] UIDVALIDITY 변경 감지 — {Email} {Scope}({Folder}): {Old} → {New}. 로컬 폐기 후 전체 재동기화.",
			email, scope, stateFolder, oldUidValidity.Value, serverUidValidity);

		// Only the Inbox scope moves the baseline forward here. For Trash and Spam, updateBaseline
		// is false when InvalidateFolderSyncAsync is called.
		var deleted = await sync.InvalidateFolderSyncAsync(email, stateFolder, serverUidValidity, updateBaseline: scope == FolderScope.Inbox, ct);
		// The purge runs after the sync state has been invalidated. Even if the purge returns 0
		// after a failure, the folder still resyncs fully.
		var purged = await PurgeLocalEmailsAsync(email, scope, stateFolder, persistence, log, ct);

		// 텔레메트리 — 변경 자체는 서버-상태 신호(정상/희귀 경로)라 Warning 으로 1건 기록. Critical 격상 없음.
		try
		{
			SensorHub.Escalate(ErrorCode.UidValidityChanged,
				new ErrorContext(
					module: nameof(UidValidityGuard),
					function: nameof(CheckAsync),
					accountIdHash: Lanrera.Windows.AppStatus.PIIRedactor.TelemetryAccountHash(email)),
				ErrorLevel.Warning,
				tags: new Dictionary<string, string>
				{
					["folder"] = stateFolder,
					["scope"] = scope.ToString(),
					["old"] = oldUidValidity?.ToString() ?? "?",
					["new"] = serverUidValidity.ToString(),
					["purged"] = purged.ToString(),
					["reset_folders"] = deleted.ToString()
				});
		}
		catch (Exception ex)
		{
			log?.Debug("[UidValidityGuard] 텔레메트리 보내기 실패 — 복구는 계속 code={Code}", ex.GetType().Name);
		}

		// EventBus — 이 계정·폴더가 바뀌었음을 브로드캐스트. 로컬 캐시는 이미 정리됐으니 화면 목록이
		// 재조회하면 깨끗하다. UI 폴더명(StateFolder 키 "inbox"/"trash"/"spam")과 같이
		// 보낸다 — 다중계정에서 해당 계정의 해당 폴더만 갱신.
		try
		{
			// If nothing is broadcast, the local purge has still already happened. Only the screen
			// refresh signal is lost.
			Resolve<EventBus>()?.Publish(new UidValidityChanged(email, stateFolder));
		}
		catch (Exception ex)
		{
			log?.Warn("[UidValidityGuard] UidValidityChanged 발행 실패 — 복구는 계속(화면 갱신 신호 빠짐) {Email} {Folder} code={Code}", email, stateFolder, ex.GetType().Name);
		}

		// 전면 재동기화(구 캐시 소실 + 새 UID 재수집) 사용자 알림 — 계정별 억제창 적용.
		NotifyUserResync(email, log);

		return true;
	}

	/// <summary>UIDVALIDITY 재동기화 알림(WorkflowAlarm, 계정별 억제창). 알림 실패가 복구를 막지 않는다.</summary>
	private static void NotifyUserResync(string email, ImapLogger? log)
	{
		try
		{
			var now = DateTime.UtcNow;
			// A new account starts at DateTime.MinValue, so its first notice is always shown.
			// Reading the time and then writing it back is not atomic, so two calls at once can
			// both show a notice.
			var last = _lastResyncNoticeUtc.GetOrAdd(email, DateTime.MinValue);
			// For example, a change 9 minutes after the last notice is suppressed, and one 11
			// minutes after is shown. The timestamp is only updated when a notice is shown.
			if (now - last < ResyncNoticeSuppression)
				return;
			_lastResyncNoticeUtc[email] = now;

			WorkflowAlarmCenter.Shared.Show(
				title: InsightLocalizer.L("wf.alarm.uidValidityResync.title"),
				body: InsightLocalizer.L("wf.alarm.uidValidityResync.body", email),
				icon: "arrow.triangle.2.circlepath",
				group: WorkflowEngine.Models.AlarmGroup.Mail,
				titleKey: "wf.alarm.uidValidityResync.title",
				bodyKey: "wf.alarm.uidValidityResync.body",
				bodyArgs: new[] { email });
		}
		catch (Exception ex)
		{
			log?.Warn("[UidValidityGuard] 재동기화 알림 표출 실패 ({Email}): {Err}", email, ex.Message);
		}
	}

	/// <summary>폴더 스코프 → 로컬 상태 키로 사용할 폴더 식별자.</summary>
	public static string StateFolder(FolderScope scope, string folderPath)
	{
		return scope switch
		{
			FolderScope.Trash => "trash",
			FolderScope.Spam => "spam",
			_ => NormalizePrimaryRole(folderPath)
		};
	}

	/// <summary>
	/// 받은편지함/보낸편지함/임시보관 folder role + 전체 보관(All Mail)·중요(Important)·채팅 role. 경로
	/// 또는 canonical 키를 정규화한다. 휴지통/스팸 role 은 inbox 로 수렴시킨다.
	/// </summary>
	private static string NormalizePrimaryRole(string? folderPath)
	{
		var source = (folderPath ?? string.Empty).Trim().ToLowerInvariant();
		// An empty or blank path means the inbox.
		if (source.Length == 0)
			return "inbox";
		if (source is "all_mail"
			or "inbox"
			or "sent"
			or "draft"
			or "important"
			or "chats")
			return source;

		var mapped = FolderRoleMapper.FromName(source);
		// Trash and spam roles reaching this point fall back to "inbox", since those two have
		// their own scopes and keys.
		if (mapped is "trash" or "spam")
			return "inbox";
		return mapped;
	}

	/// <summary>
	/// 로컬 이메일 DB 에서 해당 이메일의 WORKING SET 을 제거한다 (scope 에 따라 Trash/Spam/Inbox).
	/// 성공 시 정리 건수, 실패 시 0.
	/// </summary>
	private static async Task<int> PurgeLocalEmailsAsync(string email, FolderScope scope, string stateFolder, PersistenceController? persistence, ImapLogger? log, CancellationToken ct)
	{
		var controller = persistence ?? Resolve<PersistenceController>();
		if (controller is null)
		{
			log?.Error("[UidValidityGuard] purge 실패: PersistenceController 미해소 ({Email} {Scope})", email, scope);
			return 0;
		}

		EmailDbContextFactory factory;
		try
		{
			factory = controller.OpenStoreFor(email);
		}
		catch (Exception ex)
		{
			log?.Error("[UidValidityGuard] purge 실패: store 오픈 불가 ({Email}): {Err}", email, ex.Message);
			return 0;
		}

		List<string> candidateIds;
		try
		{
			await using var db = factory.Create();
			// 조회 전용 — AsNoTracking

			// 제거 대상 필터 — UIDVALIDITY 변경 시 폐기할 로컬 작업 영역 식별.
			//   Trash 가드 → folder_role 에 trash 가 포함되거나 inbox_type 이 trash 인 항목
			//   Spam 가드 → folder_role 에 spam 이 포함되거나 inbox_type 이 spam 인 항목
			//   Inbox 가드(드묾) → folder_role 이 바뀐 폴더(stateFolder)인 항목, inbox 면 folder_role 이 없는 항목도
			// uid>0 — 임시 uid(0 이하) 항목은 제외.
			var q = db.Emails.AsNoTracking()
				.Where(e => e.AccountEmail == email && e.Uid > 0);

			switch (scope)
			{
				case FolderScope.Trash:
					// && binds tighter than ||, so a row matches if it has a non-null FolderRole
					// containing "trash" or an InboxType equal to "trash". Like with no wildcards
					// is an exact match up to SQLite's case rules.
					q = q.Where(e => e.FolderRole != null && EF.Functions.Like(e.FolderRole, "%trash%")
						|| (e.InboxType != null && EF.Functions.Like(e.InboxType, "trash")));
					break;
				case FolderScope.Spam:
					q = q.Where(e => e.FolderRole != null && EF.Functions.Like(e.FolderRole, "%spam%")
						|| (e.InboxType != null && EF.Functions.Like(e.InboxType, "spam")));
					break;
				default:
					// Only the changed folder is purged; its sync state is the only one reset.
					if (stateFolder == "inbox")
						q = q.Where(e => e.FolderRole == null || EF.Functions.Like(e.FolderRole, "inbox"));
					else
						q = q.Where(e => e.FolderRole != null && EF.Functions.Like(e.FolderRole, stateFolder));
					break;
			}

			candidateIds = await q.Select(e => e.Id).ToListAsync(ct);
		}
		catch (Exception ex)
		{
			log?.Error("[UidValidityGuard] purge 대상 조회 실패 ({Email} {Scope}): {Err}", email, scope, ex.Message);
			return 0;
		}

		// 보호 목록 — 최근에 우리가 휴지통/스팸으로 옮기거나 되돌린 메일은 제거 후보에서 뺀다.
		// 가벼운 인메모리 조회.
		var doomed = new System.Collections.Generic.List<string>(candidateIds.Count);
		int held = 0, checkErrors = 0;
		foreach (var id in candidateIds)
		{
			// Ids that are null or empty are skipped. They are not counted as held or as doomed,
			// so doomed plus held can be less than the total.
			if (string.IsNullOrEmpty(id)) continue;
			bool recentlyMoved;
			// Emails recently moved to trash or spam, or recently restored, are held back from the
			// purge. A failing registry lookup does not hold the email, so errors lean toward
			// purging it.
			try { recentlyMoved = RecentlyMovedRegistry.Shared.IsRecentlyMovedToTrashOrSpam(id) || RecentlyRestoredRegistry.Shared.IsRecentlyRestored(id); }
			catch (Exception ex)
			{
				// 조회 실패 → 보호 없이 purge 대상에 포함(실패 건수 집계).
				recentlyMoved = false;
				checkErrors++;
				log?.Debug("[UidValidityGuard] 억제창 조회 실패 → 보호 없이 purge 대상 code={Code}", ex.GetType().Name);
			}
			if (recentlyMoved) held++;
			else doomed.Add(id);
		}

		// 판정 요약(대상/보존/조회 실패 건수)을 남긴다.
		log?.Info("[UidValidityGuard] {Email} {Scope} purge 판정 — 대상 {Doomed}/{Total} · 억제창 보존 {Held} · 억제창 조회 실패 {Errors}",
			email, scope, doomed.Count, candidateIds.Count, held, checkErrors);
		if (doomed.Count == 0) return 0;

		var purged = 0;
		// Ids are sent in batches of 500 because Contains turns into a SQL IN list. For example,
		// 1,234 ids run as 500, 500 and 234. A failed batch ends the loop, so earlier batches stay
		// deleted and the count shows only what was saved.
		for (int off = 0; off < doomed.Count; off += PurgeBatchSize)
		{
			var chunk = doomed.GetRange(off, Math.Min(PurgeBatchSize, doomed.Count - off));
			try
			{
				await using var wdb = factory.Create();
				// Loads AiDataEntries with each email so RemoveRange also removes those related
				// rows in the same SaveChanges.
				var items = await wdb.Emails
					.Include(e => e.AiDataEntries)
					.Where(e => chunk.Contains(e.Id))
					.ToListAsync(ct);
				// None of this batch's ids are left in the store, perhaps removed by some other
				// path. The batch counts as zero and the loop goes on.
				if (items.Count == 0) continue;
				// 삭제 직전 보호 저장소에 담아 재동기화가 되찾게 한다.
				UidValidityCarry.Shared.Stash(email, items);
				wdb.Emails.RemoveRange(items);
				var saved = await wdb.SaveChangesAsync(ct);
				// SaveChanges returning zero when items were removed is treated as the store being
				// torn down. The loop stops rather than opening more contexts on a disposed store,
				// and the purged count leaves out this batch.
				if (saved == 0)
				{
					log?.Warn("[UidValidityGuard] purge skip (store teardown 중): {Email} {Scope}", email, scope);
					break; // 디스포즈된 Store 에 재시도 금지
				}
				purged += items.Count;
			}
			catch (Exception ex)
			{
				log?.Error("[UidValidityGuard] purge 배치 실패 ({Email} {Scope}): {Err}", email, scope, ex.Message);
				break;
			}
		}
		if (purged > 0)
		{
			log?.Warn("[UidValidityGuard] {Email} {Scope} 로컬 {N}건 purge 완료 (UIDVALIDITY 변경).", email, scope, purged);
		}
		return purged;
	}

	/// <summary>서비스 컨테이너 해소(미초기화면 null). 가드는 앱 기동 경로에서만 돈다.</summary>
	private static T? Resolve<T>() where T : class
	{
		// Any error from the container becomes null, and every caller checks for null before going
		// on.
		try { return AppServices.Get<T>(); }
		catch (Exception ex) { Serilog.Log.Debug("[UidValidityGuard] 서비스 조회 실패 — null 로 type={Type} code={Code}", typeof(T).Name, ex.GetType().Name); return null; } // 서비스 조회 실패면 null 로 빠진다(미초기화 기동 초입)
	}
}
