namespace Lanrera.Windows.ViewModels;

/// <summary>How the OS names the command and Shift keys in a shortcut label.</summary>
public interface IShortcutKeys
{
    string CommandPrefix { get; }
    string ShiftPrefix { get; }
}

/// <summary>
/// Shortcut labels are written with ⌘ and ⇧; <see cref="Localize"/> swaps them for the OS's names
/// (Ctrl+ and Shift+ unless the platform layer hands in its own).
/// </summary>
public static class ShortcutKeys
{
    private sealed class Default : IShortcutKeys
    {
        public string CommandPrefix => "Ctrl+";
        public string ShiftPrefix => "Shift+";
    }

    private static IShortcutKeys _keys = new Default();

    public static void Use(IShortcutKeys keys) => _keys = keys;

    public static string Localize(string label)
        => (label ?? string.Empty).Replace("⌘", _keys.CommandPrefix).Replace("⇧", _keys.ShiftPrefix);
}
