using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.Alarm;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Alarm;

namespace Lanrera.Avalonia.Views.Settings;

/// <summary>
/// The Settings page's notifications: the button that opens <see cref="NotificationSettingsView"/>,
/// and the alarm history that <see cref="WorkflowAlarmCenter"/> keeps, with mark-all-read and
/// clear (asked first with the center's own confirm texts).
/// </summary>
public sealed class AlarmHistorySection : UserControl
{
    private readonly TextBlock _title = new() { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button _settingsButton = new() { Flyout = new Flyout { Content = new NotificationSettingsView() } };
    private readonly Button _markAllReadButton = new();
    private readonly Button _clearButton = new();
    private readonly StackPanel _list = new() { Spacing = 8 };

    public AlarmHistorySection()
    {
        _markAllReadButton.Click += (_, _) => WorkflowAlarmCenter.Shared.MarkAllRead();
        _clearButton.Click += (_, _) => ClearAfterConfirm();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _settingsButton, _markAllReadButton, _clearButton } };
        DockPanel.SetDock(buttons, Dock.Right);
        Content = new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("SettingsCardBackground"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 12,
                Children = { new DockPanel { Children = { buttons, _title } }, _list },
            },
        };
        // The history can change off the UI thread (a workflow run, a calendar reminder), so the
        // list is rebuilt through UiThread while the section is shown; so it is when the language changes.
        AttachedToVisualTree += (_, _) =>
        {
            WorkflowAlarmCenter.Shared.Changed += OnChanged;
            if (InsightLocalizer.Manager is { } loc) loc.LanguageDidChange += OnLanguageChanged;
            Rebuild();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            WorkflowAlarmCenter.Shared.Changed -= OnChanged;
            if (InsightLocalizer.Manager is { } loc) loc.LanguageDidChange -= OnLanguageChanged;
        };
    }

    private void OnChanged() => UiThread.RunOrPost(Rebuild);

    private void OnLanguageChanged(object? sender, EventArgs e) => OnChanged();

    private static void ClearAfterConfirm()
    {
        var center = WorkflowAlarmCenter.Shared;
        center.ClearHistoryIfConfirmed(UserPrompt.Ask(center.ClearHistoryConfirmTitle, center.ClearHistoryConfirmMessage,
            center.ClearHistoryChoices, defaultIndex: 1));
    }

    private void Rebuild()
    {
        var center = WorkflowAlarmCenter.Shared;
        _title.Text = InsightLocalizer.L("wf.alarm.inbox.title", center.UnreadCount);
        _settingsButton.Content = InsightLocalizer.L("wf.alarm.settings.title");
        _markAllReadButton.Content = InsightLocalizer.L("wf.alarm.inbox.markAllRead");
        _clearButton.Content = InsightLocalizer.L("wf.alarm.inbox.clearHistory");
        var history = center.History;
        _markAllReadButton.IsEnabled = center.UnreadCount > 0;
        _clearButton.IsEnabled = history.Count > 0;
        _list.Children.Clear();
        foreach (var alarm in history)
        {
            _list.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = alarm.LocalizedTitle, FontWeight = alarm.Read ? FontWeight.Normal : FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new KoreanTextBlock { Text = alarm.LocalizedBody, FontSize = 12, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = alarm.CreatedAt.ToString("g", InsightLocalizer.Culture), FontSize = 11, Opacity = 0.7 },
                },
            });
        }
    }
}
