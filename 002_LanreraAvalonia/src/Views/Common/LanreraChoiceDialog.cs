/*
 * Builds an alert sheet with an icon, title, message, optional text input, optional suppression
 * checkbox and a row of buttons, then shows it in one of three ways: a borderless window over the
 * owner, a standalone window, or a panel inside a given layer. The public entry points feed Build
 * or ComposeSheet, which returns an AlertSheet holding the controls and the Result. Button clicks
 * and Escape write that Result, and the caller reads it only after the sheet closes. The async
 * paths await ShowDialog or the Closed event, while the synchronous Show pushes a DispatcherFrame
 * until the window closes. Any failure while building or showing is logged and becomes NoChoice
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Views.Common
{
    /// <summary>
    /// 앱 창 위나 창 안의 층에 선택 알림 시트를 띄운다.
    /// 배경 흐림은 상자 그림자(BoxShadow)로 낸다.
    /// </summary>
    public static class LanreraChoiceDialog
    {
        /// <summary>
        /// Index reported when no button was picked: empty options, Escape, a build or show
        /// failure, or a layer sheet that was detached before a click.
        /// </summary>
        public const int NoChoice = -1;
        private const double SheetCorner = 26;
        private const string SheetShadow = "0 7 39 0 #42000000, 0 0 0 0.5 #0D000000";
        /// <summary>
        /// Packed ARGB value handed to Color.FromUInt32 for the dim cover behind the sheet, in both
        /// the covering window and the layer host.
        /// </summary>
        private const uint SheetScrim = 0x33000000;
        /// <summary>
        /// Space kept on each side of the sheet inside an owner or layer; it enters the fit check
        /// in Build and the scroll caps in Build and ShowInLayerAsync.
        /// </summary>
        private const double CoverMargin = 24;
        private const double ErrorFontSize = 11;
        /// <summary>
        /// The focus ring is pushed outward by thickness plus gap through a negative margin, and
        /// its corner radii grow by the same amount.
        /// </summary>
        private const double FocusRingThickness = 3;
        private const double FocusRingGap = 0;
        private const double SuppressionInset = 22;
        /// <summary>
        /// Cached app icon. It is set only after a successful load, so a failed load is retried by
        /// the next sheet.
        /// </summary>
        private static Bitmap? _appIcon;

        /// <summary>
        /// Outer padding used only when the window sizes to its content, so a sheet of width W
        /// gives a window of width W + 80.
        /// </summary>
        private static readonly Thickness StandaloneGutter = new Thickness(40, 34, 40, 48);
        /// <summary>
        /// Fallback colours used by Brush when a theme key is missing or holds neither a brush nor
        /// a colour.
        /// </summary>
        private static readonly Color FallbackSheet = Color.FromRgb(27, 27, 27);
        private static readonly Color FallbackRim = Color.FromArgb(35, 255, 255, 255);
        private static readonly Color FallbackText = Color.FromArgb(217, 255, 255, 255);
        private static readonly Color FallbackDestructiveText = Color.FromRgb(238, 42, 36);
        private static readonly Color FallbackAccent = Color.FromRgb(10, 132, 255);

        /// <summary>
        /// The outcome carries the picked index and the suppression checkbox state. A build failure
        /// and a show failure both return (NoChoice, false) rather than throwing.
        /// </summary>
        public static async System.Threading.Tasks.Task<LanreraChoiceOutcome> ShowAsync(
            Window? owner, string title, string message, IReadOnlyList<LanreraChoiceOption> options,
            int? defaultIndex = null, string? suppressionLabel = null, LanreraInputSpec? input = null)
        {
            // With no options, no window is built at all.
            if (options == null || options.Count == 0)
                return new LanreraChoiceOutcome(NoChoice, false);

            Func<LanreraChoiceOutcome> read;
            Window win;
            try
            {
                // Build hands back a read delegate through its out parameter; it closes over the
                // sheet parts and is only meaningful after the window has closed.
                win = Build(owner, title, message, options, defaultIndex, suppressionLabel, input, out read);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[choice] 모달 조립 실패 → 선택 없음");
                return new LanreraChoiceOutcome(NoChoice, false);
            }
            try
            {
                // Uses the explicit owner, or else the active window; a hidden or missing owner
                // gives null, and the window then opens on its own.
                var parent = ResolveOwner(owner);
                // ShowDialog's task completes when the window closes; the standalone path awaits
                // the Closed event through a TaskCompletionSource instead.
                if (parent != null) await win.ShowDialog(parent);
                else await ShowStandaloneAsync(win);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[choice] 모달 표시 실패 → 선택 없음");
                return new LanreraChoiceOutcome(NoChoice, false);
            }
            // Reads Result and the checkbox only now, after closing, so the last click or Escape
            // is what gets reported.
            return read();
        }

        /// <summary>
        /// 동기 경로:
        /// 모달 창을 띄우고 PushFrame으로 닫힐 때까지 멈춘 뒤 선택을 돌려준다.
        /// </summary>
        public static int Show(Window? owner, string title, string message, params LanreraChoiceOption[] options)
            => Show(owner, title, message, options, null, null, out _);

        /// <summary>
        /// Synchronous overload. With escapeCloses false, Escape is swallowed without closing, so
        /// only a button can end the dialog. suppressed stays false on every early return.
        /// </summary>
        public static int Show(Window? owner, string title, string message, IReadOnlyList<LanreraChoiceOption> options,
            int? defaultIndex, string? suppressionLabel, out bool suppressed, LanreraInputSpec? input = null, bool escapeCloses = true)
        {
            suppressed = false;
            if (options == null || options.Count == 0) return NoChoice;
            Window win;
            Func<LanreraChoiceOutcome> read;
            try
            {
                win = Build(owner, title, message, options, defaultIndex, suppressionLabel, input, out read, escapeCloses);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[choice] 모달 조립 실패 → 선택 없음");
                return NoChoice;
            }
            LanreraChoiceOutcome outcome;
            try
            {
                // The Closed handler is attached before the window is shown, so any close ends the
                // nested frame.
                var frame = new DispatcherFrame();
                win.Closed += (_, _) => frame.Continue = false;
                var parent = ResolveOwner(owner);
                // ShowDialog's task is not awaited here; PushFrame below runs a nested dispatcher
                // loop until Closed sets Continue to false. Callers off the UI thread go through
                // the ShowOnUIThread wrappers.
                if (parent != null) win.ShowDialog(parent);
                else win.Show();
                Dispatcher.UIThread.PushFrame(frame);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[choice] 모달 표시 실패 → 선택 없음");
                return NoChoice;
            }
            // Read after the frame returns, once the window is closed.
            outcome = read();
            suppressed = outcome.Suppressed;
            return outcome.Index;
        }

        /// <summary>
        /// 화면 스레드 갈아타기 + 실패는 선택 없음.
        /// </summary>
        public static int ShowOnUIThread(string title, string message, params LanreraChoiceOption[] options)
        {
            try
            {
                // The delegate's result is passed through. An exception is logged by type name
                // only and turned into NoChoice.
                return UiThread.Run(() => Show(null, title, message, options));
            }
            catch (Exception ex)
            {
                Log.Warning("[choice] 화면 스레드 실행 실패 → 선택 없음 code={Code}", ex.GetType().Name);
                return NoChoice;
            }
        }

        /// <summary>
        /// 화면 스레드 갈아타기 + 실패는 입력 없음.
        /// 결과는 선택 인덱스가 아니라 쥔 값(실패·취소·빈 제출이면 null).
        /// </summary>
        public static string? ShowInputOnUIThread(
            string title, string message, string prefill,
            Func<string, bool>? validate, string? invalidMessage,
            string okLabel, string cancelLabel)
            => ShowInputOnUIThread(title, message,
                new TextPromptField(prefill, null, 0, false), validate, invalidMessage, okLabel, cancelLabel);

        /// <summary>
        /// Builds an input spec from the field, with button 0 (OK) as the submit button and button
        /// 1 as cancel. Example: typing "  ab " passes "ab" to validate and returns "ab". Cancel
        /// gives index 1 and Escape gives -1, so both return null.
        /// </summary>
        public static string? ShowInputOnUIThread(
            string title, string message, TextPromptField field,
            Func<string, bool>? validate, string? invalidMessage,
            string okLabel, string cancelLabel)
        {
            try
            {
                return UiThread.Run(() =>
                {
                    var input = new LanreraInputSpec
                    {
                        Prefill = field.Prefill,
                        Placeholder = field.Placeholder,
                        Width = field.Width,
                        SelectAllOnFocus = field.SelectAll,
                        Validate = validate,
                        InvalidMessage = invalidMessage,
                        SubmitIndex = 0
                    };
                    var options = new[]
                    {
                        new LanreraChoiceOption(okLabel, LanreraChoiceRole.Prominent),
                        new LanreraChoiceOption(cancelLabel, LanreraChoiceRole.Cancel)
                    };
                    // The == binds tighter than &&, which binds tighter than ?:, so the value is
                    // returned only when index 0 was picked and the trimmed text is non-empty.
                    // input.Value is read only when the index is 0, which means the submit click
                    // has already set it.
                    return Show(null, title, message, options, defaultIndex: 0,
                        suppressionLabel: null, out _, input, escapeCloses: true) == 0
                        && input.Value.Length > 0 ? input.Value : null;
                });
            }
            catch (Exception ex)
            {
                Log.Warning("[choice] 입력 창 화면 스레드 실행 실패 → 입력 없음 code={Code}", ex.GetType().Name);
                return null;
            }
        }

        /// <summary>정보 알림: 확인 단추만.</summary>
        public static async System.Threading.Tasks.Task InformAsync(Window? owner, string title, string message, string okLabel)
        {
            // The outcome is discarded; the call only waits for the window to close.
            await ShowAsync(owner, title, message, new[] { new LanreraChoiceOption(okLabel, LanreraChoiceRole.Prominent) },
                defaultIndex: 0);
        }

        /// <summary>
        /// 확인 알림(두 번째 단추는 취소). false=취소.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> ConfirmAsync(Window? owner, string title, string message,
            string confirmLabel, string cancelLabel, bool destructive = false)
        {
            // No defaultIndex is passed, so ResolveDefaultIndex picks the Cancel button at index 1
            // as the default in both the destructive and the prominent case.
            var options = new[]
            {
                new LanreraChoiceOption(confirmLabel, destructive ? LanreraChoiceRole.Destructive : LanreraChoiceRole.Prominent),
                new LanreraChoiceOption(cancelLabel, LanreraChoiceRole.Cancel),
            };
            var outcome = await ShowAsync(owner, title, message, options);
            // Escape yields -1 and Cancel yields 1; anything but 0 counts as false.
            return outcome.Index == 0;
        }

        /// <summary>
        /// 짧은 문자열 입력: 취소·빈 제출은 null.
        /// </summary>
        public static async Task<string?> TextAsync(Window? owner, string title, string? placeholder, string? initial)
        {
            // No Validate is set, so any trimmed text is accepted. The message is null, so the
            // sheet has no body block and no scroll area.
            var spec = new LanreraInputSpec { Prefill = initial, Placeholder = placeholder, SubmitIndex = 0 };
            var options = new[]
            {
                new LanreraChoiceOption(AppCopy.L("common.save"), LanreraChoiceRole.Prominent),
                new LanreraChoiceOption(AppCopy.L("common.cancel"), LanreraChoiceRole.Cancel)
            };
            // Button labels come from localisation keys. Empty trimmed text is turned into null
            // below, just like cancel.
            var outcome = await ShowAsync(owner, title, null, options,
                defaultIndex: 0, input: spec);
            return outcome.Index == 0 && spec.Value.Length > 0 ? spec.Value : null;
        }

        /// <summary>
        /// 호스트 층 안의 알림: 오너 창을 덮지 않고 주어진 층 위에 시트를 올린다.
        /// 본문이 층보다 높으면 제목·단추는 자리에 남고 본문만 스크롤한다.
        /// 층에서 떨어지면 선택 없음으로 끝난다.
        /// </summary>
        public static Task<int> ShowInLayerAsync(Panel layer, string title, string message, IReadOnlyList<LanreraChoiceOption> options,
            int? defaultIndex = null)
        {
            // Shows no window: the result travels through the TaskCompletionSource that CloseHost
            // completes.
            if (layer == null || options == null || options.Count == 0)
                return Task.FromResult(NoChoice);
            var tcs = new TaskCompletionSource<int>();
            Panel? host = null;
            AlertSheet? parts = null;
            // Close is the normal path: it removes the host at once and reports the clicked
            // Result, or NoChoice after Escape.
            void Close() => CloseHost(false);
            // Clearing host first makes any second call return early. Removing the host fires
            // DetachedFromVisualTree, which calls CloseHost(true), and that call finds host
            // already null, so it cannot overwrite the result.
            void CloseHost(bool detached)
            {
                if (host == null) return;
                var closing = host;
                host = null;
                void RemoveFromLayer() => layer.Children.Remove(closing);
                // On detach, removal is posted to the dispatcher instead of done inside the detach
                // notification, and the result is forced to NoChoice.
                if (detached) Dispatcher.UIThread.Post(RemoveFromLayer);
                    else layer.Children.Remove(closing);
                tcs.TrySetResult(!detached && parts != null ? parts.Result : NoChoice);
            }
            try
            {
                var font = Res("LanreraFontFamily") as FontFamily;
                // No suppression checkbox and no input here; the local Close is what buttons
                // invoke after setting Result.
                parts = ComposeSheet(title, message, options, defaultIndex, null, null, font, Close);
                var cover = new Border
                {
                    Background = new SolidColorBrush(Color.FromUInt32(SheetScrim))
                };
                cover.PointerPressed += (_, e) => e.Handled = true;   // 흐림 막 안 누름은 삼킨다
                // The cover is added first so the sheet sits above it in the Panel's z-order.
                host = new Panel { Children = { cover, parts.Sheet } };
                // Sets the inherited font on the host so every text element in the sheet picks it
                // up.
                if (font != null) host.SetValue(global::Avalonia.Controls.Documents.TextElement.FontFamilyProperty, font);
                // Tab은 이 층 안에서 맴돈다:
                KeyboardNavigation.SetTabNavigation(host, KeyboardNavigationMode.Cycle);
                // 본문이 층보다 높을 때의 스크롤 상한:
                var maxScroll = parts.InfoScroll;
                if (maxScroll != null)
                    maxScroll.MaxHeight = Math.Max(48, layer.Bounds.Height - 2 * CoverMargin - parts.FixedHeight);
                // Escape always closes a layer sheet.
                ArmKeys(host, parts, Close, true);
                host.DetachedFromVisualTree += (_, _) => CloseHost(true);
                // Focus is posted at Loaded priority after attachment, so it runs once the
                // controls are in the tree and laid out.
                host.AttachedToVisualTree += (_, _) =>
                    Dispatcher.UIThread.Post(() => FocusInitial(parts), DispatcherPriority.Loaded);
                layer.Children.Add(host);
            }
            catch (Exception ex)
            {
                Log.Warning("[choice] 층 안 알림 조립 실패 → 선택 없음 code={Code}", ex.GetType().Name);
                // If the host was already added, removing it fires detach, which completes the
                // task with NoChoice; either way the result is NoChoice.
                if (host != null) { layer.Children.Remove(host); host = null; }
                tcs.TrySetResult(NoChoice);
            }
            return tcs.Task;
        }

        private static Window Build(Window? owner, string title, string message, IReadOnlyList<LanreraChoiceOption> options,
            int? defaultIndex, string? suppressionLabel, LanreraInputSpec? input, out Func<LanreraChoiceOutcome> read, bool escapeCloses = true)
        {
            // Resolved again here only for sizing decisions; the caller resolves the owner
            // separately when it shows the window.
            var parent = ResolveOwner(owner);
            var font = Res("LanreraFontFamily") as FontFamily;

            var win = new Window
            {
                Title = title,
                WindowDecorations = WindowDecorations.None,
                // 창 몸통을 투명으로 비워 시트의 둥근 모서리 바깥이 별도 네모로 비치지 않게:
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
                Background = Brushes.Transparent,
                CanResize = false,
                ShowInTaskbar = false,
                UseLayoutRounding = true
            };
            if (font != null) win.FontFamily = font;

            // win.Close is the close action, so a click sets Result and then closes the window.
            var parts = ComposeSheet(title, message, options, defaultIndex, suppressionLabel, input, font, win.Close);
            var sheet = parts.Sheet;
            var plan = parts.Plan;
            var fixedHeight = parts.FixedHeight;
            var infoScroll = parts.InfoScroll;

            // With no parent the size is 0×0, and covers is then false anyway.
            var available = parent?.ClientSize ?? default;
            // The owner must fit the plan width plus both margins, and the fixed height plus both
            // margins, plus two more margins when the body scrolls. Example: plan width 260 needs
            // a client width of at least 308.
            var covers = parent != null && available.Width >= plan.Width + 2 * CoverMargin
                && available.Height >= fixedHeight + (infoScroll is null ? 0 : 2 * CoverMargin) + 2 * CoverMargin;
            if (infoScroll != null)
                infoScroll.MaxHeight = covers ? Math.Max(48, available.Height - 48 - fixedHeight) : BodyMaxHeight(parent);

            if (covers && parent != null)
            {
                // 창이 오너를 덮고 시트를 가운데에 둔다; 크기·자리는 오너를 따라간다:
                var dim = new Border
                {
                    Background = new SolidColorBrush(Color.FromUInt32(SheetScrim))
                };
                // 흐림 막 안 누름도 뒤 창으로 새지 않게 삼킨다:
                dim.PointerPressed += (_, e) => e.Handled = true;
                // Size and position are set by hand because FollowOwner keeps them equal to the
                // owner's client area.
                win.SizeToContent = SizeToContent.Manual;
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Content = new Panel { Children = { dim, sheet } };
                // The covering sheet has no drag handler; only the standalone sheet can be
                // dragged.
                FollowOwner(win, parent);
            }
            else
            {
                // 좁은 창 — 그림자가 잘리지 않도록 바깥 여백을 둔다:
                win.SizeToContent = SizeToContent.WidthAndHeight;
                // Sized to the sheet plus the gutter, centred on the owner when there is one and
                // on the screen otherwise.
                win.WindowStartupLocation = parent != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
                sheet.Margin = StandaloneGutter;
                win.Content = sheet;
                // 시트를 끌어 창을 옮긴다:
                sheet.PointerPressed += (_, e) =>
                {
                    // Only a left-button press starts a move drag; any failure is logged at debug
                    // level and ignored.
                    if (!e.GetCurrentPoint(sheet).Properties.IsLeftButtonPressed) return;
                    try { win.BeginMoveDrag(e); } catch (Exception ex) { Log.Debug("[choice] 창 끌기 실패 — 무시 code={Code}", ex.GetType().Name); }
                };
            }

            // escapeCloses comes from the synchronous Show; the async path always uses the
            // default, true.
            ArmKeys(win, parts, win.Close, escapeCloses);

            // Initial focus is applied once the window has opened.
            win.Opened += (_, _) => FocusInitial(parts);
            // The active window shows the rim and the normal background; the inactive one hides
            // the rim and switches to the inactive brush, which falls back to the same sheet
            // colour.
            win.Activated += (_, _) =>
            {
                parts.Rim.IsVisible = true;
                parts.Sheet.Background = Brush("LanreraAlertBackgroundBrush", FallbackSheet);
            };
            win.Deactivated += (_, _) =>
            {
                parts.Rim.IsVisible = false;
                parts.Sheet.Background = Brush("LanreraAlertInactiveBackgroundBrush", FallbackSheet);
            };

            // A missing checkbox reads as not suppressed.
            read = () => new LanreraChoiceOutcome(parts.Result, parts.SuppressBox?.IsChecked == true);
            return win;
        }

        /// <summary>
        /// 시트의 몸통을 이룬다 — 아이콘·제목·본문·입력칸·체크 칸·단추 자리.
        /// </summary>
        private static AlertSheet ComposeSheet(string? title, string? message, IReadOnlyList<LanreraChoiceOption> options,
            int? defaultIndex, string? suppressionLabel, LanreraInputSpec? input, FontFamily? family, Action close)
        {
            var parts = new AlertSheet();
            var labelBrush = Brush("LanreraSystemLabelBrush", FallbackText);
            // Default button index, or -1 for none; see ResolveDefaultIndex.
            var focused = ResolveDefaultIndex(options, defaultIndex);

            // Each label is measured in the sheet font and each role is mapped, then
            // AlertLayout.Plan returns the sheet width, the button area height and the button
            // placements. The input width is 0 when there is no input.
            var specs = new AlertButtonSpec[options.Count];
            for (var i = 0; i < options.Count; i++)
                specs[i] = new AlertButtonSpec(MeasureLabel(options[i].Label, family), ToPromptRole(options[i].Role));
            var plan = AlertLayout.Plan(specs, input?.Width ?? 0);
            parts.Plan = plan;
            var bodyWidth = plan.Width - 40;   // 시트−좌우 20
            // A null or empty title is skipped, but a blank message is skipped too, so a
            // whitespace-only title still gets a block.
            var titleBlock = string.IsNullOrEmpty(title) ? null : MakeText(title!, FontWeight.Bold, family, labelBrush);
            var messageBlock = string.IsNullOrWhiteSpace(message) ? null : MakeText(message!, FontWeight.Normal, family, labelBrush);
            // Line counts are measured at the body width, and AlertLayout.IsCentered uses them to
            // choose centred or left alignment for the icon and the text.
            var titleLines = LineCount(titleBlock, bodyWidth);
            var messageLines = LineCount(messageBlock, bodyWidth);
            var centered = AlertLayout.IsCentered(titleLines, messageLines);
            var align = centered
                ? TextAlignment.Center
                : TextAlignment.Left;

            var column = new StackPanel { Width = plan.Width };

            // The image keeps its 64×64 size even when the icon failed to load, which matches the
            // fixed 64 counted in FixedHeight.
            var icon = new Image
            {
                Source = AppIcon(),
                Width = 64,
                Height = 64,
                Margin = new Thickness(centered ? 0 : 20, 20, 0, 0),
                HorizontalAlignment = centered
                    ? global::Avalonia.Layout.HorizontalAlignment.Center
                    : global::Avalonia.Layout.HorizontalAlignment.Left
            };
            column.Children.Add(icon);

            if (titleBlock != null)
            {
                titleBlock.TextAlignment = align;
                titleBlock.Margin = new Thickness(20, 16, 20, 0);
                column.Children.Add(titleBlock);
            }

            ScrollViewer? messageScroll = null;
            if (messageBlock != null)
            {
                messageBlock.TextAlignment = align;
                // Horizontal scrolling is disabled so the text wraps at the sheet width. The top
                // gap from InfoGapFor is the same value added into FixedHeight.
                messageScroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Margin = new Thickness(20,
                        AlertLayout.InfoGapFor(message), 20, 0),
                    Content = messageBlock
                };
                column.Children.Add(messageScroll);
            }
            // Null when there is no message; the callers then skip the scroll cap.
            parts.InfoScroll = messageScroll;

            // — 입력칸과 검증 오류 글:
            TextBox? inputBox = null;
            TextBlock? inputError = null;
            if (input != null)
            {
                inputBox = new TextBox
                {
                    Text = input.Prefill ?? string.Empty,
                    PlaceholderText = input.Placeholder,
                    FontSize = 13,
                    Margin = new Thickness(16, 16, 16, 0)
                };
                column.Children.Add(inputBox);
                inputError = new TextBlock
                {
                    FontSize = ErrorFontSize,
                    FontFamily = family ?? FontFamily.Default,
                    Foreground = Brush("LanreraAlertDestructiveTextBrush", FallbackDestructiveText),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(16, 6, 16, 0),
                    IsVisible = false
                };
                column.Children.Add(inputError);
                // Any edit hides a shown validation error.
                inputBox.TextChanged += (_, _) => inputError.IsVisible = false;
            }
            parts.InputBox = inputBox;
            parts.SelectAllOnFocus = input?.SelectAllOnFocus == true;

            CheckBox? suppress = null;
            // The checkbox appears only for a non-blank label, and read reports its state.
            if (!string.IsNullOrWhiteSpace(suppressionLabel))
            {
                suppress = new CheckBox
                {
                    Margin = new Thickness(SuppressionInset, 16, 20, 0),
                    VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    Content = new TextBlock
                    {
                        Text = suppressionLabel,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 13,
                        FontFamily = family ?? FontFamily.Default,
                        Foreground = labelBrush
                    }
                };
                column.Children.Add(suppress);
            }
            parts.SuppressBox = suppress;

            // — 단추 열: 각 단추의 자리는 배치 계획이 정한다:
            var buttons = new Button[options.Count];
            // Buttons are placed absolutely on the canvas at the plan's X and Y; the canvas does
            // not clip them.
            var buttonArea = new Canvas
            {
                Width = plan.Width - 32,   // 시트−좌우 16
                Height = plan.ButtonAreaHeight,
                Margin = new Thickness(16, 16, 16, 16),
                ClipToBounds = false
            };
            // plan.Buttons is in on-screen order, which VisualOrder keeps for the arrow keys,
            // while buttons[] is indexed by option index.
            foreach (var placed in plan.Buttons)
            {
                // The foreach variable is fresh on each iteration, so each click handler captures
                // its own option index.
                var i = placed.Index;
                var b = MakeButton(options[i], placed.Fill);
                b.Width = placed.Width;
                Canvas.SetLeft(b, placed.X);
                Canvas.SetTop(b, placed.Y);
                b.Click += (_, _) =>
                {
                    // 제출 단추는 입력값을 검증한다 — 맞지 않으면 오류를 보이고 남는다
                    if (input != null && inputBox != null && i == input.SubmitIndex)
                    {
                        // Only the submit button validates, and it does so on the trimmed text.
                        // Other buttons close without validating and leave input.Value untouched.
                        var value = (inputBox.Text ?? string.Empty).Trim();
                        if (input.Validate != null && !input.Validate(value))
                        {
                            if (inputError != null)
                            {
                                inputError.Text = input.InvalidMessage ?? string.Empty;
                                inputError.IsVisible = true;
                            }
                            inputBox.Focus();
                            return;
                        }
                        input.Value = value;
                    }
                    // Result is set before closing so that read, or the layer's CloseHost, sees
                    // this index.
                    parts.Result = i;
                    close();
                };
                buttonArea.Children.Add(b);
                buttons[i] = b;
                parts.VisualOrder.Add(b);
            }
            column.Children.Add(buttonArea);
            // The rim overlays the column and ignores hits; the active and inactive window
            // handlers toggle its visibility.
            var rim = new Border
            {
                CornerRadius = new CornerRadius(SheetCorner),
                BorderThickness = new Thickness(1),
                BorderBrush = Brush("LanreraAlertRimBrush", FallbackRim),
                IsHitTestVisible = false
            };
            parts.Rim = rim;
            // The inner border clips the content to the rounded corners, while the outer sheet
            // carries the background and the BoxShadow outside that clip.
            var clip = new Border
            {
                CornerRadius = new CornerRadius(SheetCorner),
                ClipToBounds = true,
                Child = new Panel { Children = { column, rim } }
            };
            var sheet = new Border
            {
                CornerRadius = new CornerRadius(SheetCorner),
                Background = Brush("LanreraAlertBackgroundBrush", FallbackSheet),
                BoxShadow = BoxShadows.Parse(SheetShadow),
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Child = clip
            };
            parts.Sheet = sheet;
            // 스크롤하는 본문을 뺀 시트 높이:
            parts.FixedHeight = 20 + 64 + (titleBlock == null ? 0 : 16 + titleLines * 16)
                + (messageBlock == null ? 0 : AlertLayout.InfoGapFor(message))
                + (input == null ? 0 : 40)
                + (suppress == null ? 0 : 32)
                + 16 + plan.ButtonAreaHeight + 16;
            // IsDefault lets Enter click this button; FocusTarget gets the initial focus when
            // there is no input box.
            if (focused >= 0)
            {
                parts.FocusTarget = buttons[focused];
                buttons[focused].IsDefault = true;
            }
            return parts;
        }

        /// <summary>
        /// Escape로 닫기와 화살표 키로 단추 사이 포커스 옮기기.
        /// </summary>
        private static void ArmKeys(InputElement root, AlertSheet parts, Action close, bool escapeCloses)
        {
            // Tunnel routing lets the root see keys before a focused child such as the TextBox.
            // Escape is always marked handled, even when it is not allowed to close.
            root.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Escape) return;
                e.Handled = true;
                if (!escapeCloses) return;
                parts.Result = NoChoice;
                close();
            }, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
            var visualOrder = parts.VisualOrder;
            // Arrow keys with no modifiers step through VisualOrder, clamped with no wraparound.
            // Example: with 3 buttons and focus on the last one, Right clamps to the same index
            // and is still consumed.
            root.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                int move;
                switch (e.Key)
                {
                    case Key.Left:
                    case Key.Up: move = -1; break;
                    case Key.Right:
                    case Key.Down: move = 1; break;
                    default: move = 0; break;
                }
                if (move == 0 || e.KeyModifiers != KeyModifiers.None) return;
                var current = visualOrder.FindIndex(b => b.IsFocused);
                // When focus is not on a button, for example in the text box, the key is left
                // unhandled so the caret still moves.
                if (current < 0) return;
                var next = Math.Clamp(current + move, 0, visualOrder.Count - 1);
                e.Handled = true;
                if (next != current)
                    visualOrder[next].Focus(NavigationMethod.Directional);
            }, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        /// <summary>창이 뜬 뒤의 첫 포커스.</summary>
        private static void FocusInitial(AlertSheet parts)
        {
            // The input box wins over the default button. It either selects all of its text or
            // puts the caret after the last character.
            if (parts.InputBox is { } box)
            {
                box.Focus();
                if (parts.SelectAllOnFocus) box.SelectAll(); else box.CaretIndex = box.Text?.Length ?? 0;
            }
            else parts.FocusTarget?.Focus(NavigationMethod.Tab);
        }

        /// <summary>
        /// 덮개 창이 오너의 크기·자리를 따라간다. 맞추지 못하면 던지지 않고 남겨 둔다.
        /// </summary>
        private static void FollowOwner(Window win, Window owner)
        {
            // Copies the owner's client size and the screen position of its client origin onto the
            // covering window.
            void Track()
            {
                try
                {
                    win.Width = owner.ClientSize.Width;
                    win.Height = owner.ClientSize.Height;
                    win.Position = owner.PointToScreen(new Point(0, 0));
                }
                catch (Exception ex) { Log.Debug("[choice] 덮는 창 맞추기 실패 — 무시 code={Code}", ex.GetType().Name); }
            }
            void OnPositionChanged(object? sender, PixelPointEventArgs e) => Track();
            void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
            {
                // Only client size changes retrack; other owner property changes are ignored.
                if (e.Property == TopLevel.ClientSizeProperty) Track();
            }
            Track();
            owner.PositionChanged += OnPositionChanged;
            owner.PropertyChanged += OnPropertyChanged;
            // The owner handlers are removed when the dialog closes, so the owner does not keep
            // calling into a closed window.
            win.Closed += (_, _) =>
            {
                owner.PositionChanged -= OnPositionChanged;
                owner.PropertyChanged -= OnPropertyChanged;
            };
        }

        /// <summary>
        /// Half of the screen's working height in device-independent units, at least 120. Example:
        /// 1400 px at scaling 2 gives 700 and then 350. It returns 420 when there is no owner or
        /// screen, when scaling is not positive, or when the lookup throws.
        /// </summary>
        private static double BodyMaxHeight(Window? owner)
        {
            try
            {
                var screen = owner?.Screens?.ScreenFromWindow(owner) ?? owner?.Screens?.Primary;
                if (screen is { Scaling: > 0 })
                {
                    const double floor = 7.5 * 16;
                    return Math.Max(floor, screen.WorkingArea.Height / screen.Scaling * 0.5);
                }
            }
            catch (Exception ex) { Log.Debug("[choice] 화면 정보 없음 — 본문 높이 폴백 420 code={Code}", ex.GetType().Name); }
            return 420;
        }

        private static TextBlock MakeText(string text, FontWeight weight, FontFamily? family, IBrush foreground) => new Lanrera.Avalonia.Controls.KoreanTextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = weight,
            FontFamily = family ?? FontFamily.Default,
            LineHeight = 16,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap
        };

        /// <summary>
        /// Measures with unbounded height at the given width and divides by the line height,
        /// rounding to even, with a minimum of 1. Example: a height of 40 gives 2.5 and rounds to
        /// 2; 48 gives 3; null gives 0.
        /// </summary>
        private static int LineCount(TextBlock? block, double width)
        {
            if (block == null) return 0;
            block.Measure(new Size(width, double.PositiveInfinity));
            return Math.Max(1, (int)Math.Round(block.DesiredSize.Height / 16));
        }

        /// <summary>
        /// Lays the label out at size 13 in the sheet font, passes the width including trailing
        /// spaces to AlertLayout.NativeLabelWidth, and falls back to a fixed 83 if layout fails.
        /// </summary>
        private static double MeasureLabel(string label, FontFamily? family)
        {
            try
            {
                using var layout = new global::Avalonia.Media.TextFormatting.TextLayout(
                    label ?? string.Empty,
                    new Typeface(family ?? FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                    13, Brushes.Black,
                    maxWidth: double.PositiveInfinity, maxHeight: double.PositiveInfinity);
                return AlertLayout.NativeLabelWidth(layout.WidthIncludingTrailingWhitespace, label);
            }
            catch (Exception ex)
            {
                Log.Debug("[choice] 단추 글 폭 재기 실패 — 세로 배치로 code={Code}", ex.GetType().Name);
                return 83;
            }
        }

        /// <summary>
        /// Any role not listed maps to Normal.
        /// </summary>
        private static PromptRole ToPromptRole(LanreraChoiceRole role) => role switch
        {
            LanreraChoiceRole.Prominent => PromptRole.Prominent,
            LanreraChoiceRole.Cancel => PromptRole.Cancel,
            LanreraChoiceRole.Destructive => PromptRole.Destructive,
            _ => PromptRole.Normal
        };

        /// <summary>역할에 맞는 스타일 클래스와 키 포커스 고리를 단 단추.</summary>
        private static Button MakeButton(LanreraChoiceOption option, AlertButtonFill fill)
        {
            // Every fill gets the "large" class; the default fill is prominent, and the
            // destructive fill adds an extra class on top of the bordered style.
            var button = new Button
            {
                Content = option.Label,
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            switch (fill)
            {
                case AlertButtonFill.Default: button.Classes.Add("macProminent"); button.Classes.Add("large"); break;
                case AlertButtonFill.Destructive: button.Classes.Add("macBordered"); button.Classes.Add("large"); button.Classes.Add("alertDestructive"); break;
                default: button.Classes.Add("macBordered"); button.Classes.Add("large"); break;
            }
            button.FocusAdorner = new global::Avalonia.Controls.Templates.FuncTemplate<Control>(() =>
            {
                var ring = new Border
                {
                    BorderThickness = new Thickness(FocusRingThickness),
                    BorderBrush = Brush("LanreraAccentBrush", FallbackAccent),
                    Margin = new Thickness(-FocusRingThickness - FocusRingGap),
                    IsHitTestVisible = false,
                    Opacity = 0.5
                };
                // Disables adorner clipping so the outward ring is not cut off at the button edge.
                global::Avalonia.Controls.Primitives.AdornerLayer.SetIsClipEnabled(ring, false);
                ring.AttachedToVisualTree += (_, _) =>
                {
                    // Corner radii are computed on attach from the button's current bounds. Each
                    // corner is capped at half the height and then grown by gap plus thickness.
                    // Example: height 30 and radius 20 give min(20, 15) + 0 + 3 = 18.
                    var half = Math.Max(0, button.Bounds.Height / 2);
                    var r = button.CornerRadius;
                    ring.CornerRadius = new CornerRadius(Gap(r.TopLeft), Gap(r.TopRight), Gap(r.BottomRight), Gap(r.BottomLeft));
                    double Gap(double v) => (half > 0 ? Math.Min(v, half) : v) + FocusRingGap + FocusRingThickness;
                };
                return ring;
            });
            return button;
        }

        private static Bitmap? AppIcon()
        {
            if (_appIcon != null) return _appIcon;
            try
            {
                // Loaded from the app's avares assets; the cache is assigned only when the Bitmap
                // is built successfully.
                using var stream = global::Avalonia.Platform.AssetLoader.Open(new Uri(
                    "avares://Lanrera/Resources/Images/LanreraLogo256.png"), null);
                return _appIcon = new Bitmap(stream);
            }
            catch (Exception ex)
            {
                Log.Warning("[choice] 알림 아이콘을 읽지 못함 — 아이콘 없이 띄운다 code={Code}", ex.GetType().Name);
                return null;
            }
        }

        private static Window? ResolveOwner(Window? owner)
        {
            // Falls back to the active window when no owner is given.
            var o = owner ?? ActiveWindow();
            // 숨은 창을 오너로 두면 모달이 숨은 채 남는다 — 그때는 독립 창으로 띄운다.
            if (o == null || !o.IsVisible) return null;
            return o;
        }

        /// <summary>
        /// Only a classic desktop lifetime is searched. It returns the first active window,
        /// otherwise MainWindow, which may be null; other lifetimes give null.
        /// </summary>
        private static Window? ActiveWindow()
        {
            var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime
                as IClassicDesktopStyleApplicationLifetime;
            if (lifetime == null) return null;
            foreach (var w in lifetime.Windows)
                if (w.IsActive) return w;
            return lifetime.MainWindow;
        }

        /// <summary>
        /// Show is non-modal, so the task completes only through the Closed event.
        /// </summary>
        private static Task ShowStandaloneAsync(Window win)
        {
            var tcs = new TaskCompletionSource();
            win.Closed += (_, _) => tcs.TrySetResult();
            win.Show();
            return tcs.Task;
        }

        /// <summary>기본 단추: 요청한 것이 맞고 파괴적이 아니면 그것, 아니면 취소, 그다음 파괴적이 아닌 마지막 단추. -1은 기본 단추 없음.</summary>
        private static int ResolveDefaultIndex(IReadOnlyList<LanreraChoiceOption> options, int? requested)
        {
            // Example: [Delete (Destructive), Cancel] with request 0 gives 1. [OK] with no request
            // gives 0 through the last-non-destructive scan. All-destructive options with no
            // Cancel give -1.
            int index = requested is >= 0 && requested.Value < options.Count ? requested.Value : NoChoice;
            if (index < 0 || options[index].Role == LanreraChoiceRole.Destructive)
            {
                index = -1;
                for (var i = 0; i < options.Count; i++)
                    if (options[i].Role == LanreraChoiceRole.Cancel) { index = i; break; }
            }
            if (index < 0)
            {
                for (var i = options.Count - 1; i >= 0; i--)
                    if (options[i].Role != LanreraChoiceRole.Destructive) { index = i; break; }
            }
            return index;
        }

        /// <summary>
        /// 앱의 테마 리소스 조회. 없거나 실패하면 null.
        /// </summary>
        private static object? Res(string key)
        {
            var app = global::Avalonia.Application.Current;
            if (app == null) return null;
            try
            {
                // The lookup uses the application's current theme variant.
                return app.TryGetResource(key, app.ActualThemeVariant, out var v) ? v : null;
            }
            catch (Exception ex)
            {
                Log.Debug("[choice] 테마 리소스 조회 실패 — 폴백 값 key={Key} code={Code}", key, ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// A brush resource is used as it is, a Color resource is wrapped in a SolidColorBrush, and
        /// anything else falls back; the lookup runs twice when the first result is not a brush.
        /// </summary>
        private static IBrush Brush(string key, Color fallback)
            => (Res(key) is IBrush b) ? b : (Res(key) is Color c ? new SolidColorBrush(c) : new SolidColorBrush(fallback));

        /// <summary>
        /// Mutable state shared by ComposeSheet, the key handlers, the click handlers and the read
        /// and CloseHost code.
        /// </summary>
        private sealed class AlertSheet
        {
            public Border Sheet = null!;
            public Border Rim = null!;
            public AlertPlan Plan;
            public ScrollViewer? InfoScroll;
            public double FixedHeight;
            public Button? FocusTarget;
            public TextBox? InputBox;
            public bool SelectAllOnFocus;
            public CheckBox? SuppressBox;
            /// <summary>
            /// Buttons in plan order, used only by the arrow-key handler.
            /// </summary>
            public readonly List<Button> VisualOrder = new();
            /// <summary>
            /// Starts at NoChoice, so a window closed by anything other than a button reports -1.
            /// </summary>
            public int Result = NoChoice;
        }
    }
}
