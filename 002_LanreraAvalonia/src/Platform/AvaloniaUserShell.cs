/*
 * Offers clipboard copy and save-file prompts through the main window, or the first open window if
 * there is no main window. Without a classic desktop lifetime or any window, copying does nothing
 * and save prompts return null. The synchronous prompt must be called off the UI thread and blocks
 * on it, while the async variant works from either thread. Both go through PickAsync, which turns
 * the extension into a picker filter and the chosen file into a local path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>베스트 에포트로, 메인 창에서 열 수 있는 표시 경험 — 창이 없으면 클립보드·저장 창은 포기한다.</summary>
public sealed class AvaloniaUserShell : IUserShell
{
    /// <summary>
    /// MainWindow is preferred, and the first entry of Windows is used when it is unset; any other
    /// lifetime yields null.
    /// </summary>
    private static TopLevel TopWindow =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life
            ? life.MainWindow ?? life.Windows?.FirstOrDefault()
            : null;

    public void CopyText(string text)
    {
        try
        {
            // The catch below covers only the queuing; a failure inside the posted work, including
            // the clipboard write, is not logged here.
            UiThread.Post(() =>
            {
                IClipboard clipboard = TopWindow?.Clipboard;
                if (clipboard is null)
                {
                    return;
                }
                _ = clipboard.SetTextAsync(text); // fire-and-forget — 사용자 뜻은 담았을 뿐, 끝났다는 뜻이 아니다
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UserShell] 평문 복사 실패");
        }
    }

    public void CopyHtml(string html)
    {
        Log.Debug("[UserShell] HTML 형식 미지원 — 평문으로 복사한다(서식 없음)");
        // The markup is copied as ordinary text, so a paste shows the tags rather than formatted
        // content.
        CopyText(html);
    }

    public string AskSavePath(string suggestedFileName, string filterLabel, string extension)
    {
        TopLevel top = TopWindow;
        if (top is null)
        {
            Log.Warning("[UserShell] 창이 없어 저장 창을 띄울 수 없다 — 저장하지 않는다");
            return null;
        }
        if (Dispatcher.UIThread.CheckAccess())
        {
            Log.Warning("[UserShell] 화면 스레드에서 저장 창을 동기로 열 수 없다(교착) — 저장하지 않는다. 이 경로가 필요해지면 IUserShell 에 비동기 변형을 더한다");
            return null;
        }
        try
        {
            // The caller's thread blocks until the UI thread finishes the picker, which is why the
            // UI-thread case is turned away above.
            return Dispatcher.UIThread.InvokeAsync(() => PickAsync(top, suggestedFileName, filterLabel, extension))
                .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UserShell] 저장 창 표시 실패 — 저장하지 않는다");
            return null;
        }
    }

    public async Task<string> AskSavePathAsync(string suggestedFileName, string filterLabel, string extension)
    {
        TopLevel top = TopWindow;
        if (top is null)
        {
            Log.Warning("[UserShell] 창이 없어 저장 창을 띄울 수 없다 — 저장하지 않는다");
            return null;
        }
        try
        {
            string picked = Dispatcher.UIThread.CheckAccess()
                ? await PickAsync(top, suggestedFileName, filterLabel, extension)
                : await Dispatcher.UIThread.InvokeAsync(() => PickAsync(top, suggestedFileName, filterLabel, extension));
            Log.Information("[UserShell] 저장 창 결과 {Result}", picked is null ? "cancel" : "picked");
            return picked;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UserShell] 저장 창 표시 실패 — 저장하지 않는다");
            return null;
        }
    }

    private static async Task<string> PickAsync(TopLevel top, string suggestedFileName, string filterLabel, string extension)
    {
        // Example: " .pdf " becomes "pdf", giving the pattern "*.pdf" and the default extension
        // "pdf"; null, empty or "." leave ext empty, so the picker gets no filter.
        string ext = (extension ?? string.Empty).Trim().TrimStart('.');
        var options = new FilePickerSaveOptions { SuggestedFileName = suggestedFileName };
        if (ext.Length > 0)
        {
            options.DefaultExtension = ext;
            options.FileTypeChoices = new[] { new FilePickerFileType(filterLabel) { Patterns = new[] { "*." + ext } } };
        }
        IStorageFile file = await top.StorageProvider.SaveFilePickerAsync(options);
        if (file is null)
        {
            return null; // 사용자가 그만두었다 — 그대로
        }
        // A picked file with no local path is treated like a cancellation, and callers get null
        // either way.
        string path = file.TryGetLocalPath();
        if (path is null)
        {
            Log.Warning("[UserShell] 고른 자리가 로컬 경로가 아니다 — 저장하지 않는다");
        }
        return path;
    }
}
