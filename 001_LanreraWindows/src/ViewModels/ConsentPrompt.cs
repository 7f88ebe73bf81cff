using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Consent;
using Serilog;

namespace Lanrera.Windows.ViewModels;

/// <summary>기능별 동의와 필수 동의를 묻고 그 답을 기록하는 화면 진입점.</summary>
public static class ConsentPrompt
{
	/// <summary>이 실행에서 한 번 물은 표시.</summary>
	private static int _askedThisRun;
	/// <summary>필수 통합 화면 동시 진입 1건 제한(열린 창이 겹치지 않게).</summary>
	private static int _requiredInFlight;

	/// <summary>묻는 차례대로 — 계정 보관 → 만 14세.</summary>
	internal static readonly IReadOnlyList<ConsentItem> RequiredItems = new[]
	{
		ConsentItem.AccountRetention,
		ConsentItem.Age14,
	};

	/// <summary>답: 동의 / 처리방침 보기 / 나중에.</summary>
	private const int IdxAgree = 0;
	private const int IdxPolicy = 1;
	private const int IdxLater = 2;

	/// <summary>필수 통합 화면 답 인덱스 — 한 장에 계정·만 14세 묶음.</summary>
	private const int IdxReqAgree = 0;
	private const int IdxReqPolicy = 1;
	private const int IdxReqDecline = 2;

	/// <summary>
	/// Unknown items throw, so every new ConsentItem needs a key here before any title, summary or
	/// detail lookup works.
	/// </summary>
	private static string KeyOf(ConsentItem item) => item switch
	{
		ConsentItem.AiMail => "consent.aiMail",
		ConsentItem.OrgSuggest => "consent.orgSuggest",
		ConsentItem.WritingStyle => "consent.writingStyle",
		ConsentItem.AccountRetention => "consent.accountRetention",
		ConsentItem.Age14 => "consent.age14",
		ConsentItem.ImprovementAnalysis => "consent.improvementAnalysis",
		_ => throw new ArgumentOutOfRangeException(nameof(item), item, "unknown consent item"),
	};

	/// <summary>동의를 거둔 뒤 안내문의 문구 키.</summary>
	internal static string RevokedNoticeKeyOf(ConsentItem item) =>
		item == ConsentItem.ImprovementAnalysis ? KeyOf(item) + ".revoked" : "consent.revokedNotice";

	public static string TitleOf(ConsentItem item) => AppCopy.L(KeyOf(item) + ".title");
	public static string SummaryOf(ConsentItem item) => AppCopy.L(KeyOf(item) + ".summary");
	public static string DetailOf(ConsentItem item) => AppCopy.L(KeyOf(item) + ".detail");

	public static bool IsGranted(ConsentItem item) => ConsentManager.IsGranted(item);

	/// <summary>동의 상태가 바뀔 때.</summary>
	public static event Action? Changed
	{
		add => ConsentManager.StateChanged += value;
		remove => ConsentManager.StateChanged -= value;
	}

	/// <summary>
	/// 동의하지 않았으면 물어본다. 동의가 이미 있으면 묻지 않고 true다. 관리자가 아직 없으면(로그인 전)
	/// 묻지 않고 false다.
	/// </summary>
	public static async Task<bool> EnsureAsync(ConsentItem item)
	{
		if (ConsentManager.IsGranted(item)) return true;

		var mgr = ConsentManager.Shared;
		if (mgr is null)
		{
			Log.Information("[동의] 관리자 없음(로그인 전) — 묻지 않는다 item={Item}", ConsentManager.WireName(item));
			UiThread.Run(() => UserPrompt.Inform(TitleOf(item), AppCopy.L("consent.needLogin"), AppCopy.L("common.ok")));
			return false;
		}

		// AI 메일 동의에 딸린 항목은 그 동의를 먼저 받는다.
		if (ConsentManager.DependsOnAiMail(item) && !ConsentManager.IsGranted(ConsentItem.AiMail)
			&& !await EnsureAsync(ConsentItem.AiMail).ConfigureAwait(false))
			return false;
		// State is checked again because it may have changed while the AiMail prompt was awaited,
		// which avoids asking twice.
		if (ConsentManager.IsGranted(item)) return true;

		if (!AskOnUi(item))
		{
			Log.Information("[동의] 사용자가 미룸 — 그 기능을 쓰지 않는다 item={Item}", ConsentManager.WireName(item));
			return false;
		}
		// A failed save returns false and skips AfterGrant, so no follow-up work starts for an
		// unrecorded grant.
		if (!await mgr.SetAsync(item, true).ConfigureAwait(false))
		{
			UiThread.Run(() => UserPrompt.Inform(TitleOf(item), AppCopy.L("consent.saveFailed"), AppCopy.L("common.ok")));
			return false;
		}

		AfterGrant(item);
		return true;
	}

