namespace Lanrera.Windows.ViewModels;

/// <summary>The log name of a read-state change sent to the server.</summary>
internal static class ReadMarkHook
{
    public static string Describe(bool isRead) => isRead ? "mark_read" : "mark_unread";
}
