using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>Asks for the address of a mail account to add to the crew; null when cancelled.</summary>
public static class AccountDialog
{
    public static async Task<string?> ShowAsync(Window? owner)
    {
        var box = new TextBox { Watermark = "name@example.com", MinWidth = 280 };
        var ok = new Button { Content = AppCopy.L("common.add"), IsDefault = true };
        var cancel = new Button { Content = AppCopy.L("common.cancel"), IsCancel = true };
        var dialog = new Window
        {
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new(20),
                Spacing = 12,
                Children =
                {
                    box,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { cancel, ok },
                    },
                },
            },
        };
        string? result = null;
        ok.Click += (_, _) => { result = box.Text?.Trim(); dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Opened += (_, _) => box.Focus();

        if (owner is not null) await dialog.ShowDialog(owner);
        else
        {
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }
        return string.IsNullOrEmpty(result) ? null : result;
    }
}