	/// <summary>동의가 있으면 바로 실행, 없으면 동의를 받은 뒤 실행한다(화면에서 쓰는 진입점).</summary>
	public static void Run(ConsentItem item, Action action)
	{
		if (ConsentManager.IsGranted(item))
		{
			action();
			return;
		}
		// This is fire-and-forget. RunAfterConsentAsync catches everything, so an exception never
		// goes unobserved, and the action runs only after a true result.
		_ = RunAfterConsentAsync(item, action);
	}

	private static async Task RunAfterConsentAsync(ConsentItem item, Action action)
	{
		try
		{
			if (await EnsureAsync(item).ConfigureAwait(false))
				UiThread.RunOrPost(action);
		}
		catch (Exception ex)
		{
			Log.Warning("[동의] 동의 뒤 실행 실패 item={Item} kind={Kind}",
				ConsentManager.WireName(item), ex.GetType().Name);
		}
	}

	/// <summary>
	/// item의 문구로 동의 창을 띄운다 — 처리방침 보기를 누르면 링크를 연 뒤 다시 묻고(최대 5번), 동의면 true다.
	/// </summary>
	private static bool AskOnUi(ConsentItem item)
	{
		var choices = new[]
		{
			new PromptChoice(AppCopy.L("consent.agree"), PromptRole.Prominent),
			new PromptChoice(AppCopy.L("consent.viewPolicy"), PromptRole.Normal),
			new PromptChoice(AppCopy.L("common.later"), PromptRole.Cancel),
		};
		// Five rounds cap repeated policy views. Running out counts as not agreed.
		for (var attempt = 0; attempt < 5; attempt++)
		{
			var picked = -1;
			// picked stays -1 if no prompt was shown, and -1 falls through to return false, just
			// like "later".
			UiThread.Run(() => picked = UserPrompt.Ask(TitleOf(item), DetailOf(item), choices, IdxLater));
			if (picked == IdxPolicy) OpenPolicy(); else return picked == IdxAgree;
		}
		return false;
	}

