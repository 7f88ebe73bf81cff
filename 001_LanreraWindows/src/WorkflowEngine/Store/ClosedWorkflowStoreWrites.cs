using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 닫혔거나 아직 안 열린 계정 저장소에 쓰려는 시도를 센다.
/// 거절된 쓰기는 60초 단위로 묶어 한 번만 경고로 남긴다.
/// </summary>
internal static class ClosedWorkflowStoreWrites
{
    private static readonly object Lock = new();
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
    private static DateTime _windowStartUtc;
    private static int _pending;
    private static int _total;

    internal static int Total
    {
        get { lock (Lock) { return _total; } }
    }

    /// <summary>거절된 쓰기 하나를 op 라벨과 함께 기록한다.</summary>
    internal static void Record(string op)
    {
        int flush;
        lock (Lock)
        {
            _total++;
            _pending++;
            var now = DateTime.UtcNow;
            // The first refused write always logs; later ones inside 60 seconds only count, and
            // the next write after the window logs the whole batch with its own op label.
            if (_windowStartUtc != default && now - _windowStartUtc < Window) return;
            _windowStartUtc = now;
            flush = _pending;
            _pending = 0;
        }
        // Logging runs outside the lock so a slow sink never blocks other writers.
        Log.Warning("[WorkflowStore] 닫힌 저장소 쓰기 거절 op={Op} n={N}(60초 묶음 · 저장하지 않음 — 계정 파일이 닫혔거나 아직 안 열렸다)", op, flush);
    }
}
