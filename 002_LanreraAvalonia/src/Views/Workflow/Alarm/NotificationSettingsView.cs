using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Alarm;

namespace Lanrera.Avalonia.Views.Workflow.Alarm;

/// <summary>
/// Avalonia — 알림 설정 popover. 카테고리별 알림 on/off + 신규 메일 조직 필터.
/// 행 목록은 공유 source <see cref="AlarmScreenOptions"/> 에서 받아 Windows·Avalonia 가 항상 일치한다.
/// 신규 메일 필터가 열려 있으면 조직 필터 행이 해당 줄 바로 아래로 펼쳐진다.
/// </summary>
public sealed class NotificationSettingsView : UserControl
{
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    /// <summary>
    /// Holds the preference subscription only while the view is attached to the visual tree, and is
    /// null while detached.
    /// </summary>
    private IDisposable? _prefsWatch;

    public NotificationSettingsView()
    {
        Width = 380; // UI 380

        AttachedToVisualTree += (_, _) =>
        {
            // The ??= keeps a second attach from adding a second subscription before the first one
            // has been disposed.
            _prefsWatch ??= AlarmScreenOptions.WatchNotifications(OnPrefsChanged);
            Rebuild();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Disposing on detach stops preference changes from calling Rebuild on a view that is
            // no longer shown.
            _prefsWatch?.Dispose();
            _prefsWatch = null;
        };
    }

    /// <summary>
    /// The preference callback may arrive off the UI thread, so Rebuild is sent through
    /// UiThread.RunOrPost before it touches controls.
    /// </summary>
    private void OnPrefsChanged() => UiThread.RunOrPost(Rebuild);

    /// <summary>
    /// Rebuild replaces the whole Content on every change, so no control state survives a rebuild.
    /// </summary>
    private void Rebuild()
    {
        var stack = new StackPanel();
        foreach (var row in AlarmScreenOptions.NotificationRows())
        {
            stack.Children.Add(CategoryRow(row));
            // 얇은 구분바 (UI 카테고리 사이 separator 0.4).
            stack.Children.Add(new Border
            {
                Height = 1,
                Background = B("LanreraWorkspaceSeparatorBrush"),
                Opacity = 0.4,
            });
            // 신규 메일 필터가 열린 카테고리 아래에 조직 필터 행을 펼친다.
            if (AlarmScreenOptions.IsNewMailFilterOpen(row.Key))
            {
                // The filter is inserted straight after its own category's separator, so it opens
                // directly beneath that row.
                stack.Children.Add(MailOrgFilter());
                // 펼침 영역 아래 구분바.
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Background = B("LanreraWorkspaceSeparatorBrush"),
                    Opacity = 0.4,
                });
            }
        }
        stack.Children.Add(new KoreanTextBlock
        {
            Text = InsightLocalizer.L("wf.alarm.settings.footer"),
            FontSize = 10,
            Foreground = B("LanreraSystemSecondaryLabelBrush"),
            Opacity = 0.8,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 10, 12, 10),
        });
        // 높이 — 카테고리 줄만 켜진 기본 상태가 자연스럽게 들어가도록 MinHeight 만 두고,
        // 조직 필터가 펼쳐져 내용이 늘어나면 MaxHeight 까지 커진 뒤 스크롤한다. 그래서
        // 팝업은 내용만큼 유동적으로 늘었다 줄었다 한다.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 300, MaxHeight = 560, Content = stack };
        Content = scroll;
    }

    // 카테고리 줄 — 제목·설명 + 이진 스위치(macSwitch). 토글 칸을 줄의 trailing 에 둔다.
    private Control CategoryRow(NotificationRow row)
    {
        var line = new DockPanel { Margin = new Thickness(12, 9, 12, 9) };
        var toggle = new ToggleButton { Classes = { "macSwitch" }, IsChecked = row.IsEnabled, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0) };
        // A null IsChecked, the indeterminate state, is saved as off.
        toggle.IsCheckedChanged += (_, _) => row.SetEnabled(toggle.IsChecked ?? false);
        DockPanel.SetDock(toggle, Dock.Right);
        line.Children.Add(toggle);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        text.Children.Add(new TextBlock { Text = row.Title, FontSize = 12, FontWeight = FontWeight.Medium, Foreground = B("LanreraSystemLabelBrush") });
        text.Children.Add(new KoreanTextBlock { Text = row.Description, FontSize = 10, Foreground = B("LanreraSystemSecondaryLabelBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        line.Children.Add(text);
        return line;
    }

    // 조직별 on/off (이진 토글). 카테고리 줄과 구분되도록 회색 tint 컨테이너 안에 둔다.
    private Control MailOrgFilter()
    {
        // The left margin of 24, against 12 on category rows, indents the filter under its
        // category.
        var panel = new StackPanel { Margin = new Thickness(24, 8, 12, 8), Spacing = 6 };
        // 옅은 회색 틴트 배경.
        var box = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(13, 128, 128, 128)),
            Child = panel,
        };
        panel.Children.Add(new TextBlock { Text = InsightLocalizer.L("wf.alarm.settings.orgFilterTitle"), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = B("LanreraSystemSecondaryLabelBrush") });
        panel.Children.Add(new KoreanTextBlock { Text = InsightLocalizer.L("wf.alarm.settings.orgFilterHelp"), FontSize = 10, Foreground = B("LanreraSystemSecondaryLabelBrush"), Opacity = 0.8, TextWrapping = TextWrapping.Wrap });
        var orgs = AlarmScreenOptions.MailOrgRows();
        // With no organizations, a single notice is shown and no check rows are built.
        if (orgs.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = InsightLocalizer.L("wf.alarm.settings.noOrgs"), FontSize = 10, Foreground = B("LanreraSystemSecondaryLabelBrush"), Opacity = 0.7, Margin = new Thickness(0, 2, 0, 0) });
            return box;
        }
        // 다중 선택: 누를 때마다 체크↔체크없음 토글, 체크 자리 mac accent.
        var accent = AccentColor();
        foreach (var org in orgs)
        {
            // Each handler keeps its own organization, so a click toggles only the row that was
            // pressed.
            var captured = org;
            bool sel = captured.IsSelected;
            // The transparent background lets clicks land on the gaps between the icon and the
            // text, not just on the glyph pixels.
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3), Background = Brushes.Transparent, Cursor = HandCursor };
            line.Children.Add(new SymbolIcon { Symbol = sel ? "checkmark.square.fill" : "square", PointSize = 12, FallbackSize = 14, Weight = Platform.SymbolWeight.Regular, Brush = sel ? new SolidColorBrush(accent) : B("LanreraSystemSecondaryLabelBrush"), Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(captured.Name) ? InsightLocalizer.L("wf.alarm.settings.noName") : captured.Name, FontSize = 11, Foreground = B("LanreraSystemLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
            line.PointerReleased += (_, e) =>
            {
                // Only a left-button release toggles, so right or middle clicks leave the
                // selection as it is.
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                // The check mark is not changed here; it is redrawn when the preference watch
                // triggers Rebuild.
                captured.Toggle();
            };
            panel.Children.Add(line);
        }
        return box;
    }

    private Color AccentColor()
    {
        // If the accent resource is missing or is not a solid brush, a fixed blue is used instead.
        return (B("LanreraAccentColorBrush") as ISolidColorBrush)?.Color ?? Color.FromRgb(0x00, 0x7A, 0xFF);
    }

    /// <summary>
    /// Looks up the brush for the current theme variant and falls back to gray, so a missing key
    /// never leaves a null brush.
    /// </summary>
    private IBrush B(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush brush ? brush : Brushes.Gray;
}
