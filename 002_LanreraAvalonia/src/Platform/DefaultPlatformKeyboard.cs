using Avalonia.Controls;
using Avalonia.Input;

namespace Lanrera.Avalonia.Platform;

/// <summary>Avalonia 키 콤보를 시스템 행동에 대응시키는 기본 부품 — 대응 콤보가 없어 어느 키도 일치하지 않는다.</summary>
public sealed class DefaultPlatformKeyboard : IPlatformKeyboard
{
    /// <summary>
    /// Never matches any key, so every combo reaches normal handling.
    /// </summary>
    public SystemAction MatchSystemAction(Key key, KeyModifiers modifiers) => SystemAction.None;

    public bool WebViewSwallowsChords => false;

    public void ReturnKeyboardToWindow(TopLevel top)
    {
    }
}
