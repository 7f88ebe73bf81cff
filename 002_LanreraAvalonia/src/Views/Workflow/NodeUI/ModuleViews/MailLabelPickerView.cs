/*
 * Builds a popup card for checking and unchecking mail classification labels, and shows it over
 * the window next to an anchor visual. Present loads the picker data from the view model, builds
 * the card, then hands it to WindowOverlayHost. BuildChecklist turns the groups into rows. Each
 * row adds a repaint action to one shared list, so a click toggles the label in the view model and
 * then reruns every painter, keeping all check boxes in step with vm.IsSelected. The compact flag
 * tightens spacing and fonts when the checklist is used outside this card.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// 메일 분류 라벨 선택 팝업.
/// 카드 테두리, 상단 제목 + 닫기 버튼, 스크롤 목록(계정·종류별 그룹, 체크 행,
/// 색상 있으면 스와치), 하단 안내.
/// </summary>
internal static class MailLabelPickerView
{
    /// <summary>
    /// Callers get control back at the first await, and the caller cannot await this method. Any
    /// exception from loading or presenting is caught and dropped, so a failure just shows no
    /// popup.
    /// </summary>
    public static async void Present(Visual anchor, MailClassifyLabelsViewModel vm)
    {
        try
        {
            var picker = await vm.LoadPickerAsync();
            // Declared before the card so the close lambda can capture it. The lambda reads the
            // variable when clicked, so it sees the host assigned below. Until that assignment,
            // the null check makes closing do nothing.
            WindowOverlayHost? host = null;
            var card = BuildCard(picker, vm, () => host?.Close());
            host = WindowOverlayHost.Present(anchor, card, 0x40000000u, null, true, true, true);
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Stacks a header, a separator, the scrollable checklist, a separator and the hint inside a
    /// 300-wide rounded, shadowed border. The close action is wired only to the header's close
    /// button.
    /// </summary>
    public static Control BuildCard(MailLabelPicker picker, MailClassifyLabelsViewModel vm, Action close)
    {
        var header = new DockPanel
        {
            Margin = new Thickness(16, 12, 16, 12),
        };
        var closeButton = CloseButton(picker.CloseTip, close);
        // The close button is docked right and added before the title. The title, as the
        // DockPanel's last child, then fills the remaining width.
        DockPanel.SetDock(closeButton, Dock.Right);
        header.Children.Add(closeButton);
        header.Children.Add(new TextBlock
        {
            Text = picker.Title,
            FontWeight = FontWeight.SemiBold,
            FontSize = 17,
            Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush"),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        });

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(Line());

        // Caps the list at 340 high. The vertical scroll bar appears only when the rows exceed
        // that.
        var scroll = new ScrollViewer
        {
            MaxHeight = 340,
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = BuildChecklist(picker, vm, compact: false),
        };
        content.Children.Add(scroll);
        content.Children.Add(Line());
        content.Children.Add(new KoreanTextBlock
        {
            Text = picker.Hint,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16, 10, 16, 12),
            Foreground = NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush"),
        });

        return new Border
        {
            Width = 300,
            CornerRadius = new CornerRadius(12),
            Background = NodeSettingsBuilder.Brush("LanreraMaterialRegularBrush", "LanreraCardBrush"),
            BorderBrush = NodeSettingsBuilder.Brush("LanreraOverlayBorderLightBrush", "LanreraBorderBrush"),
            BorderThickness = new Thickness(1),
            BoxShadow = global::Avalonia.Media.BoxShadows.Parse("0 8 68 0 #33000000"),
            Child = content,
        };
    }

    /// <summary>라벨 체크 목록.</summary>
    public static Control BuildChecklist(MailLabelPicker picker, MailClassifyLabelsViewModel vm, bool compact)
    {
        // Horizontal inset shared by the empty text, the group headers and the per-group empty
        // text.
        var side = compact ? 8.0 : 16.0;
        var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };

        // With no groups, only the picker's empty text is returned and no painters are created.
        if (picker.Groups.Count == 0)
        {
            stack.Children.Add(new KoreanTextBlock
            {
                Text = picker.EmptyText,
                FontSize = compact ? 12 : 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(side, 10, side, 10),
                Foreground = NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush"),
            });
            return stack;
        }

        // One repaint closure per row, filled as rows are built. The toggle lambda walks this list
        // at click time, after every row exists, so a click repaints rows in all groups. For
        // example, groups of 3 and 2 rows give 5 painters, and a click runs Toggle once and then 5
        // repaints.
        var painters = new List<Action>();
        foreach (var group in picker.Groups)
        {
            stack.Children.Add(GroupHeader(group, side));
            // A group without rows still gets its header, then its own empty text, and adds no
            // painters.
            if (group.Rows.Count == 0)
            {
                stack.Children.Add(new KoreanTextBlock
                {
                    Text = group.EmptyText,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(side, 2, side, 8),
                    Foreground = NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush"),
                });
                continue;
            }

            foreach (var row in group.Rows)
                stack.Children.Add(Row(
                    row,
                    name =>
                    {
                        // Toggle runs before the repaints so that IsSelected already returns the
                        // new state.
                        vm.Toggle(name);
                        foreach (var paint in painters)
                            paint();
                    },
                    vm.IsSelected,
                    painters,
                    compact));
        }
        return stack;
    }

    private static Control GroupHeader(MailLabelGroup g, double side)
    {
        var row = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 4, Margin = new Thickness(side, 8, side, 3) };
        // The account name, trimmed to 200 wide, and the dot separator appear only when the
        // account is non-empty. Otherwise the header holds just the kind label.
        if (g.Account.Length > 0)
        {
            row.Children.Add(new TextBlock
            {
                Text = g.Account,
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                Foreground = NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush"),
                MaxWidth = 200,
                TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
            });
            row.Children.Add(new TextBlock
            {
                Text = "·",
                FontSize = 11,
                Foreground = NodeSettingsBuilder.Brush("LanreraTextTertiaryBrush", "LanreraTextSecondaryBrush"),
            });
        }
        row.Children.Add(new TextBlock
        {
            Text = g.KindLabel,
            FontSize = 11,
            Foreground = NodeSettingsBuilder.Brush("LanreraTextTertiaryBrush", "LanreraTextSecondaryBrush"),
        });
        return row;
    }

    private static Control Row(MailLabelRow r, Action<string> toggle, Func<string, bool> isSelected,
                               List<Action> painters, bool compact)
    {
        // The first paint uses the row's own IsSelected. Later repaints ask the view model by
        // name, so rows sharing a name always show the same state.
        var (box, mark) = CheckBox(r.IsSelected);

        painters.Add(() => Paint(box, mark, isSelected(r.Name)));

        var content = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
        content.Children.Add(box);
        if (r.HasSwatch)
            content.Children.Add(Swatch(r.ColorArgb));
        content.Children.Add(new TextBlock
        {
            Text = r.Name,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            FontSize = compact ? 12 : 13,
            Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush"),
            TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
        });

        var button = new Button
        {
            Padding = compact ? new Thickness(8, 6, 8, 6) : new Thickness(16, 9, 16, 9),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            Content = content,
        };
        button.Classes.Add("menuRow");
        // Passes only the row name. Selection is tracked by name in the view model.
        button.Click += (_, _) => toggle(r.Name);
        return button;
    }

    /// <summary>
    /// Returns the border and the check icon together so Paint can restyle both on each repaint.
    /// </summary>
    private static (Border box, Control mark) CheckBox(bool on)
    {
        var check = Icon("LanreraIcon.Check", 10, Brushes.White);
        check.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
        check.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;

        Border box = new()
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1.2),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Child = check,
        };
        Paint(box, check, on);
        return (box, check);
    }

    /// <summary>
    /// On: accent border and fill with the white check visible. Off: secondary-colour border,
    /// transparent fill and the check hidden.
    /// </summary>
    private static void Paint(Border box, Control mark, bool on)
    {
        box.BorderBrush = on ? NodeSettingsBuilder.Brush("LanreraAccentBrush") : NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush");
        box.Background = on ? NodeSettingsBuilder.Brush("LanreraAccentBrush") : Brushes.Transparent;
        mark.IsVisible = on;
    }

    /// <summary>
    /// Shown only for rows whose HasSwatch is set. The colour may still be null, which falls back
    /// to a faint neutral square.
    /// </summary>
    private static Control Swatch(uint? argb)
    {
        IBrush background;
        if (argb is uint value)
        {
            // FromUInt32 reads the value as ARGB, so alpha comes from the top byte. For example,
            // 0xFF3366CC gives an opaque square.
            background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(value), 1);
        }
        else
        {
            // The fallback reuses the secondary text colour at alpha 102 of 255, about 40%
            // opacity.
            var faint = NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush").Color;
            background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                global::Avalonia.Media.Color.FromArgb(102, faint.R, faint.G, faint.B), 1);
        }

        return new Border
        {
            Width = 11,
            Height = 11,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Background = background,
        };
    }

    private static Button CloseButton(string tip, Action close)
    {
        var button = new Button
        {
            Padding = new Thickness(0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Content = Icon("LanreraIcon.Close", 12, NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush")),
        };
        button.Classes.Add("macPlain");
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => close();
        return button;
    }

    /// <summary>
    /// Looks up the geometry under the current theme variant. With no application, a missing key or
    /// a non-Geometry resource, Data stays null and the icon draws nothing.
    /// </summary>
    private static Control Icon(string key, double size, IBrush brush)
    {
        Geometry? geometry = null;
        var app = Application.Current;
        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var resource))
            geometry = resource as Geometry;
        return new LanreraIcon { Data = geometry, Size = size, Brush = brush };
    }

    /// <summary>
    /// A 1-pixel separator that stretches to the card width.
    /// </summary>
    private static Control Line() => new Border
    {
        Height = 1,
        Background = NodeSettingsBuilder.Brush("LanreraBorderBrush"),
    };
}
