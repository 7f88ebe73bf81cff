using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>macOS 의 명령·Shift 키 표시 이름 — 명령은 ⌘, Shift 는 ⇧</summary>
public sealed class MacShortcutKeys : IShortcutKeys
{
    /// <summary>
    /// Shown as a prefix before the key name, e.g. "⌘" then "S".
    /// </summary>
    public string CommandPrefix => "⌘";
    public string ShiftPrefix => "⇧";
}
