using System.Diagnostics;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.ViewModels;

/// <summary>The desktop services a view model asks of the app: clipboard and the save dialog.</summary>
public interface IUserShell
{
    void CopyText(string text);
    void CopyHtml(string html);
    string AskSavePath(string suggestedFileName, string filterLabel, string extension);
    Task<string> AskSavePathAsync(string suggestedFileName, string filterLabel, string extension);
}

/// <summary>
/// Facade over the app's <see cref="IUserShell"/> (set once at start by the platform layer) and the
/// OS file manager. Without a shell, copying does nothing and the save dialog answers null.
/// </summary>
public static class UserShell
{
    private static IUserShell? _shell;
    private static IFileReveal? _reveal;

    public static void Use(IUserShell shell) => _shell = shell;

    public static void UseFileReveal(IFileReveal reveal) => _reveal = reveal;

    public static bool IsAvailable => _shell is not null;

    public static void CopyText(string text) => _shell?.CopyText(text);

    public static void CopyHtml(string html) => _shell?.CopyHtml(html);

    /// <summary>The path the user picked, or null when cancelled or no shell is set.</summary>
    public static Task<string?> AskSavePathAsync(string suggestedFileName, string filterLabel, string extension)
        => _shell is null
            ? Task.FromResult<string?>(null)
            : _shell.AskSavePathAsync(suggestedFileName, filterLabel, extension)!;

    /// <summary>Shows the file (or folder) in the OS file manager; false when it could not.</summary>
    public static bool RevealInFileManager(string path)
    {
        if (_reveal is not null) return _reveal.Reveal(path);
        try
        {
            ProcessStartInfo psi;
            if (OperatingSystem.IsWindows())
                psi = new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"");
            else if (OperatingSystem.IsMacOS())
                psi = new ProcessStartInfo("open", new[] { "-R", path });
            else
                psi = new ProcessStartInfo("xdg-open", new[] { Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path });
            psi.UseShellExecute = false;
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("[UserShell] 파일 관리자 열기 실패 kind={Kind}", ex.GetType().Name);
            return false;
        }
    }
}
