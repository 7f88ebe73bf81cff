/*
 * Clears a pipe socket file left in the temp folder by a crash, but only if a short probe finds
 * nobody listening. TryRemoveStale checks that the file exists, asks Answers, then deletes it; any
 * exception is logged and returns false, so the pipe stays closed.
 */
using System.IO.Pipes;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// 강제 종료·크래시가 남긴 통로 파일을, 아무도 응답하지 않을 때에만 치운다.
/// </summary>
public sealed class PipeFileCleaner : IStalePipeCleaner {
	/// <summary>
	/// For pipe name "x", the path is the temp folder joined with "CoreFxPipe_x".
	/// </summary>
	public static string SocketPathFor(string pipeName) => Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);

	private const int ProbeMs = 300;

	public bool TryRemoveStale(string pipeName) {
		try {
			var path = SocketPathFor(pipeName);
			if(!File.Exists(path)) {
				Log.Information("[통로] 치울 파일이 없다 — 통로를 못 연 까닭이 찌꺼기가 아니다");
				return false;
			}
			// Probing before deleting keeps a live owner's file in place; only a timeout or a
			// refused connection counts as no owner.
			if(Answers(pipeName)) {
				Log.Warning("[통로] 통로 파일에 주인이 응답한다 — 치우지 않는다(가로채기 차단 유지)");
				return false;
			}
			File.Delete(path);
			Log.Information("[통로] 아무도 응답하지 않는 통로 파일을 치웠다(강제 종료 · 크래시가 남긴 것)");
			return true;
		} catch(Exception ex) {
			Log.Warning("[통로] 찌꺼기 치우기 실패 — 통로는 계속 닫혀 있다 kind={Kind}", ex.GetType().Name);
			return false;
		}
	}

	/// <summary>통로에 짧게 노크해서 주인이 응답하는지 본다.</summary>
	private static bool Answers(string pipeName) {
		try {
			using var probe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
			probe.Connect(ProbeMs);
			return true;
		} catch(TimeoutException) {
			Log.Debug("[통로] 노크 — 응답 없음(시간 초과 {Ms}ms)", ProbeMs);
			return false;
		} catch(IOException ex) {
			Log.Debug("[통로] 노크 — 응답 없음(연결 거절) kind={Kind}", ex.GetType().Name);
			return false;
		} catch(UnauthorizedAccessException) {
			// 권한 밖의 주인 — 모르는 것은 지우지 않는 원칙
			Log.Debug("[통로] 노크 — 권한으로 막힘 · 주인이 있는 것으로 본다(모르는 것은 지우지 않는다)");
			return true;
		}
	}
}