	/// <summary>개인정보 처리방침 페이지를 기본 브라우저로 연다.</summary>
	private static void OpenPolicy()
	{
		try
		{
			Process.Start(new ProcessStartInfo(LegalLinks.PrivacyPolicy.AbsoluteUri) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			Log.Warning("[동의] 처리방침 링크 열기 실패 kind={Kind}", ex.GetType().Name);
		}
	}

	/// <summary>이 화면으로 <paramref name="item"/>에 동의한다 — 가입 화면 제출처럼 이 창이 아닌 칸에서 답이 오는 경로.</summary>
	public static async Task<bool> GrantAsync(ConsentItem item)
	{
		var mgr = ConsentManager.Shared;
		if (mgr is null)
		{
			Log.Warning("[동의] 관리자 없음 — 가입 화면의 동의를 남기지 못했다 item={Item}", ConsentManager.WireName(item));
			return false;
		}
		var granted = await mgr.SetAsync(item, true).ConfigureAwait(false);
		if (granted) AfterGrant(item);
		return granted;
	}

	/// <summary>
	/// 판 변경 재확인 — 필수 동의를 먼저 채운 뒤 AI 메일 동의를 다시 물어야 하면 한 번 띄운다. 프로세스당 한 번이고 답은 저장한다(거절도 답이다).
	/// </summary>
	public static async Task AskOnceIfChangedAsync()
	{
		var mgr = ConsentManager.Shared;
		if (mgr is null || !mgr.HasAccount) return;
		// 필수를 먼저 채운다; 필수를 받지 못했으면 여기서 끝낸다.
		if (!await EnsureRequiredAsync(mgr).ConfigureAwait(false)) return;
		if (!mgr.NeedsAsk(ConsentItem.AiMail)) return;
		// The flag allows one AiMail re-ask per process, and only after the required consents are
		// in place and the manager still says to ask.
		if (Interlocked.Exchange(ref _askedThisRun, 1) == 1) return;

		var agreed = AskOnUi(ConsentItem.AiMail);
		var saved = await mgr.SetAsync(ConsentItem.AiMail, agreed).ConfigureAwait(false);
		Log.Information("[동의] 판이 바뀌어 한 번 물음 item=ai_mail agreed={Agreed} saved={Ok}", agreed, saved);
		if (saved && agreed) AfterGrant(ConsentItem.AiMail);
		// The flag is cleared only when saving fails, so a later signal can ask again. A saved
		// refusal keeps it set.
		if (!saved) Interlocked.Exchange(ref _askedThisRun, 0);
	}

	/// <summary>
	/// 필수 항목 거절 뒤의 로그아웃을 테스트에서 대신하는 실행기 — 정상 경로에서는 비어 있다.
	/// </summary>
	internal static Func<string, Task>? SignOutForTests { get; set; }

	/// <summary>필수 동의 거절로 로그아웃할 때 넘기는 사유 코드.</summary>
	internal const string DeclineSignOutReason = "required_consent_declined";

	internal static IReadOnlyList<ConsentItem> MissingRequired() =>
		[.. RequiredItems.Where(i => !ConsentManager.IsGranted(i))];

	/// <summary>묶음 창에서 한 항목의 제목 줄 — 만 14세는 짧은 제목, 그 밖에는 항목 제목.</summary>
	private static string RequiredHeadingOf(ConsentItem item) =>
		item == ConsentItem.Age14 ? AppCopy.L("consent.age14.promptTitle") : TitleOf(item);

	/// <summary>한 창에 함께 묻는 필수 항목의 제목·문안 — 제목은 계정 보관 창 제목, 본문은 제목·설명을 항목별로 이어 붙인다.</summary>
	internal static (string Title, string Message) RequiredPromptText(IReadOnlyList<ConsentItem> missing)
	{
		var title = AppCopy.L($"{KeyOf(ConsentItem.AccountRetention)}.promptTitle");
		// For two missing items the body is heading1, newline, detail1, a blank line, then
		// heading2, newline, detail2.
		var body = string.Join("\n\n", missing.Select(i => RequiredHeadingOf(i) + "\n" + DetailOf(i)));
		return (title, body);
	}

	/// <summary>빠진 필수 동의가 없으면 묻지 않고 true다. 서버 상태를 받기 전에는 묻지 않는다.</summary>
	private static async Task<bool> EnsureRequiredAsync(ConsentManager mgr)
	{
		var missing = MissingRequired();
		if (missing.Count == 0) return true;

		var names = string.Join(",", missing.Select(ConsentManager.WireName));
		// Without server state, what is "missing" may be stale, so the user is not asked yet.
		if (!mgr.HasServerState)
		{
			Log.Debug("[동의] 필수 항목 — 서버 상태를 받기 전이라 묻지 않는다 items={Items}", names);
			return false;
		}
		// A second concurrent caller gets false, not true, because consent is not yet recorded
		// while the first window is open.
		if (Interlocked.Exchange(ref _requiredInFlight, 1) == 1) return false;
		try
		{
			var picked = AskRequiredOnUi(missing);
			if (picked == IdxReqAgree)
			{
				// 각각 기록한다 — 한쪽이 실패해도 다른 쪽을 건너뛰지 않는다.
				var ok = true;
				// &= evaluates every SetAsync call. With && the first failure would skip the
				// remaining items.
				foreach (var item in missing) ok &= await mgr.SetAsync(item, true).ConfigureAwait(false);
				Log.Information("[동의] 필수 항목 물음 items={Items} agreed=True saved={Ok}", names, ok);
				if (!ok) UiThread.Run(() =>
				{
					var msg = RequiredPromptText(missing);
					UserPrompt.Inform(msg.Title, AppCopy.L("consent.saveFailed"), AppCopy.L("common.ok"));
				});
				return ok;
			}
			if (picked == IdxReqDecline)
			{
				// 거절을 기록하고 로그인 화면으로 보낸다(데이터는 지우지 않는다).
				var ok = true;
				foreach (var item in missing) ok &= await mgr.SetAsync(item, false).ConfigureAwait(false);
				Log.Information("[동의] 필수 항목 거절 → 로그인 화면(데이터는 지우지 않는다) items={Items} recorded={Recorded}", names, ok);
				// Sign-out runs even when recording the refusal failed, so a declining user never
				// stays signed in.
				await SignOutAfterDeclineAsync().ConfigureAwait(false);
				return false;
			}
			// 답을 받지 못했으면(표시 실패) 기록도 로그아웃도 없이 다음 기회에 다시 묻는다.
			Log.Warning("[동의] 필수 항목 — 답을 받지 못했다(표시 실패 · 표시기 없음) · 기록 · 로그아웃 없이 다음 신호에 다시 묻는다"
				+ " items={Items} picked={Picked}", names, picked);
			return false;
		}
		finally
		{
			// Clearing the guard in finally lets a later signal ask again after exceptions or
			// early returns.
			Interlocked.Exchange(ref _requiredInFlight, 0);
		}
	}

	/// <summary>필수 항목을 한 창에 함께 띄운다 — 처리방침 보기는 링크를 연 뒤 다시 묻고(최대 5번), 답하지 않으면 -1이다.</summary>
	private static int AskRequiredOnUi(IReadOnlyList<ConsentItem> missing)
	{
		var (title, message) = RequiredPromptText(missing);
		var choices = new[]
		{
			new PromptChoice(AppCopy.L("consent.agree"), PromptRole.Prominent),
			new PromptChoice(AppCopy.L("consent.viewPolicy"), PromptRole.Normal),
			new PromptChoice(AppCopy.L("consent.accountRetention.decline"), PromptRole.Cancel),
		};
		for (var attempt = 0; attempt < 5; attempt++)
		{
			var picked = -1;
			// If the window is closed without a choice, the default is decline. -1 means no answer
			// was shown or returned.
			UiThread.Run(() => picked = UserPrompt.AskRequired(title, message, choices, IdxReqDecline));
			if (picked == IdxReqPolicy) OpenPolicy(); else return picked;
		}
		return -1;
	}

	/// <summary>거절 뒤 로그인 화면으로 보낸다 — DI에서 인증 관리자를 찾아 세션만 해제한다(데이터는 지우지 않는다).</summary>
	private static async Task SignOutAfterDeclineAsync()
	{
		try
		{
			// When the test hook is set, it replaces the real sign-out entirely.
			if (SignOutForTests is { } sign)
			{
				await sign(DeclineSignOutReason).ConfigureAwait(false);
				return;
			}
			// A missing provider or AuthManager is logged, not thrown, and the user stays signed
			// in until the next prompt.
			var auth = AppServices.Provider?.GetService(typeof(AuthManager)) as AuthManager;
			if (auth is null)
			{
				Log.Warning("[동의] 필수 항목 거절 — 인증 관리자 없음 · 로그인 화면으로 보내지 못했다(다음 화면 진입에 다시 묻는다)");
				return;
			}
			await auth.SoftSignOutAsync(DeclineSignOutReason).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			Log.Warning("[동의] 필수 항목 거절 뒤 로그아웃 실패 kind={Kind}", ex.GetType().Name);
		}
	}

	/// <summary>가입 화면의 계속 버튼이 통과해도 되는지 — 두 칸 모두 참이어야 한다.</summary>
	public static bool CanContinueOnboarding(bool retentionChecked, bool age14Checked)
		=> retentionChecked && age14Checked;

	/// <summary>가입 화면용 — 두 칸이 다 채워진 상태에서 남은 필수 동의를 저장한다(채워지지 않으면 이유를 띄우고 나아가지 않는다).</summary>
	public static async Task<bool> PassRequiredFromOnboardingAsync(bool retentionChecked, bool age14Checked)
	{
		if (!CanContinueOnboarding(retentionChecked, age14Checked))
		{
			Log.Information("[동의] 가입 화면 — 필수 칸 없이 계속을 눌렀다 · 나아가지 않는다 retention={Retention} age14={Age14}", retentionChecked, age14Checked);
			// Both required items are used only to build the window title and text. Nothing is
			// saved on this path.
			var missingBoth = RequiredItems;
			UiThread.Run(() =>
			{
				var msg = RequiredPromptText(missingBoth);
				UserPrompt.Inform(msg.Title, AppCopy.L("consent.accountRetention.requiredHint"), AppCopy.L("common.ok"));
			});
			return false;
		}

		var missing = MissingRequired();
		// Items already granted are not written again, so a finished onboarding passes without
		// server calls.
		if (missing.Count == 0) return true;

		var okAll = true;
		foreach (var item in missing)
			okAll &= await GrantAsync(item).ConfigureAwait(false);
		Log.Information("[동의] 가입 화면 필수 항목 items={Items} saved={Ok}", string.Join(",", missing.Select(ConsentManager.WireName)), okAll);
		if (!okAll) UiThread.Run(() =>
		{
			var msg = RequiredPromptText(missing);
			UserPrompt.Inform(msg.Title, AppCopy.L("consent.saveFailed"), AppCopy.L("common.ok"));
		});
		return okAll;
	}

	/// <summary>가입 화면의 체크 상태대로 동의를 맞춘다 — 켜진 칸은 동의로, 꺼진 칸은 다시 물어야 할 때만 거부로 기록한다.</summary>
	public static async Task<bool> GrantFromOnboardingAsync(bool aiMail, bool orgSuggest, bool writingStyle)
	{
		// 반환은 끝까지 모은다 — 중간의 성공이 실패를 덮지 않는다.
		var okAll = true;
		if (aiMail && !ConsentManager.IsGranted(ConsentItem.AiMail))
			okAll &= await GrantAsync(ConsentItem.AiMail).ConfigureAwait(false);
		// This is read after the AiMail grant attempt, so dependent items follow the freshly saved
		// state. If that grant failed, they are skipped without counting as failures.
		var baseOk = ConsentManager.IsGranted(ConsentItem.AiMail);
		if (orgSuggest && baseOk && !ConsentManager.IsGranted(ConsentItem.OrgSuggest))
			okAll &= await GrantAsync(ConsentItem.OrgSuggest).ConfigureAwait(false);
		if (writingStyle && baseOk && !ConsentManager.IsGranted(ConsentItem.WritingStyle))
			okAll &= await GrantAsync(ConsentItem.WritingStyle).ConfigureAwait(false);

		var mgr = ConsentManager.Shared;
		if (mgr is not null)
		{
			// 꺼진 칸은 다시 물어야 하는 항목만 거부로 기록한다.
			if (!aiMail && mgr.NeedsAsk(ConsentItem.AiMail))
				okAll &= await mgr.SetAsync(ConsentItem.AiMail, false).ConfigureAwait(false);
			if (!orgSuggest && mgr.NeedsAsk(ConsentItem.OrgSuggest))
				okAll &= await mgr.SetAsync(ConsentItem.OrgSuggest, false).ConfigureAwait(false);
			if (!writingStyle && mgr.NeedsAsk(ConsentItem.WritingStyle))
				okAll &= await mgr.SetAsync(ConsentItem.WritingStyle, false).ConfigureAwait(false);
		}
		Log.Information("[동의] 가입 화면 aiMail={AiMail} org={Org} style={Style} saved={Ok}",
			aiMail, orgSuggest, writingStyle, okAll);
		if (!okAll) UiThread.Run(() => UserPrompt.Inform(AppCopy.L("consent.onboardingHeader"), AppCopy.L("consent.saveFailed"), AppCopy.L("common.ok")));
		return okAll;
	}

	/// <summary>
	/// 동의를 거둔다(설정창 "동의 받지 않기") — 실패하면 바로, 성공하면 UI 스레드에 올려 안내한다.
	/// </summary>
	public static async Task<bool> RevokeAsync(ConsentItem item)
	{
		var mgr = ConsentManager.Shared;
		if (mgr is null) return false;
		var ok = await mgr.SetAsync(item, false).ConfigureAwait(false);
		if (!ok) UiThread.Run(() => UserPrompt.Inform(TitleOf(item), AppCopy.L("consent.revokeFailed"), AppCopy.L("common.ok")));
		else UiThread.Post(() => UserPrompt.Inform(TitleOf(item), AppCopy.L(RevokedNoticeKeyOf(item)), AppCopy.L("common.ok")));
		return ok;
	}

	/// <summary>동의를 막 받았을 때의 후속 — AI 메일 동의면 요약 백필을 뒤에서 시작한다.</summary>
	private static void AfterGrant(ConsentItem item)
	{
		if (item != ConsentItem.AiMail) return;
		// Without a provider or an AiRequestManager, the backfill is silently skipped and the
		// grant still stands.
		var ai = AppServices.Provider?.GetService(typeof(AiRequestManager)) as AiRequestManager;
		if (ai is null) return;
		// The backfill runs in the background. Its exceptions are logged and never reach the
		// consent caller.
		_ = Task.Run(async () =>
		{
			try { await ai.BootstrapSummariesIfNeededAsync().ConfigureAwait(false); }
			catch (Exception ex) { Log.Warning("[동의] 동의 뒤 요약 백필 실패 kind={Kind}", ex.GetType().Name); }
		});
	}
}
