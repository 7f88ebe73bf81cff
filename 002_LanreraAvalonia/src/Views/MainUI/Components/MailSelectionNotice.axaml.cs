/*
 * Displays a notice whose message and confirm texts come from a MailLabelPanel via Configure, and
 * raises Dismissed when the confirm handler runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.Components;

public partial class MailSelectionNotice : UserControl
{
    private readonly TextBlock _message;
    private readonly TextBlock _confirm;

    public event System.Action? Dismissed;

    public MailSelectionNotice()
    {
        InitializeComponent();

        // InitializeComponent must run first so these named TextBlocks exist to be found.
        _message = this.FindControl<TextBlock>("MessageText")!;
        _confirm = this.FindControl<TextBlock>("ConfirmText")!;
    }

    public void Configure(MailLabelPanel panel)
    {
        _message.Text = panel.NoticeText;
        _confirm.Text = panel.NoticeConfirmLabel;
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // With no subscribers, nothing happens.
        Dismissed?.Invoke();
    }
}
