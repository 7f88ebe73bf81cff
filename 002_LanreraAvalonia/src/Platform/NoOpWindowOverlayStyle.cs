using Avalonia.Controls;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>창 오버레이 층이 없는 곳의 기본 구현 — 아무것도 걸지 않고, 포기는 한 번만 기록한다.</summary>
public sealed class NoOpWindowOverlayStyle : IWindowOverlayStyle
{
    /// <summary>
    /// Not thread-safe. At most a few duplicate warnings could result.
    /// </summary>
    private bool _told;

    private void Tell(string what)
    {
        if (_told)
        {
            return;
        }
        _told = true;
        Log.Warning("[창 오버레이] 이 플랫폼에는 구현이 없다 — {What} 이(가) 걸리지 않는다. 떠 있는 보조 창(토스트·배너·투어 딤)이 클릭을 먹거나 포커스를 가져갈 수 있다", what);
    }

    public void Apply(TopLevel window, OverlayBehavior behavior)
    {
        // None is the only behavior that passes silently.
        if (behavior != OverlayBehavior.None)
        {
            Tell(behavior.ToString());
        }
    }

    public void Release(TopLevel window)
    {
    }

    public void KeepDirectlyBelow(TopLevel window, TopLevel other) => Tell("z-순서 아래 고정");

    public void KeepJustAboveOwner(TopLevel window, TopLevel owner) => Tell("z-순서 소유창 위 고정");
}
