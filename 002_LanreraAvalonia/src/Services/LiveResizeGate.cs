namespace Lanrera.Avalonia.Services;

/// <summary>
/// A live window resize: active from the first resize event until no event came for the quiet window
/// (100 ms), so layout work can wait until the user lets go.
/// </summary>
public sealed class LiveResizeGate
{
    private const long QuietMs = 100;
    private long _lastTick;

    public bool IsActive { get; private set; }

    /// <summary>A resize event at this tick (Environment.TickCount64); the gate becomes active.</summary>
    public void Note(long tick)
    {
        _lastTick = tick;
        IsActive = true;
    }

    /// <summary>True (and inactive again) once the quiet window has passed since the last event; else false.</summary>
    public bool TrySettle(long now)
    {
        if (!IsActive || now - _lastTick < QuietMs) return false;
        IsActive = false;
        return true;
    }

    /// <summary>Milliseconds left in the quiet window (0 when it has passed).</summary>
    public long RemainingMs(long now) => Math.Max(0, QuietMs - (now - _lastTick));

    /// <summary>Ends the resize at once.</summary>
    public void End() => IsActive = false;
}
