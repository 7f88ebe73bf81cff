/*
 * Decides when an additional account's first sync can count as finished, driven by repeated
 * CheckAsync calls. Each call first tries the injected header-done check, then fetches a mail
 * count. A positive count that holds steady for StableSeconds completes the check, and after
 * TimeoutSeconds any positive count completes it. A failed or cancelled count lookup leaves the
 * state unchanged. Once completed, IsCompleted and Reason stay set.
 */
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Onboarding;

public sealed class AdditionalAccountSyncTracker
{
    public const double StableSeconds = 3;
    public const double TimeoutSeconds = 30;

    private readonly string _email;
    private readonly Func<string, bool> _headerDone;
    private readonly Func<string, CancellationToken, Task<int?>> _count;
    private readonly Func<DateTime> _now;
    private readonly DateTime _start;

    private int _lastCount;
    private DateTime? _stableSince;

    public AdditionalAccountSyncTracker(
        string email, Func<string, bool> headerDone,
        Func<string, CancellationToken, Task<int?>> count, Func<DateTime>? now = null)
    {
        _email = email ?? string.Empty;
        _headerDone = headerDone;
        _count = count;
        _now = now ?? (() => DateTime.UtcNow);
        _start = _now();
    }

    public bool IsCompleted { get; private set; }
    public string? Reason { get; private set; }

    public async Task<bool> CheckAsync(CancellationToken ct = default)
    {
        if (IsCompleted) return true;
        // With an empty email the tracker never completes, because every call returns false here.
        if (string.IsNullOrEmpty(_email)) return false;

        if (_headerDone(_email))
            return Done("header");

        int? current;
        try { current = await _count(_email, ct); }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            Log.Warning("[추가계정동기화] 메일 수 조회 실패 — 이번 판정은 건너뛴다 account={Account} code={Code}",
                ActionLog.Account(_email), ActionLog.Code(ex));
            return false;
        }

        if (current is not int count) return false;
        var now = _now();

        // A changed count restarts the stability window, which opens on the first call that sees a
        // positive count repeated. Example: counts 5, 5, 5 at 0s, 1s and 4s open the window at 1s
        // and complete at 4s.
        if (count != _lastCount)
        {
            _lastCount = count;
            _stableSince = null;
        }
        else if (count > 0 && _stableSince is null)
            _stableSince = now;

        if (_stableSince is { } since && count > 0
            && (now - since).TotalSeconds >= StableSeconds)
            return Done("count_stable", count);

        // The timeout measures from construction and needs a positive count, so zero counts keep
        // returning false.
        return (now - _start).TotalSeconds > TimeoutSeconds
            && count > 0 && Done("timeout", count);
    }

    private bool Done(string reason, int? count = null)
    {
        IsCompleted = true;
        Reason = reason;
        Log.Information("[추가계정동기화] 완료 판정 reason={Reason} count={Count} elapsedSec={Elapsed:F0} account={Account}",
            reason, count, (_now() - _start).TotalSeconds, ActionLog.Account(_email));
        return true;
    }
}
