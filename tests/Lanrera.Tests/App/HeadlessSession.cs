using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lanrera.Tests;

/// <summary>What the headless tests share: the app's container, showing a view in a window, and its texts.</summary>
public static class HeadlessSession
{
    private static readonly HashSet<Window> Opened = [];
    private static IDisposable? _noticeCloser;

    public static T Service<T>() where T : notnull =>
        (App.Services ?? throw new InvalidOperationException("the app's host is not running")).GetRequiredService<T>();

    /// <summary>
    /// Offline, the start path asks the user to acknowledge a notice: a modal sheet whose nested loop waits for
    /// a click, and the headless runner pumps it after each test. The tests answer it as a user does: close it.
    /// Started once, after the App's setup (HeadlessAppBuilder).
    /// </summary>
    public static void AnswerNotices() => _noticeCloser ??= DispatcherTimer.Run(() =>
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            foreach (var w in desktop.Windows.Where(w => w is not MainWindow && !w.ShowInTaskbar && !Opened.Contains(w)).ToList())
                w.Close();
        return true;
    }, TimeSpan.FromMilliseconds(100));

    public static Window Show(Control view)
    {
        AnswerNotices();
        var window = new Window { Width = 1400, Height = 900, Content = view };
        Opened.Add(window);
        window.Show();
        Settle(window);
        return window;
    }

    public static void Settle(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }

    /// <summary>Runs the UI jobs until the condition holds (about five seconds at most).</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        Assert.True(done());
    }

    public static IEnumerable<string> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? t.Inlines?.Text ?? string.Empty)
            .Concat(root.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text ?? string.Empty));
}
