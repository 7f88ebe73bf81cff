/*
 * Builds the Avalonia controls that make up node settings panels: labels, section headers, text
 * and number inputs, combo boxes, segmented toggles, icon tiles, option cards, steppers, icon
 * buttons and colour swatches. Each method creates a fresh control tree. Colours come from theme
 * resources through Brush, or from hex strings through HexBrush and WithAlpha. Text inputs report
 * their value to the caller's callback only when focus leaves the box. Tile and card clicks first
 * call NodeEditContext.FlushPendingTextEdits, then apply the choice, then call ctx.Rebuild, so the
 * panel is rebuilt with the new selection. Segmented toggles and swatch rows update their own look
 * in place without a rebuild. The only shared state is one hand cursor and a cache of button
 * templates keyed by corner radius.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

/// <summary>
/// (Avalonia) 노드 설정 UI 빌더 — WinUI NodeSettingsBuilder의 1:1 포트.
/// </summary>
public static class NodeSettingsBuilder
{
    /// <summary>
    /// Accent colour used for Section icons, AddButton text and the checked segment background in
    /// SegmentedEnum. AddButton's background and border are this same RGB with an alpha byte in
    /// front.
    /// </summary>
    public const string Accent = "#06B6D4"; // Theme.Accent.Cyan

    /// <summary>"커서: 손가락" — StandardCursorType.Hand.</summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    /// <summary>둥글기별 IconButton 템플릿 캐시.</summary>
    private static readonly Dictionary<double, IControlTemplate> IconButtonTemplates = new();

    /// <summary>
    /// Public access to the single shared hand cursor, so ColorSwatches and outside callers can
    /// reuse it instead of creating a new cursor per control.
    /// </summary>
    public static Cursor Hand => HandCursor;

    // ==================== 토큰 (Lanrera.Avalonia.Theme.AppFonts) ====================

    /// <summary>모노 폰트 토큰 — WinUI 의 Tokens.Font.Mono 에 대응.</summary>
    public static FontFamily Mono => AppFonts.Mono;

    /// <summary>SF 심볼 글리프 — WinUI GlyphText 대응. 단색 SVG 렌더(SymbolIcon).</summary>
    public static Control GlyphText(string sfSymbol, double fontSize, IBrush foreground,
                                    double? width = null, Thickness? margin = null)
    {
        // The fallback drawing is two points larger than the symbol point size. Width and Margin
        // are set only when the caller passes them, so otherwise the icon keeps its defaults.
        var icon = new SymbolIcon
        {
            Symbol = sfSymbol,
            Weight = Platform.SymbolWeight.Semibold,
            FallbackData = Workflow.NodeUI.ModuleViews.ModuleCardChrome.Fallback(sfSymbol),
            FallbackSize = fontSize + 2,
            PointSize = fontSize,
            Brush = foreground,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (width.HasValue) icon.Width = width.Value;
        if (margin.HasValue) icon.Margin = margin.Value;
        return icon;
    }

    // ==================== 텍스트 컴포넌트 ====================

    public static TextBlock SectionLabel(string text) => new KoreanTextBlock
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeight.SemiBold,
        Foreground = Brush("LanreraTextSecondaryBrush"),
        Margin = new Thickness(0, 14, 0, 6),
        TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Caption(string text) => new KoreanTextBlock
    {
        Text = text,
        FontSize = 11,
        Foreground = Brush("LanreraTextSecondaryBrush"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
    };

    /// <summary>
    /// The smallest and faintest text style (10 pt, 85% opacity). Its small top margin places it
    /// just under the input it explains.
    /// </summary>
    public static TextBlock Hint(string text) => new KoreanTextBlock
    {
        Text = text,
        FontSize = 10,
        Foreground = Brush("LanreraTextSecondaryBrush"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3, 0, 0),
        Opacity = 0.85,
    };

    /// <summary>SF 심볼 + 강조색 굵은 제목 + 내용.</summary>
    public static StackPanel Section(string title, string sfSymbol, params Control[] content)
    {
        // The top margin of 12 separates consecutive sections. The title row puts an
        // accent-coloured symbol before the secondary-coloured title.
        var section = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6),
            Children =
            {
                new SymbolIcon
                {
                    Symbol = sfSymbol,
                    Weight = Platform.SymbolWeight.Semibold,
                    FallbackData = Workflow.NodeUI.ModuleViews.ModuleCardChrome.Fallback(sfSymbol),
                    FallbackSize = 13,
                    PointSize = 11,
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Brush = HexBrush(Accent),
                },
                new TextBlock
                {
                    Text = title,
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brush("LanreraTextSecondaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        section.Children.Add(titleRow);

        foreach (var c in content)
        {
            // Every content control's Margin is replaced here, so any margin the caller set on it
            // before passing it in is lost.
            c.Margin = new Thickness(0, 0, 0, 4);
            section.Children.Add(c);
        }

        return section;
    }

    /// <summary>
    /// A one-pixel-high Border filled with the border colour acts as a horizontal rule.
    /// </summary>
    public static Border Divider() => new()
    {
        Height = 1,
        Background = Brush("LanreraBorderBrush"),
        Margin = new Thickness(0, 12, 0, 4),
    };

    // ==================== 입력 버퍼링 (포커스 아웃/그룹당 1회 커밋) ====================

    public static TextBox TextInput(string text)
    {
        // Base styled box shared by SingleCommit, MultilineCommit, IntCommit and KeyValueRow. If
        // the tertiary surface resource is missing, the background falls back to the card colour.
        return new TextBox
        {
            Text = text,
            FontSize = 13,
            Padding = new Thickness(8, 6, 8, 6),
            Background = Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
            Foreground = Brush("LanreraTextBrush"),
            BorderBrush = Brush("LanreraBorderBrush"),
            BorderThickness = new Thickness(1),
        };
    }

    public static TextBox SingleCommit(string text, Action<string> commit, string? placeholder = null, bool mono = false)
    {
        // The value reaches the caller only on LostFocus, not on every keystroke. A null Text is
        // committed as an empty string, and the callback runs on each focus loss even when the
        // text is unchanged.
        var box = TextInput(text);
        if (mono) box.FontFamily = Mono;
        box.LostFocus += (_, _) => commit(box.Text ?? string.Empty);
        if (placeholder is not null) PlaceholderHelper.Attach(box, placeholder);
        return box;
    }

    public static TextBox MultilineCommit(string text, Action<string> commit,
                                          double minHeight = 64, string? placeholder = null, bool mono = false)
    {
        var box = TextInput(text);
        box.AcceptsReturn = true;
        box.TextWrapping = TextWrapping.Wrap;
        // 고정 높이: MinHeight 는 0 으로 풀고 Height 에 지정 높이를 준다.
        box.MinHeight = 0;
        box.Height = minHeight;
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        if (mono) box.FontFamily = Mono;
        box.LostFocus += (_, _) => commit(box.Text ?? string.Empty);
        if (placeholder is not null) PlaceholderHelper.Attach(box, placeholder);
        return box;
    }

    public static Control SecureCommit(string text, Action<string> commit)
    {
        // Built directly instead of through TextInput, but with the same styling, so the masking
        // character is set in the same initializer. There is no placeholder or mono option.
        var box = new TextBox
        {
            Text = text,
            PasswordChar = '●',
            FontSize = 13,
            Padding = new Thickness(8, 6, 8, 6),
            Background = Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
            Foreground = Brush("LanreraTextBrush"),
            BorderBrush = Brush("LanreraBorderBrush"),
            BorderThickness = new Thickness(1),
        };
        box.LostFocus += (_, _) => commit(box.Text ?? string.Empty);
        return box;
    }

    public static TextBox IntCommit(int? value, int fallback, Action<int?> commit, double width = 80)
    {
        // Shows the given value, or fallback when it is null. On focus loss, any text int.TryParse
        // rejects is committed as null: for example "12a", an empty box, or "99999999999", which
        // overflows Int32. Surrounding spaces are accepted, so " 42 " commits 42.
        var box = TextInput((value ?? fallback).ToString());
        box.Width = width;
        box.HorizontalAlignment = HorizontalAlignment.Left;
        box.LostFocus += (_, _) => commit(int.TryParse(box.Text, out var v) ? v : null);
        return box;
    }

    // ==================== 선택 / 토글 ====================

    /// <summary>옵션 콤보박스.</summary>
    public static ComboBox OptionCombo(IReadOnlyList<NodeOption> options)
    {
        var combo = new ComboBox
        {
            FontSize = 13,
            Padding = new Thickness(8, 5, 8, 5),
            Foreground = Brush("LanreraTextBrush"),
        };
        // Each item keeps its NodeOption in Tag, so the selection handler can find the option
        // without an index lookup.
        foreach (var opt in options)
            combo.Items.Add(new ComboBoxItem { Content = opt.Label, Tag = opt });

        // FindIndex gives -1 when no option is marked selected, and Math.Max turns that into 0, so
        // the first item is shown. The handler is attached afterwards, so this initial selection
        // calls no Apply.
        var sel = options.ToList().FindIndex(o => o.IsSelected);
        combo.SelectedIndex = Math.Max(0, sel);
        combo.SelectionChanged += (_, _) =>
        {
            // Items whose Tag is not a NodeOption are ignored.
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is NodeOption o)
                o.Apply();
        };
        return combo;
    }

    /// <summary>세그먼트 토글(보내기/받기/양방향 등).</summary>
    public static Control SegmentedOptions(IReadOnlyList<NodeOption> options)
    {
        var container = new Border
        {
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("LanreraBorderBrush"),
            Background = Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
            Padding = new Thickness(2),
        };

        // Math.Max keeps at least one column even when the list is empty.
        var grid = new UniformGrid
        {
            Rows = 1,
            Columns = Math.Max(1, options.Count),
        };

        // This list is shared by every button's handler. Handlers only fire on later user clicks,
        // by which time the loop has added every button. IsChecked is set in the initializer
        // before the handler exists, so building the control fires nothing.
        var buttons = new List<(ToggleButton Btn, NodeOption Opt)>();
        foreach (var opt in options)
        {
            var btn = new ToggleButton
            {
                Content = opt.Label,
                FontSize = 12,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(1),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = HandCursor,
                Foreground = Brush("LanreraTextBrush"),
                IsChecked = opt.IsSelected,
            };

            var captured = opt;
            // Radio behaviour without a RadioButton group. Checking a button unchecks the others;
            // their handlers see this button still checked and do nothing. Then this button's
            // option is applied.
            btn.IsCheckedChanged += (_, _) =>
            {
                if (btn.IsChecked == true)
                {
                    foreach (var (b, _) in buttons)
                        if (b != btn) b.IsChecked = false;
                    captured.Apply();
                }
                else if (!buttons.Any(x => x.Btn.IsChecked == true))
                {
                    btn.IsChecked = true;
                }
            };
            buttons.Add((btn, captured));
            grid.Children.Add(btn);
        }

        container.Child = grid;
        return container;
    }

    /// <summary>SF 심볼 아이콘 타일 그리드 — 여러 옵션 중 하나 선택(방식 4개 등, 시각 위주 선택).</summary>
    public static UniformGrid OptionIconGrid(IReadOnlyList<NodeOption> options, string accentHex,
                                             NodeEditContext ctx, int columns = 3)
    {
        // Columns is fixed and UniformGrid adds rows as needed. For example, five options at three
        // columns give two rows.
        var grid = new UniformGrid
        {
            Columns = columns,
            Margin = new Thickness(0, 2, 0, 2),
        };
        foreach (var opt in options)
        {
            var selected = opt.IsSelected;
            // A selected tile gets the accent colour at alpha 38 as its fill and the solid accent
            // as its border. Icon and label also switch to the accent colour.
            var tile = new Border
            {
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(3),
                Padding = new Thickness(4, 8, 4, 8),
                Background = selected ? HexBrush(WithAlpha(accentHex, 38)) : Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
                BorderBrush = selected ? HexBrush(accentHex) : Brush("LanreraBorderBrush"),
                BorderThickness = new Thickness(1),
                Cursor = HandCursor,
            };
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(new SymbolIcon
            {
                Symbol = opt.Icon,
                Weight = Platform.SymbolWeight.Semibold,
                FallbackData = Workflow.NodeUI.ModuleViews.ModuleCardChrome.Fallback(opt.Icon),
                FallbackSize = 17,
                PointSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                Brush = selected ? HexBrush(accentHex) : Brush("LanreraTextSecondaryBrush"),
            });
            stack.Children.Add(new TextBlock
            {
                Text = opt.Label,
                FontSize = 9,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = selected ? HexBrush(accentHex) : Brush("LanreraTextSecondaryBrush"),
            });
            tile.Child = stack;

            var captured = opt;
            // The tile does not restyle itself. The new selection only shows after ctx.Rebuild
            // recreates the grid from the updated options. Pending text edits are flushed first so
            // typed values are not lost in the rebuild.
            OnLeftClick(tile, () =>
            {
                NodeEditContext.FlushPendingTextEdits();
                captured.Apply();
                ctx.Rebuild?.Invoke();
            });
            grid.Children.Add(tile);
        }
        return grid;
    }

    /// <summary>옵션 목록을 섹션에 카드(아이콘 + 굵은 제목 + 설명)로 채운다 — macOS optionCard 1:1.</summary>
    public static void AddOptionCards(Panel section, IReadOnlyList<NodeOption> options,
                                      NodeEditContext ctx, string? accentHex = null)
    {
        // A null or empty accentHex lets each card use its own option's ColorHex. A null
        // description becomes an empty string, which SelectableOptionCard then skips.
        foreach (var opt in options)
            section.Children.Add(SelectableOptionCard(opt.Icon, opt.Label, opt.Description ?? string.Empty,
                opt.IsSelected, string.IsNullOrEmpty(accentHex) ? opt.ColorHex : accentHex, ctx, opt.Apply));
    }

    /// <summary>Enum 선택 콤보박스.</summary>
    public static ComboBox EnumCombo<T>(IEnumerable<(string Label, T Value)> options, T current, Action<T> commit) where T : struct
    {
        // Materialized once so the items added and the index search below use the same order.
        var opts = options.ToArray();
        var combo = new ComboBox
        {
            FontSize = 13,
            Padding = new Thickness(8, 5, 8, 5),
            Foreground = Brush("LanreraTextBrush"),
        };
        foreach (var (label, value) in opts)
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });

        // Values are compared with Equals. If current is not among the options, index 0 is shown,
        // but commit is not called for it.
        combo.SelectedIndex = Math.Max(0, Array.FindIndex(opts, o => o.Value.Equals(current)));

        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is T value)
                commit(value);
        };
        return combo;
    }

    /// <summary>라벨 인자 없는 옵션 목록(방식/대문자/구분자) 공용 버전 — WinUI NodeSettingsBuilder.OptionSegments.</summary>
    public static Control OptionSegments(IReadOnlyList<NodeOption> options)
    {
        // Each option's position in the list is used as its value, so the generic SegmentedEnum
        // can drive plain NodeOption lists. When no option is selected, FirstOrDefault returns the
        // default tuple with i = 0, so the first segment is shown checked without calling Apply.
        var indexed = options.Select((o, i) => (o.Label, i));
        var first = options.Select((o, i) => (o, i)).FirstOrDefault(t => t.o.IsSelected);
        return SegmentedEnum(indexed, first.i, i => options[i].Apply());
    }

    public static Control SegmentedEnum<T>(IEnumerable<(string Label, T Value)> options, T current, Action<T> commit) where T : struct
    {
        var opts = options.ToArray();
        var container = new Border
        {
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("LanreraBorderBrush"),
            Background = Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
            Padding = new Thickness(2),
        };

        // Same at-least-one-column rule as SegmentedOptions.
        var grid = new UniformGrid { Rows = 1, Columns = Math.Max(1, opts.Length) };
        var buttons = new List<(ToggleButton Btn, T Value)>();

        foreach (var (label, value) in opts)
        {
            var btn = new ToggleButton
            {
                Content = label,
                FontSize = 12,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(1),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = HandCursor,
                Foreground = Brush("LanreraTextBrush"),
                IsChecked = value.Equals(current),
            };

            // Unlike SegmentedOptions, this handler also recolours the button: accent when
            // checked, transparent when unchecked while another is checked. Unchecking the only
            // checked button re-checks it, which re-enters here and commits the same value again.
            btn.IsCheckedChanged += (_, _) =>
            {
                if (btn.IsChecked == true)
                {
                    // 다른 버튼 체크 해제
                    foreach (var (b, _) in buttons.Where(e => e.Btn != btn))
                        b.IsChecked = false;
                    btn.Background = HexBrush(Accent);
                    commit(value);
                }
                else if (buttons.Any(b => b.Btn.IsChecked == true))
                {
                    btn.Background = Brushes.Transparent;
                }
                else
                {
                    // 최소 하나는 체크 상태 유지(라디오 동작)
                    btn.IsChecked = true;
                }
            };

            // The handler is not run for the initial IsChecked, so the starting accent background
            // has to be set here.
            if (value.Equals(current))
                btn.Background = HexBrush(Accent);

            buttons.Add((btn, value));
            grid.Children.Add(btn);
        }

        container.Child = grid;
        return container;
    }

    public static Control Toggle(string label, string? desc, bool current, Action<bool> commit)
    {
        // A card-like row: the checkbox is docked right and the label plus optional description
        // fill the rest.
        var border = new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            Background = Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var dock = new DockPanel();
        var cb = new CheckBox
        {
            IsChecked = current,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(cb, Dock.Right);
        // Commits on every change, including ones made in code, with an indeterminate state
        // reported as false.
        cb.IsCheckedChanged += (_, _) => commit(cb.IsChecked == true);
        dock.Children.Add(cb);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new KoreanTextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = Brush("LanreraTextBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        // The description line is added only for non-empty text, so rows without one stay a single
        // line.
        if (!string.IsNullOrEmpty(desc))
        {
            textStack.Children.Add(new KoreanTextBlock
            {
                Text = desc,
                FontSize = 10,
                Foreground = Brush("LanreraTextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        dock.Children.Add(textStack);
        border.Child = dock;

        return border;
    }

    // ==================== 스텝퍼 ====================

    public static Control Stepper(string label, int current, int min, int max, int step,
                                  Action<int> commit, string format = "{0}")
    {
        // The label fills the left side and the minus, value and plus group is docked right.
        var dock = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        dock.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = Brush("LanreraTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var valuePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        DockPanel.SetDock(valuePanel, Dock.Right);

        // The running value lives in this captured local, not in a control. Each press updates it,
        // the label and the caller's callback together.
        var cur = current;
        var valueLabel = new TextBlock
        {
            Text = string.Format(format, cur),
            FontSize = 12,
            MinWidth = 48,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("LanreraTextBrush"),
        };

        // Adds dir × step and clamps to [min, max]. For example, current 5, step 2, max 6: plus
        // gives clamp(7) = 6. Pressing plus again commits 6 again, because commit runs even when
        // the clamped value is unchanged. An out-of-range starting value is shown as is until the
        // first press.
        Button Btn(string glyph, int dir) => StepBtn(glyph, () =>
        {
            cur = Math.Clamp(cur + dir * step, min, max);
            valueLabel.Text = string.Format(format, cur);
            commit(cur);
        });

        valuePanel.Children.Add(Btn("−", -1));
        valuePanel.Children.Add(valueLabel);
        valuePanel.Children.Add(Btn("+", 1));

        dock.Children.Add(valuePanel);
        return dock;
    }

    private static Button StepBtn(string glyph, Action onClick)
    {
        // Reuses the fixed-size IconButton (its template and opacity feedback) and then gives it a
        // bordered surface look for the step glyph.
        var btn = IconButton(24, 22, corner: 6);
        btn.Content = glyph;
        btn.FontSize = 13;
        btn.Margin = new Thickness(2, 0, 2, 0);
        btn.Background = Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush");
        btn.Foreground = Brush("LanreraTextBrush");
        btn.BorderBrush = Brush("LanreraBorderBrush");
        btn.BorderThickness = new Thickness(1);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    // ==================== 아이콘 버튼 ====================

    /// <summary>
    /// 내용을 정확히 가운데에 둔 고정 크기 버튼(WinUI의 Padding="0" + MinWidth="0"+MinHeight="0"+
    /// CornerRadius+Cursor=Hand 템플릿 버튼의 Avalonia 대응). 호버는 Opacity 만 변경(배경 불변).
    /// </summary>
    public static Button IconButton(double width, double height, double corner = 6)
    {
        // Zero padding and zero minimum size let the fixed Width and Height hold exactly. The
        // template from IconButtonTemplate centres the content, and hover feedback changes only
        // Opacity.
        var btn = new Button
        {
            Width = width,
            Height = height,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = HandCursor,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Template = IconButtonTemplate(corner),
        };
        // Hover dims to 0.75 and leaving restores 1, but only while enabled, so a disabled button
        // keeps its 0.42 opacity.
        btn.PointerEntered += (_, _) => { if (btn.IsEnabled) btn.Opacity = 0.75; };
        btn.PointerExited += (_, _) => { if (btn.IsEnabled) btn.Opacity = 1; };
        // Registered for the tunnel phase, so it runs before the button's own pointer handling.
        btn.AddHandler(InputElement.PointerPressedEvent, (_, _) => btn.Opacity = 0.55,
            RoutingStrategies.Tunnel);
        // On release, the button returns to the hover value if the pointer is still over it,
        // otherwise to full opacity.
        btn.AddHandler(InputElement.PointerReleasedEvent,
            (_, _) => btn.Opacity = btn.IsPointerOver ? 0.75 : 1, RoutingStrategies.Tunnel);
        // Enabling always resets opacity to 1 and disabling sets 0.42, whatever the hover state
        // is.
        btn.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsEnabledProperty)
                btn.Opacity = btn.IsEnabled ? 1 : 0.42;
        };
        return btn;
    }

    /// <summary>둥글기별 IconButton ControlTemplate(함수 템플릿 — Controls.Templates).</summary>
    private static IControlTemplate IconButtonTemplate(double corner)
    {
        // One template per distinct corner value. Every IconButton with the same corner shares the
        // cached instance.
        if (IconButtonTemplates.TryGetValue(corner, out var cached))
            return cached;
        // A Border binds the button's Background, BorderBrush and BorderThickness, so values set
        // on the button later (as StepBtn does) show through. The inner ContentPresenter binds the
        // button's Content and is centred.
        IControlTemplate t = new FuncControlTemplate<Button>((parent, scope) =>
        {
            var host = new ContentPresenter
            {
                Name = "ContentHost",
                [!ContentPresenter.ContentProperty] = parent[!ContentControl.ContentProperty],
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The parts are registered under the names given on the controls, so they can be found
            // through the template's name scope.
            scope.Register("ContentHost", host);

            var border = new Border
            {
                Name = "Bd",
                CornerRadius = new CornerRadius(corner),
                [!Border.BackgroundProperty] = parent[!Button.BackgroundProperty],
                [!Border.BorderBrushProperty] = parent[!Button.BorderBrushProperty],
                [!Border.BorderThicknessProperty] = parent[!Button.BorderThicknessProperty],
                Child = host,
            };
            scope.Register("Bd", border);
            return border;
        });
        IconButtonTemplates[corner] = t;
        return t;
    }

    // ==================== 키-값 행 ====================

    public static Control KeyValueRow(string key, string value, Action<string> onKey, Action<string> onValue,
                                      Action onDelete)
    {
        // Key, value and delete button in columns sized 1 : 1.4 : auto, so the value box gets 40%
        // more room than the key box.
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var keyBox = TextInput(key);
        keyBox.FontSize = 11;
        keyBox.Margin = new Thickness(0, 0, 4, 0);
        // Key and value commit separately, each on its own focus loss, with null text sent as
        // empty.
        keyBox.LostFocus += (_, _) => onKey(keyBox.Text ?? string.Empty);
        PlaceholderHelper.Attach(keyBox, "Key");
        Grid.SetColumn(keyBox, 0);
        grid.Children.Add(keyBox);

        var valBox = TextInput(value);
        valBox.FontSize = 11;
        valBox.Margin = new Thickness(0, 0, 4, 0);
        valBox.LostFocus += (_, _) => onValue(valBox.Text ?? string.Empty);
        PlaceholderHelper.Attach(valBox, "Value");
        Grid.SetColumn(valBox, 1);
        grid.Children.Add(valBox);

        var deleteBtn = DeleteButton(onDelete);
        Grid.SetColumn(deleteBtn, 2);
        grid.Children.Add(deleteBtn);

        return grid;
    }

    /// <summary>삭제 버튼(trash 아이콘).</summary>
    public static Button DeleteButton(Action onDelete)
    {
        // A 26×26 icon button. The trash symbol is drawn with the secondary text brush from its
        // own Brush property.
        var btn = IconButton(26, 26);
        btn.Content = new SymbolIcon
        {
            Symbol = "trash",
            PointSize = 12,
            Weight = Platform.SymbolWeight.Semibold,
            FallbackData = Workflow.NodeUI.ModuleViews.ModuleCardChrome.Fallback("trash"),
            FallbackSize = 14,
            Brush = Brush("LanreraTextSecondaryBrush"),
        };
        btn.FontSize = 11;
        btn.Foreground = HexBrush("#FF6B6B");
        btn.VerticalAlignment = VerticalAlignment.Center;
        btn.Click += (_, _) => onDelete();
        return btn;
    }

    // ==================== 추가 버튼 ====================

    public static Button AddButton(string text, Action onClick)
    {
        // The background and border are the accent RGB with low alpha bytes, giving a tinted
        // outline button with accent-coloured text.
        var btn = new Button
        {
            FontSize = 11,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 4, 0, 0),
            Background = HexBrush("#1106B6D4"),
            BorderBrush = HexBrush("#3306B6D4"),
            BorderThickness = new Thickness(1),
            Foreground = HexBrush(Accent),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = HandCursor,
        };
        btn.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new SymbolIcon
                {
                    Symbol = "plus.circle",
                    Weight = Platform.SymbolWeight.Semibold,
                    FallbackData = Workflow.NodeUI.ModuleViews.ModuleCardChrome.Fallback("plus.circle"),
                    FallbackSize = 13,
                    PointSize = 11,
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Brush = Brush("LanreraTextSecondaryBrush"),
                },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        // Each click calls the callback. Nothing here rebuilds or disables the button.
        btn.Click += (_, _) => onClick();
        return btn;
    }

    // ==================== 출력 정보 ====================

    public static Border OutputInfoCard(string accentHex, params (string? Icon, string Label, string Value)[] rows)
    {
        // The card is tinted with the accent at alpha 10 and outlined with it at alpha 31, using
        // WithAlpha on a six-digit hex.
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 4, 0, 0),
            Background = HexBrush(WithAlpha(accentHex, 10)),
            BorderBrush = HexBrush(WithAlpha(accentHex, 31)),
            BorderThickness = new Thickness(1),
        };

        var stack = new StackPanel();
        foreach (var (icon, label, value) in rows)
        {
            // Docking order matters. The icon takes the default left dock, the value is docked
            // right, and the label is added last so it fills the space between them.
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new SymbolIcon
            {
                Symbol = icon!,
                Weight = Platform.SymbolWeight.Semibold,
                FallbackData = Workflow.NodeUI.ModuleViews.ModuleCardChrome.Fallback(icon),
                FallbackSize = 11,
                PointSize = 9,
                Width = 16,
                Brush = HexBrush(accentHex),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var valueBlock = new TextBlock
            {
                Text = value,
                FontSize = 10,
                Foreground = Brush("LanreraTextSecondaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            DockPanel.SetDock(valueBlock, Dock.Right);
            row.Children.Add(valueBlock);
            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                Foreground = Brush("LanreraTextBrush"),
            });
            stack.Children.Add(row);
        }

        card.Child = stack;
        return card;
    }

    // ==================== 대형 선택 카드 ====================

    /// <summary>대형 선택 카드(SF 심볼 + 제목 + 선택 표시).</summary>
    public static Control SelectableOptionCard(string sfSymbol, string title, string desc, bool selected,
                                               string accentHex, NodeEditContext ctx, Action onSelect)
    {
        // A selected card gets a tinted fill, a solid accent border of 1.5 instead of 1, an accent
        // title and a trailing check mark.
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 2, 0, 2),
            Background = selected ? HexBrush(WithAlpha(accentHex, 38)) : Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
            BorderBrush = selected ? HexBrush(accentHex) : Brush("LanreraBorderBrush"),
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            Cursor = HandCursor,
        };

        var dock = new DockPanel();
        dock.Children.Add(new SymbolIcon
        {
            Symbol = sfSymbol,
            Weight = Platform.SymbolWeight.Semibold,
            FallbackData = Workflow.NodeUI.ModuleViews.ModuleCardChrome.Fallback(sfSymbol),
            FallbackSize = 15,
            PointSize = 13,
            Width = 22,
            Brush = HexBrush(accentHex),
            VerticalAlignment = VerticalAlignment.Center,
        });

        if (selected)
        {
            var check = new TextBlock
            {
                Text = "✓",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = HexBrush(accentHex),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The check mark is added before the text stack so it claims the right edge first,
            // leaving the text to fill the middle.
            DockPanel.SetDock(check, Dock.Right);
            dock.Children.Add(check);
        }

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Foreground = selected ? HexBrush(accentHex) : Brush("LanreraTextBrush"),
        });
        // The description line is omitted when empty, which keeps cards without a description
        // compact.
        if (!string.IsNullOrEmpty(desc))
        {
            textStack.Children.Add(new KoreanTextBlock
            {
                Text = desc,
                FontSize = 9,
                Foreground = Brush("LanreraTextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        dock.Children.Add(textStack);
        border.Child = dock;

        // Same order as the icon tiles: flush typed text, run the selection, then rebuild so the
        // card reappears with its selected styling.
        OnLeftClick(border, () =>
        {
            NodeEditContext.FlushPendingTextEdits();
            onSelect();
            ctx.Rebuild?.Invoke();
        });
        return border;
    }

    /// <summary>Enum용 아이콘 그리드(3열 카드).</summary>
    public static UniformGrid IconGrid<T>(IEnumerable<(string Icon, string Label, T Value)> options, T current,
                                          string accentHex, NodeEditContext ctx, Action<T> onSelect, int columns = 3)
        where T : struct
    {
        // The struct-valued twin of OptionIconGrid. A tile counts as selected when its value
        // Equals current, and selection goes through onSelect instead of NodeOption.Apply.
        var grid = new UniformGrid { Columns = columns, Margin = new Thickness(0, 2, 0, 2) };

        foreach (var (icon, label, value) in options)
        {
            var selected = value.Equals(current);
            var tile = new Border
            {
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(3),
                Padding = new Thickness(4, 8, 4, 8),
                Background = selected ? HexBrush(WithAlpha(accentHex, 38)) : Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
                BorderBrush = selected ? HexBrush(accentHex) : Brush("LanreraBorderBrush"),
                BorderThickness = new Thickness(1),
                Cursor = HandCursor,
            };

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(new SymbolIcon
            {
                Symbol = icon,
                Weight = Platform.SymbolWeight.Semibold,
                FallbackData = Workflow.NodeUI.ModuleViews.ModuleCardChrome.Fallback(icon),
                FallbackSize = 17,
                PointSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                Brush = selected ? HexBrush(accentHex) : Brush("LanreraTextSecondaryBrush"),
            });
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 9,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = selected ? HexBrush(accentHex) : Brush("LanreraTextSecondaryBrush"),
            });
            tile.Child = stack;

            // The value is copied into a per-iteration local that the click closure captures.
            var captured = value;
            OnLeftClick(tile, () =>
            {
                NodeEditContext.FlushPendingTextEdits();
                onSelect(captured);
                ctx.Rebuild?.Invoke();
            });
            grid.Children.Add(tile);
        }

        return grid;
    }

    // ==================== 헬퍼 ====================

    public static Border InfoNote(string text, string accentHex)
    {
        // A background-only card tinted with the accent at alpha 13, with no border.
        var noteBorder = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 4, 0, 0),
            Background = HexBrush(WithAlpha(accentHex, 13)),
        };
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new SymbolIcon
        {
            Symbol = "info.circle",
            Weight = Platform.SymbolWeight.Semibold,
            FallbackData = Workflow.NodeUI.ModuleViews.ModuleCardChrome.Fallback("info.circle"),
            FallbackSize = 11,
            PointSize = 9,
            Margin = new Thickness(0, 0, 5, 0),
            Brush = HexBrush(accentHex),
            VerticalAlignment = VerticalAlignment.Top,
        });
        // A horizontal StackPanel gives its children unlimited width, so without MaxWidth this
        // text would never wrap.
        stack.Children.Add(new KoreanTextBlock
        {
            Text = text,
            FontSize = 10,
            Foreground = Brush("LanreraTextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 250,
        });
        noteBorder.Child = stack;
        return noteBorder;
    }

    /// <summary>병합 ResourceDictionary에서 SolidColorBrush 리소스를 가져온다(WinUI ThemeResource에 대응하는
    /// 런타임 해결 — 없으면 fallbackKey, 그래도 없으면 다크 카드색).</summary>
    public static ISolidColorBrush Brush(string key, string? fallbackKey = null)
    {
        // Looks up key, then fallbackKey, in the application resources for the current theme
        // variant. Only a solid-colour brush is accepted; a resource of any other type counts as
        // missing.
        var app = Application.Current;
        if (app is not null)
        {
            var variant = app.ActualThemeVariant;
            if (app.TryGetResource(key, variant, out var value) && value is ISolidColorBrush scb)
                return scb;
            if (fallbackKey is not null && app.TryGetResource(fallbackKey, variant, out var fallback)
                && fallback is ISolidColorBrush fb)
                return fb;
        }
        // The last resort, used when there is no application or neither key resolves, is a new
        // dark grey brush created on each call.
        return new SolidColorBrush(global::Avalonia.Media.Color.FromRgb(0x2A, 0x2A, 0x2C)); // LanreraCardBrush 다크 폴백
    }

    /// <summary>
    /// Gray is returned when the colour bridge returns null for the hex string.
    /// </summary>
    public static ISolidColorBrush HexBrush(string hex) =>
        Lanrera.Avalonia.Platform.AvaloniaColorBridge.ToBrush(hex) ?? Brushes.Gray;

    private static string WithAlpha(string hex, byte alpha)
    {
        // A six-digit colour gets the alpha byte as two hex digits in front. For example,
        // "#06B6D4" with 38 gives "#2606B6D4", because 38 is 0x26. Any other length is returned
        // with a single '#' and unchanged, so an eight-digit colour keeps its own alpha.
        hex = hex.TrimStart('#');
        if (hex.Length == 6)
            return $"#{alpha:X2}{hex}";
        return "#" + hex;
    }

    /// <summary>LeftTapped 대응 — PointerReleased(InitialPressMouseButton == 좌클릭)로 탭 감지.</summary>
    public static void OnLeftClick(Border target, Action onClick)
    {
        // Acts on pointer release when the press began with the left mouse button. Presses with
        // other buttons are ignored.
        target.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left)
                onClick();
        };
    }

    /// <summary>쉼표·세미콜론·줄바꿈 구분 텍스트 → 리스트(트림 후 비어있지 않은 항목만). Core NodeSettingsBuilders.splitList 대응.</summary>
    public static List<string> SplitList(string text) =>
        text.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
            .Where(s => s.Length > 0).ToList();

    /// <summary>공백 텍스트 → null(IsNullOrWhiteSpace 기준 — WinUI NullIfEmpty 대응).</summary>
    public static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// Fills the host with one swatch per proposal-button colour; the current colour is ringed.
    /// A tap commits the colour and redraws the row so the ring follows the choice.
    /// </summary>
    public static void ColorSwatches(StackPanel host, NodeEditContext ctx, string? current, Action<string?> commit)
    {
        // Clears the host and redraws the whole row. A click calls this method again with the new
        // colour, so the ring moves without a panel rebuild.
        host.Children.Clear();
        var row = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        // A null current rings the first palette colour, but nothing is committed until the user
        // clicks.
        var selected = current ?? ModuleEditScope.ProposalButtonColors[0];
        foreach (var hex in ModuleEditScope.ProposalButtonColors)
        {
            // Compared ignoring case, so "#ff0000" and "#FF0000" count as the same colour.
            var isOn = string.Equals(hex, selected, StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = HexBrush(hex),
                BorderBrush = isOn ? Brush("LanreraSystemLabelBrush") : Brushes.Transparent,
                BorderThickness = new Thickness(2),
                Cursor = Hand,
            };
            var value = hex;
            swatch.PointerPressed += (_, e) =>
            {
                // Reacts on press, not release, and only for the left button. Marking the event
                // handled stops it from reaching parent controls.
                if (!e.GetCurrentPoint(swatch).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                commit(value);
                // Redraws with the clicked colour as current. This replaces the swatch whose
                // handler is running, so nothing after this call touches it.
                ColorSwatches(host, ctx, value, commit);
            };
            row.Children.Add(swatch);
        }
        host.Children.Add(row);
    }
}
