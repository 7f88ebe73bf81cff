/*
 * Builds three modal sheets on an overlay above the anchor's window: adding a calendar with a name
 * and a color, renaming one, and confirming a delete. Each public method builds an optional
 * accessory control, such as the name field or the swatch grid, and awaits ShowSheetAsync.
 * ShowSheetAsync stacks the icon, title, optional info text, accessory and button row, then
 * presents them with WindowOverlayHost.Present. It then waits on a TaskCompletionSource that the
 * first button press, Escape, Enter or overlay close completes. The public methods turn the
 * returned role into a result that is null or false unless the affirmative role won. Brushes come
 * from the current theme, and the icon bitmap is cached in shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Calendar;
using Serilog;

namespace Lanrera.Avalonia.Views.Calendar;

/// <summary>
/// 캘린더 추가·이름 바꾸기·삭제 확인 시트. 호스트 창 위 오버레이(<see cref="WindowOverlayHost"/>)로 엽니다.
/// </summary>
public static class CalendarPrompts
{
    /// <summary>
    /// Lower bound for every sheet's width, and also the width of the add sheet's content canvas.
    /// </summary>
    private const double MinSheetWidth = 260d;
    private const double IconSize = 64;
    private const double IconTop = 20;
    private const double TitleTopGap = 16;
    private const double InfoTopGap = 10;
    private const double SectionGap = 16;
    private const double SideInset = 16;
    private const double TextInset = 20;
    private const double ButtonWidth = 110;
    private const double ButtonHeight = 28;
    private const double ButtonGap = 8;
    private const double BottomInset = 16;
    private const double SwatchSize = 18;
    /// <summary>
    /// A step of 22 with 18-pixel cells leaves a 4-pixel gap; six columns make 132, which is the
    /// swatch grid's fixed width.
    /// </summary>
    private const double SwatchStep = 22;
    private const int SwatchesPerRow = 6;

    /// <summary>시트의 둥근 모서리.</summary>
    private const double SheetCorner = 26;
    /// <summary>시트 뒤 가림막 색.</summary>
    private const uint SheetScrim = 0x33000000;

    /// <summary>시트 아이콘 비트맵 캐시.</summary>
    private static Bitmap? _appIcon;

    /// <summary>새 캘린더의 이름과 색을 묻는 시트.</summary>
    public static async Task<CalendarCreateInput?> AddCalendarAsync(Visual anchor)
    {
        // Stays null until a swatch is clicked, so a calendar added without picking passes a null
        // color.
        string? picked = null;
        var (nameRow, box) = MakeNameField(MinSheetWidth, AppCopy.L("cal.calendarNamePlaceholder"), "");
        // The height of 90 is the swatch canvas top (50) plus the grid height (40); the name row
        // takes 0–24 and the label starts at 34.
        var content = new Canvas
        {
            Width = MinSheetWidth,
            Height = 90
        };
        Canvas.SetLeft(nameRow, 0);
        Canvas.SetTop(nameRow, 0);
        content.Children.Add(nameRow);
        var colorLabel = new TextBlock
        {
            Text = AppCopy.L("cal.color"),
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Height = 14,
            Margin = new Thickness(2, 0, 0, 0),
            Foreground = Res("LanreraNavSecondaryTextBrush")
        };
        Canvas.SetTop(colorLabel, 34);
        content.Children.Add(colorLabel);
        // The callback writes into the captured local above, so the last swatch clicked before
        // closing wins.
        var swatches = MakeSwatchGrid(hex => picked = hex);
        Canvas.SetTop(swatches, 50);
        content.Children.Add(swatches);

        // Any other outcome yields null, including Cancel, Escape, and None from the overlay
        // closing or failing to open.
        if (await ShowSheetAsync(anchor, AppCopy.L("cal.addCalendar"), null, content,
                new[] { (AppCopy.L("common.cancel"), SheetButton.Cancel),
                        (AppCopy.L("common.add"), SheetButton.Default) })
            != SheetButton.Default)
            return null;
        // The text is returned as typed; this method neither trims it nor rejects an empty name.
        return new CalendarCreateInput(box.Text ?? string.Empty, picked);
    }

    /// <summary>캘린더 이름을 바꾸는 시트.</summary>
    public static async Task<string?> RenameAsync(Visual anchor, string currentName)
    {
        // With a 240-wide field the sheet is Max(260, 240 + 2·16) = 272 wide; the add sheet's 260
        // canvas gives 292.
        var (nameRow, box) = MakeNameField(240, string.Empty, currentName);
        return await ShowSheetAsync(anchor, AppCopy.L("cal.renameCalendar"), null, nameRow,
            new[] { (AppCopy.L("common.cancel"), SheetButton.Cancel),
                    (AppCopy.L("common.save"), SheetButton.Default) })
            == SheetButton.Default
            ? box.Text ?? string.Empty : null;
    }

    /// <summary>캘린더 삭제 확인 시트.</summary>
    public static async Task<bool> ConfirmDeleteAsync(Visual anchor, string calendarName)
        => await ShowSheetAsync(anchor, AppCopy.L("cal.deleteCalendar"),
            AppCopy.L("cal.deleteCalendarConfirm", calendarName),
            null, new[] { (AppCopy.L("common.cancel"), SheetButton.Cancel),
                          (AppCopy.L("common.delete"), SheetButton.Destructive) })
            == SheetButton.Destructive;

    private static async Task<SheetButton> ShowSheetAsync(Visual anchor, string title, string? info,
        Control? accessory, IReadOnlyList<(string Title, SheetButton Role)> buttons)
    {
        // The width is derived from the accessory's explicit Width plus both side insets; an
        // accessory with no set Width or no accessory gives MinSheetWidth.
        var width = Math.Max(
            MinSheetWidth,
            (accessory?.Width is > 0 ? accessory.Width : 0) + SideInset * 2);

        // It completes only once, so whichever comes first among a button, a key or the overlay
        // closing decides the result.
        var tcs = new TaskCompletionSource<SheetButton>();
        // Declared before Resolve so the local function can capture it; it is still null until
        // Present returns.
        WindowOverlayHost? host = null;
        // Enter submits only when some button has the Default role, so the delete sheet (Cancel
        // and Destructive) ignores Enter.
        SheetButton defaultRole = buttons.Any(b => b.Role == SheetButton.Default)
            ? SheetButton.Default : SheetButton.None;

        var stack = new StackPanel { Orientation = Orientation.Vertical, Width = width };
        // Without info text the icon and title are centered; with info text everything aligns left
        // at TextInset.
        stack.Children.Add(new Image
        {
            Source = AppIcon(),
            Width = IconSize,
            Height = IconSize,
            Margin = new Thickness(info is null ? 0 : TextInset, IconTop, 0, 0),
            HorizontalAlignment = info is null
                ? HorizontalAlignment.Center : HorizontalAlignment.Left
        });
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            LineHeight = 16,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = info is null ? TextAlignment.Center : TextAlignment.Left,
            Margin = new Thickness(TextInset, TitleTopGap, TextInset, 0),
            Foreground = Res("LanreraSystemLabelBrush")
        });
        if (info is not null)
            stack.Children.Add(new TextBlock
            {
                Text = info,
                FontSize = 13,
                LineHeight = 16,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(TextInset, InfoTopGap, TextInset, 0),
                Foreground = Res("LanreraSystemLabelBrush")
            });
        if (accessory is not null)
        {
            // The caller's alignment and margin are overwritten so the accessory sits at SideInset
            // under the title.
            accessory.HorizontalAlignment = HorizontalAlignment.Left;
            accessory.Margin = new Thickness(SideInset, TitleTopGap, 0, 0);
            stack.Children.Add(accessory);
        }
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = ButtonGap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, TitleTopGap, 0, TitleTopGap)
        };
        foreach (var (buttonTitle, role) in buttons)
            row.Children.Add(MakeButton(buttonTitle, role, () => Resolve(role)));
        stack.Children.Add(row);

        // The rim is drawn over the content inside the clip panel and is not hit-testable, so
        // clicks pass through to the fields and buttons.
        var rim = new Border
        {
            CornerRadius = new CornerRadius(SheetCorner),
            BorderThickness = new Thickness(1),
            BorderBrush = Res("LanreraAlertRimBrush"),
            IsHitTestVisible = false
        };
        var clip = new Border
        {
            CornerRadius = new CornerRadius(SheetCorner),
            ClipToBounds = true,
            Child = new Panel { Children = { stack, rim } }
        };
        // Focusable so it can take focus after presenting; key presses in the name field bubble up
        // to its KeyDown handler.
        var clickBlock = new Border
        {
            CornerRadius = new CornerRadius(SheetCorner),
            Background = Res("LanreraAlertBackgroundBrush"),
            Focusable = true,
            BoxShadow = BoxShadows.Parse("0 7 39 0 #42000000, 0 0 0 0.5 #0D000000"),
            Child = clip
        };
        clickBlock.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Resolve(SheetButton.Cancel);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && defaultRole != SheetButton.None)
            {
                // 입력기 조합 중의 Enter는 조합 확정용이라 시트를 닫지 않습니다.
                if (e.Source is TextBox box && IsComposing(box)) return;
                Resolve(defaultRole);
                e.Handled = true;
            }
        };

        // A null host means the overlay could not be shown; the method logs that and returns None
        // at once, without waiting.
        host = WindowOverlayHost.Present(anchor, clickBlock, SheetScrim, null, false, true, false);
        if (host is null)
        {
            Log.Warning("[캘린더] 시트를 띄우지 못함 reason=no_top_level");
            return SheetButton.None;
        }
        // Covers closes from other paths; after Resolve the result is already set, so this
        // TrySetResult does nothing.
        host.Closed += (_, _) => tcs.TrySetResult(SheetButton.None);
        TrackWindowActivity(anchor, clickBlock, rim, host);
        // Posted at Input priority, so focus moves after presenting has been queued and Escape or
        // Enter work without a click first.
        Dispatcher.UIThread.Post(() => clickBlock.Focus(), DispatcherPriority.Input);

        // Only the call that sets the result closes the host, so a second key press or click
        // cannot close it twice.
        void Resolve(SheetButton role)
        {
            if (tcs.TrySetResult(role))
                host?.Close();
        }
        return await tcs.Task;
    }

    /// <summary>호스트 창의 활성 상태에 따라 시트 배경과 테두리를 바꿉니다.</summary>
    private static void TrackWindowActivity(Visual anchor, Border sheet, Border rim, WindowOverlayHost host)
    {
        // When the anchor is not inside a window, the sheet keeps its initial active-looking
        // background and rim.
        if (TopLevel.GetTopLevel(anchor) is not WindowBase window) return;

        void Apply(bool active)
        {
            sheet.Background = Res(active ? "LanreraAlertBackgroundBrush" : "LanreraAlertInactiveBackgroundBrush");
            rim.IsVisible = active;
        }
        void OnActivated(object? sender, EventArgs e) => Apply(true);
        void OnDeactivated(object? sender, EventArgs e) => Apply(false);

        window.Activated += OnActivated;
        window.Deactivated += OnDeactivated;
        // Unsubscribing on close keeps the window from holding handlers that reference this sheet.
        host.Closed += (_, _) =>
        {
            window.Activated -= OnActivated;
            window.Deactivated -= OnDeactivated;
        };
        // Applies the current state at once instead of waiting for the next activation change.
        Apply(window.IsActive);
    }

    /// <summary>이름 입력 칸(채움·테두리·포커스 링 포함).</summary>
    private static (Panel Row, TextBox Box) MakeNameField(double width, string placeholder, string initial)
    {
        var box = new TextBox
        {
            Text = initial,
            PlaceholderText = placeholder,
            FontSize = 13,
            Height = 24,
            MinHeight = 0,
            Padding = new Thickness(4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Foreground = Res("LanreraSystemLabelBrush"),
            PlaceholderForeground = Res("LanreraNavSecondaryTextBrush")
        };
        box.Classes.Add("plainFill");
        box.Classes.Add("macPlaceholder");

        // Layer order is fill, box, outline, ring, and only the box is hit-testable, so clicks
        // always land in the text box.
        var fill = new Border
        {
            CornerRadius = new CornerRadius(6.5),
            Background = Res("LanreraControlBackgroundBrush"),
            IsHitTestVisible = false
        };
        var outline = new Border
        {
            Margin = new Thickness(-1),
            CornerRadius = new CornerRadius(7.5),
            BorderThickness = new Thickness(1),
            BorderBrush = Res("LanreraAlertFieldBorderBrush"),
            IsHitTestVisible = false
        };
        // The negative margin places the focus ring 4 pixels outside the row; the row's
        // ClipToBounds false lets it show.
        var ring = new Border
        {
            Margin = new Thickness(-4),
            CornerRadius = new CornerRadius(10.5),
            BorderThickness = new Thickness(3),
            BorderBrush = Res("LanreraAccentBrush"),
            Opacity = 0.5,
            IsVisible = false,
            IsHitTestVisible = false
        };
        box.GotFocus += (_, _) => ring.IsVisible = true;
        box.LostFocus += (_, _) => ring.IsVisible = false;

        var row = new Panel
        {
            Width = width,
            Height = 24,
            ClipToBounds = false,
            Children = { fill, box, outline, ring }
        };
        return (row, box);
    }

    /// <summary>캘린더 색 견본 격자.</summary>
    private static Canvas MakeSwatchGrid(Action<string> onPick)
    {
        // Cell i goes to column i % 6 and row i / 6; for example index 7 sits at left 22, top 22.
        // The 40-high canvas holds two rows (22 + 18).
        var presets = CalendarSidebarViewModel.ColorPresets;
        var grid = new Canvas { Width = 132, Height = 40 };
        var cells = new List<(Panel Cell, string Hex)>();
        for (var i = 0; i < presets.Count; i++)
        {
            var hex = presets[i];
            var cell = new Panel
            {
                Width = SwatchSize,
                Height = SwatchSize,
                Background = Brushes.Transparent
            };
            ToolTip.SetTip(cell, hex);
            Canvas.SetLeft(cell, i % SwatchesPerRow * SwatchStep);
            Canvas.SetTop(cell, i / SwatchesPerRow * SwatchStep);
            cells.Add((cell, hex));
            grid.Children.Add(cell);
        }
        // Cells are collected first so each click handler can repaint every cell in the grid.
        foreach (var (cell, hex) in cells)
        {
            PaintSwatch(cell, hex, false);
            cell.PointerPressed += (_, e) =>
            {
                // Only a left-button press picks; other buttons fall through unhandled.
                if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) return;
                onPick(hex);
                foreach (var (other, otherHex) in cells)
                    PaintSwatch(other, otherHex, other == cell);
                e.Handled = true;
            };
        }
        return grid;
    }

    /// <summary>견본 한 칸을 그립니다. 선택된 칸은 바깥 링을 두릅니다.</summary>
    private static void PaintSwatch(Panel cell, string hex, bool selected)
    {
        // Clearing first lets the same cell be redrawn repeatedly when the selection moves.
        cell.Children.Clear();
        // An unparsable hex still draws, using the system blue brush.
        IBrush fill = Color.TryParse(hex, out var color)
            ? new SolidColorBrush(color)
            : Res("LanreraSystemBlueBrush");
        // A selected swatch is an 18-pixel outline ring around a 12-pixel dot; an unselected one
        // is a plain 14-pixel dot.
        if (selected)
        {
            cell.Children.Add(new Ellipse
            {
                Width = SwatchSize,
                Height = SwatchSize,
                StrokeThickness = 1.5,
                Stroke = Res("LanreraAccentColorBrush")
            });
            cell.Children.Add(new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = fill,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            return;
        }
        cell.Children.Add(new Ellipse
        {
            Width = 14,
            Height = 14,
            Fill = fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
    }

    /// <summary>시트 버튼. 역할에 따라 색이 정해지고, 버튼 안에서 손을 떼야 눌립니다.</summary>
    private static Border MakeButton(string label, SheetButton role, Action onClick)
    {
        // Default buttons have no foreground key and fall back to white text on the accent fill
        // below.
        var (backing, reqForeground) = role switch
        {
            SheetButton.Default => ("LanreraAccentColorBrush", (string?)null),
            SheetButton.Destructive => ("LanreraAlertDestructiveFillBrush", "LanreraAlertDestructiveTextBrush"),
            _ => ("LanreraPushButtonFillBrush", "LanreraSystemLabelBrush")
        };
        var border = new Border
        {
            Width = ButtonWidth,
            Height = ButtonHeight,
            CornerRadius = new CornerRadius(14),
            Background = Res(backing)
        };
        var text = new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = reqForeground is null ? Brushes.White : Res(reqForeground),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(InfoTopGap, 0)
        };
        // This overlay shows only while the button is held down, giving the pressed look.
        var press = new Border
        {
            CornerRadius = border.CornerRadius,
            Background = Res("LanreraBorderedFillBrush"),
            IsVisible = false,
            IsHitTestVisible = false
        };
        border.Child = new Panel { Children = { press, text } };

        var button = border;
        bool pressed = false;
        button.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) return;
            pressed = true;
            press.IsVisible = true;
            // Capturing the pointer sends the release to this button even when it happens outside
            // it.
            e.Pointer.Capture(button);
            e.Handled = true;
        };
        button.PointerReleased += (_, e) =>
        {
            if (!pressed) return;
            pressed = false;
            press.IsVisible = false;
            e.Pointer.Capture(null);
            var point = e.GetPosition(button);
            // The click fires only when release happens within the button's bounds, so dragging
            // off before releasing cancels it.
            if (point.X >= 0 && point.Y >= 0
                && point.X <= button.Bounds.Width && point.Y <= button.Bounds.Height)
                onClick();
            e.Handled = true;
        };
        // If capture is taken away mid-press, the pressed state resets so a later release does not
        // click.
        button.PointerCaptureLost += (_, _) =>
        {
            pressed = false;
            press.IsVisible = false;
        };
        return button;
    }

    /// <summary>앱 아이콘(번들 PNG).</summary>
    private static Bitmap? AppIcon()
    {
        // Only a successful load is cached; after a failure every later call tries loading again.
        if (_appIcon is not null) return _appIcon;
        try
        {
            // The stream is disposed when this block exits, after the Bitmap has been built from
            // it.
            using var stream = AssetLoader.Open(
                new Uri("avares://Lanrera/Resources/Images/LanreraLogo256.png"));
            return _appIcon = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            Log.Warning("[캘린더] 시트 아이콘을 읽지 못함 reason={Reason}", ex.GetType().Name);
            return null;
        }
    }
    /// <summary>테마 키의 브러시.</summary>
    private static IBrush Res(string key)
    {
        // Looks the key up for the application's current theme variant; no application, a missing
        // key or a non-brush value all give gray.
        var resources = global::Avalonia.Application.Current;
        return resources is not null
            && resources.TryGetResource(key, resources.ActualThemeVariant, out var value)
            && value is IBrush brush ? brush : Brushes.Gray;
    }

    /// <summary>입력기 조합(preedit) 중인지.</summary>
    private static bool IsComposing(TextBox tb)
    {
        // Searches the box's visual descendants; any TextPresenter with non-empty preedit text
        // means the input method is still composing.
        foreach (var v in tb.GetVisualDescendants())
            if (v is TextPresenter p && !string.IsNullOrEmpty(
                    p.GetValue(TextPresenter.PreeditTextProperty)))
                return true;
        return false;
    }

    /// <summary>
    /// None means no choice was made: the overlay closed some other way, or it never opened.
    /// </summary>
    private enum SheetButton
    {
        None = 0,
        Cancel = 1,
        Default = 2,
        Destructive = 3,
    }
}
