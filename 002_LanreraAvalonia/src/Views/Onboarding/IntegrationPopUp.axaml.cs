/*
 * Shows the onboarding step where the user links email accounts: it loads the linked accounts,
 * draws them as rows, and offers Google and Microsoft sign-in plus a custom-email wizard, with a
 * limit of five accounts. Each time the view is attached it subscribes again to the
 * account-changed signal, which reloads the list on the UI thread. Detaching disposes that
 * subscription and closes any open wizard sheet. The _rows list is the shared state: loading
 * replaces it only when its emails differ, removal edits it before unlinking, and the add buttons
 * check its count. The custom wizard opens as one resizable overlay sheet whose Closed handler
 * finishes the link and reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Windows;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Onboarding;
using Lanrera.Windows.Views.Settings;
using Serilog;

namespace Lanrera.Avalonia.Views.Onboarding;

/// <summary>
/// 온보딩 — 이메일 연동.
/// - 이미 연결된 계정 목록을 여기 표시 (진입 시 조회).
/// - 추가: Google / Microsoft (OAuth)·기타(사용자 지정 이메일).
/// - 최대 5개. 첫 행은 제거 버튼 없이 '연동됨'으로 표시.
/// </summary>
public partial class IntegrationPopUp : UserControl
{
    /// <summary>
    /// Raised by the done button just before Next, so the container sees the dismissal first.
    /// </summary>
    public event EventHandler? Dismissed;
    /// <summary>"완료" — 컨테이너가 다음 단계(이메일 연동 완료)로 넘긴다.</summary>
    public event EventHandler? Next;

    /// <summary>
    /// Account-changed subscription; replaced on every attach and disposed on detach, so at most
    /// one is live.
    /// </summary>
    private IDisposable? _linkSub;
    /// <summary>
    /// Set on the first attach so localized texts are assigned once, while later attaches still
    /// refresh the list and subscription.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Blocks a second OAuth start while one is awaiting; cleared in TryLinkAsync's finally block
    /// even if the call throws.
    /// </summary>
    private bool _oauthPending;
    /// <summary>
    /// Rows are compared only by Email in RowsEqual; Provider only picks the icon.
    /// </summary>
    private readonly record struct UserEntityRow(string Email, string Provider);
    /// <summary>
    /// Index 0 is the primary row shown without a remove button; Count drives the five-account
    /// limit.
    /// </summary>
    private List<UserEntityRow> _rows = new();

    /// <summary>기타 이메일 설치 마법사 시트 크기.</summary>
    private const double WizardSheetWidth = 720;
    /// <summary>
    /// Starting height; the width and height above are also the fallback bounds when no top level
    /// is found.
    /// </summary>
    private const double WizardSheetHeight = 660;
    /// <summary>
    /// Lower bounds for the grip resize; ResizeWizardSheet never shrinks the sheet below these.
    /// </summary>
    private const double WizardSheetMinWidth = 680;
    private const double WizardSheetMinHeight = 560;
    /// <summary>
    /// Side length of the square transparent Thumb in the sheet's bottom-right corner.
    /// </summary>
    private const double WizardSheetGrip = 18;
    /// <summary>
    /// Shared by the shadow Border and the clipping Border so their corners line up.
    /// </summary>
    private const double WizardSheetRadius = 26;
    /// <summary>
    /// Passed as scrimColor to WindowOverlayHost.Present.
    /// </summary>
    private const uint WizardSheetScrim = 0u;
    /// <summary>유일한 열린 마법사 시트의 호스트(중복 연결 방지).</summary>
    private WindowOverlayHost? _wizardSheet;

    /// <summary>
    /// Parsed once and shared by every sheet this control opens.
    /// </summary>
    private static readonly BoxShadows WizardSheetShadow =
        BoxShadows.Parse("0 7 39 0 #42000000, 0 0 0 0.5 #0D000000");

    /// <summary>
    /// 그랩 리사이즈 — 변위의 두 배를 더해 최소 크기와 창 크기 사이로 클램프한다.
    /// </summary>
    internal static (double w, double h) ResizeWizardSheet(
        double w, double h, double dx, double dy, double maxW, double maxH)
        => (Math.Clamp(w + dx * 2, WizardSheetMinWidth, Math.Max(WizardSheetMinWidth, maxW)),
            Math.Clamp(h + dy * 2, WizardSheetMinHeight, Math.Max(WizardSheetMinHeight, maxH)));

    /// <summary>
    /// 사용자 지정 이메일 마법사를 이 창 안의 오버레이 시트로 띄운다 —
    /// 하나만 열리도록 기존 시트는 먼저 닫는다.
    /// </summary>
    private void ShowWizardSheet(CustomEmailWizardViewModel wizVm)
    {
        // Closes any earlier sheet right away before the new one is built.
        _wizardSheet?.CloseNow();
        // Declared before the callbacks so they close whichever host Present returns; until then a
        // call does nothing.
        WindowOverlayHost? host = null;
        wizVm.OnFinished = () => host?.Close();
        wizVm.OnCancel = () => host?.Close();

        var view = new CustomEmailWizardView { DataContext = wizVm };
        var sheetBg = this.TryFindResource("LanreraCardBackground", ActualThemeVariant, out var sbObj)
                      && sbObj is global::Avalonia.Media.Color sc
            ? new global::Avalonia.Media.SolidColorBrush(sc) : (IBrush)Brushes.White;

        // 바깥 Border는 그림자, 안쪽 Border는 모서리 클립 — 그 위에 리사이즈 그립을 겹친다.
        var sheet = new Border
        {
            Width = WizardSheetWidth,
            Height = WizardSheetHeight,
            CornerRadius = new CornerRadius(WizardSheetRadius),
            BoxShadow = WizardSheetShadow,
            Background = sheetBg,
            ClipToBounds = false,
            Child = new Border
            {
                CornerRadius = new CornerRadius(WizardSheetRadius),
                ClipToBounds = true,
                Child = view
            }
        };
        // The inner Border is detached here because it must have no parent before it is added to
        // the Panel with the grip.
        var card = (Control)sheet.Child!;
        sheet.Child = null;

        // The template gives the grip a transparent hit area, so it takes drags without drawing
        // anything.
        var grip = new Thumb
        {
            Width = WizardSheetGrip,
            Height = WizardSheetGrip,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            Template = new FuncControlTemplate<Thumb>(
                (_, _) => new Border { Background = Brushes.Transparent })
        };
        // e.Vector is the drag since the drag began, and sheet.Width/Height are read again on each
        // event.
        grip.DragDelta += (_, e) =>
        {
            // With no top level the maximum falls back to the default size, so the sheet can only
            // shrink toward the minimum.
            var bounds = TopLevel.GetTopLevel(this)?.Bounds.Size
                         ?? new Size(WizardSheetWidth, WizardSheetHeight);
            (sheet.Width, sheet.Height) = ResizeWizardSheet(
                sheet.Width, sheet.Height, e.Vector.X, e.Vector.Y, bounds.Width, bounds.Height);
        };

        // The Panel stacks the grip over the clipped card inside the shadow Border; the grip's
        // alignment places it in the corner.
        sheet.Child = new Panel { Children = { card, grip } };

        // 한글 조합 중 Esc는 조합 취소로만 쓰이게 — 시트까지 전달되지 않도록 막는다.
        sheet.KeyDown += (_, e) =>
        {
            // An Esc with no composition is left unhandled and keeps bubbling as usual.
            if (e.Key == Key.Escape && IsComposing(e.Source))
            {
                e.Handled = true;
            }
        };

        // Carries this view's current theme variant into the overlay content.
        var themeScope = new ThemeVariantScope
        {
            RequestedThemeVariant = ActualThemeVariant,
            Child = sheet
        };
        host = WindowOverlayHost.Present(this, themeScope, scrimColor: WizardSheetScrim);
        // Present returned null, so nothing is shown; clearing the callbacks stops the wizard from
        // referencing this failed attempt.
        if (host is null)
        {
            Log.Warning("[연동 팝업] 마법사 시트를 띄우지 못함 reason=no_top_level");
            wizVm.OnFinished = null;
            wizVm.OnCancel = null;
            return;
        }

        // Kept so a later ShowWizardSheet or a detach can close this sheet.
        _wizardSheet = host;
        host.Closed += (_, _) =>
        {
            // Cleared only if the field still points at this host, so closing an older sheet never
            // forgets a newer one.
            if (ReferenceEquals(_wizardSheet, host)) _wizardSheet = null;
            // 시트가 닫히면 마법사의 남은 작업을 정리하고 연동 결과를 반영한 뒤 목록을 다시 불러온다.
            wizVm.AbandonPendingWork();
            OnboardingFlow.CompleteCustomLink(wizVm);
            _ = LoadLinkedEmailsAsync();   // 연동 목록 다시 불러오기
        };
    }

    /// <summary>
    /// True only when the source is a TextBox whose first TextPresenter has non-empty preedit text,
    /// meaning an IME composition is in progress.
    /// </summary>
    private static bool IsComposing(object? source)
    {
        if (source is TextBox tb &&
            tb.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault() is { } tp)
        {
            return !string.IsNullOrEmpty(tp.PreeditText);
        }
        return false;
    }

    /// <summary>
    /// Setup on attach and cleanup on detach are wired here, so each reattach repeats OnAttached.
    /// </summary>
    public IntegrationPopUp()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => OnAttached();
        DetachedFromVisualTree += (_, _) =>
        {
            // Disposing the subscription stops account changes from reloading a detached view.
            _linkSub?.Dispose();
            _linkSub = null;
            _wizardSheet?.Close();
        };
    }

    /// <summary>
    /// Texts are set once; the list loads only while it is empty, and the subscription is renewed
    /// on every attach.
    /// </summary>
    private void OnAttached()
    {
        if (!_started)
        {
            _started = true;
            HeaderText.Text = AppCopy.L("onboard.integration");
            GoogleBtn.ButtonText = AppCopy.L("onboard.googleIntegration");
            MicrosoftBtn.ButtonText = AppCopy.L("onboard.microsoftIntegration");
            CustomBtn.ButtonText = AppCopy.L("onboard.customIntegration");
            DoneBtn.ButtonText = AppCopy.L("common.done");
            ErrorText.Text = AppCopy.L("onboard.maxAccounts");
            ErrorOkBtn.Content = AppCopy.L("common.ok");
        }

        // 아직 목록이 없으면 연결된 계정을 불러온다
        if (_rows.Count == 0) _ = LoadLinkedEmailsAsync();
        // Done on every attach, since detaching disposed the previous subscription.
        SubscribeLinkCompleted();
    }

    /// <summary>
    /// 계정 변경 신호를 다시 구독한다 — 뷰가 다시 붙을 때마다 새로 구독해
    /// 그 사이에 끝난 연동도 목록에 반영한다.
    /// </summary>
    private void SubscribeLinkCompleted()
    {
        // Disposing first keeps a single live subscription if this runs twice without a detach.
        _linkSub?.Dispose();
        // The callback is posted to the UI thread because the reload touches controls.
        _linkSub = AppSignals.OnAccountsChanged(() =>
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = LoadLinkedEmailsAsync()));
    }

    // ── 연결된 계정 목록 ──
    private async Task LoadLinkedEmailsAsync()
    {
        // The result is mapped to rows in the order LinkedAccountsAsync returns them.
        var loaded = (await OnboardingFlow.LinkedAccountsAsync())
            .Select(a => new UserEntityRow(a.Email, a.Provider)).ToList();
        // For example, if only a provider changed for the same emails in the same order, the list
        // is not redrawn.
        if (RowsEqual(_rows, loaded)) return;   // 불필요한 재생성 방지
        _rows = loaded;
        RenderRows();
        UpdateButtonState();
    }

    /// <summary>
    /// Zip pairs items by index, so the same emails in another order count as different.
    /// </summary>
    private static bool RowsEqual(List<UserEntityRow> a, List<UserEntityRow> b)
        => a.Count == b.Count && a.Zip(b, (x, y) => x.Email == y.Email).All(eq => eq);

    /// <summary>
    /// Rows are rebuilt from _rows each time; index 0 goes to PrimaryHost, the rest to OthersHost.
    /// </summary>
    private void RenderRows()
    {
        PrimaryHost.Children.Clear();
        OthersHost.Children.Clear();

        for (int i = 0; i < _rows.Count; i++)
        {
            // Only rows after the first get a remove button, so the first account cannot be
            // removed here.
            Border rowEl = BuildRow(_rows[i], removable: i > 0);
            if (i == 0) PrimaryHost.Children.Add(rowEl);
            else OthersHost.Children.Add(rowEl);

            // Each row starts at opacity 0; setting 1 in a later Background-priority pass lets its
            // opacity transition fade it in.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => rowEl.Opacity = 1,
                global::Avalonia.Threading.DispatcherPriority.Background);
        }

        // With one row only PrimaryHost shows; with none both hosts are hidden.
        PrimaryHost.IsVisible = _rows.Count > 0;
        OthersHost.IsVisible = _rows.Count > 1;
    }

    /// <summary>
    /// Builds a 360x50 row: provider icon, email trimmed with an ellipsis, then a remove button or
    /// a linked label.
    /// </summary>
    private Border BuildRow(UserEntityRow row, bool removable)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        Control icon = BuildProviderIcon(row.Provider);
        icon.Margin = new Thickness(32, 0, 0, 0);
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            Text = row.Email,
            FontSize = 16,
            Foreground = this.TryFindResource("LanreraSystemLabelBrush", ActualThemeVariant, out var obj)
                         && obj is IBrush b ? b : Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        Control trailing;
        if (removable)
        {
            // Tag holds the email, which OnRemoveRow reads to know which rows to drop.
            var removeBtn = new Button
            {
                Classes = { "macPlain" },
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,16,0),
                Tag = row.Email
            };

            var inner = new Border
            {
                Width = 31.5, Height = 31.5,
                CornerRadius = new CornerRadius(15.75),
                Background = new SolidColorBrush(Color.FromArgb(38, 255, 56, 60))
            };
            inner.Child = new SymbolIcon
            {
                Symbol = "xmark.circle.fill",
                PointSize = 16,
                FallbackSize = 19.5,
                Weight = Lanrera.Avalonia.Platform.SymbolWeight.Bold,
                Brush = new SolidColorBrush(Color.FromArgb(217, 255, 56, 60)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            removeBtn.Content = inner;
            removeBtn.Click += OnRemoveRow;
            trailing = removeBtn;
        }
        else
        {
            // The first row shows a linked label instead of a remove button.
            trailing = new TextBlock
            {
                Text = AppCopy.L("onboard.linked"),
                FontSize = 14,
                Foreground = this.TryFindResource("LanreraSystemSecondaryLabelBrush", ActualThemeVariant, out var obj2)
                             && obj2 is IBrush b2 ? b2 : Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
        }
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);

        // Removable rows get a lower background alpha (191) than the first row (217), so the first
        // row looks slightly more opaque.
        return new Border
        {
            Width = 360, Height = 50,
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(removable ? (byte)191 : (byte)217, 255, 255, 255)),
            // 옅은 구분선 테두리 — 테마 토큰이 있으면 그것을, 없으면 고정 값을 쓴다.
            BorderBrush = this.TryFindResource("LanreraBorderStrongBrush", ActualThemeVariant, out var obj3)
                          && obj3 is IBrush b3 ? b3
                : new SolidColorBrush(Color.FromArgb(97, 142, 142, 147)),
            BorderThickness = new Thickness(0.5),
            Child = grid,
            Opacity = 0,
            Transitions = new Transitions { new DoubleTransition
            {
                // A 250 ms eased opacity transition, started by the Opacity = 1 post in
                // RenderRows.
                Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(250),
                Easing = new SplineEasing(new KeySpline(0.42, 0, 0.58, 1))
            }}
        };
    }

    /// <summary>
    /// Provider match ignores case: "custom" gets a globe symbol, "microsoft" or "outlook" the
    /// Microsoft logo, and any other value the Google logo.
    /// </summary>
    private Control BuildProviderIcon(string provider)
    {
        if (provider.Equals("custom", StringComparison.OrdinalIgnoreCase))
        {
            var panel = new Panel { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center };
            var icon = new SymbolIcon
            {
                Symbol = "globe",
                PointSize = 19.68,
                FallbackSize = 20,
                Weight = Lanrera.Avalonia.Platform.SymbolWeight.Medium,
                Brush = this.TryFindResource("LanreraSystemSecondaryLabelBrush", ActualThemeVariant, out var obj)
                        && obj is IBrush b ? b : Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(icon);
            return panel;
        }

        bool isMicrosoft = provider.Equals("microsoft", StringComparison.OrdinalIgnoreCase)
                        || provider.Equals("outlook", StringComparison.OrdinalIgnoreCase);

        // If the logo resource is missing or not an IImage, the empty 24x24 Image still holds the
        // row layout.
        var imageContainer = new Image { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center };

        if (this.TryFindResource(isMicrosoft ? "MicrosoftLogo" : "GoogleGLogo", ActualThemeVariant, out var resObj))
        {
            if (resObj is IImage img)
            {
                imageContainer.Source = img;
            }
        }
        return imageContainer;
    }

    // ── 상태 ──
    private void UpdateButtonState()
    {
        // At five or more rows all three add buttons are disabled; TryLinkAsync and OnCustomClick
        // check the same limit.
        bool isFull = _rows.Count >= 5;
        GoogleBtn.IsDisabled = isFull;
        MicrosoftBtn.IsDisabled = isFull;
        CustomBtn.IsDisabled = isFull;
    }

    // ── 이벤트 핸들러 ──
    private async void OnGoogleClick(object? sender, RoutedEventArgs e)
        => await TryLinkAsync(LoginProvider.Google);

    private async void OnMicrosoftClick(object? sender, RoutedEventArgs e)
        => await TryLinkAsync(LoginProvider.Microsoft);

    /// <summary>
    /// Shows the max-accounts popup when full, ignores calls while a login is pending, and shows a
    /// banner only if the login could not start.
    /// </summary>
    private async Task TryLinkAsync(LoginProvider provider)
    {
        // The limit is checked before the pending flag, so a full list always shows the popup.
        if (_rows.Count >= 5) { ErrorPopup.IsVisible = true; return; }
        if (_oauthPending) return;
        _oauthPending = true;
        // Hides a banner from an earlier attempt before this one starts.
        ErrorBanner.IsVisible = false;
        try
        {
            // isSelectAccount: true → 항상 실제 로그인 화면으로.
            // 완료는 계정 변경 신호로 받아 LoadLinkedEmailsAsync가 목록을 갱신한다.
            var outcome = await OnboardingFlow.StartLoginDetailedAsync(provider, forEmailLinking: true,
                module: "IntegrationPopUp", screen: "Onboarding/Integration", reportFailure: true);
            // A missing message falls back to the generic sign-in failure text.
            if (!outcome.Started)
                ShowBanner(outcome.Message ?? AppCopy.L("onboard.signInFailed"));
        }
        finally { _oauthPending = false; }
    }

    /// <summary>
    /// Checks the five-account limit, then asks the flow to prepare a wizard; without one, only the
    /// notice is shown, if any.
    /// </summary>
    private async void OnCustomClick(object? sender, RoutedEventArgs e)
    {
        if (_rows.Count >= 5) { ErrorPopup.IsVisible = true; return; }

        // 기타(IMAP) = 사용자 지정 이메일 등록 마법사 — 이 팝업은 그대로 두고
        // 같은 창 안의 시트로 띄운다. 닫힘은 시트의 Closed 핸들러에서 처리한다.
        var start = await OnboardingFlow.PrepareCustomLinkAsync();
        if (start.Wizard is not { } wizVm)
        {
            if (start.Notice is { } notice) ShowBanner(notice);
            return;
        }
        ShowWizardSheet(wizVm);
    }

    /// <summary>
    /// Ignores senders that are not a Button with a string Tag.
    /// </summary>
    private async void OnRemoveRow(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string email }) return;
        // Every row with that email leaves the local list at once; the account is then unlinked.
        _rows.RemoveAll(r => r.Email == email);
        // The list is redrawn and buttons enabled again before the unlink call finishes.
        RenderRows();
        UpdateButtonState();
        await OnboardingFlow.UnlinkAsync(email);
    }

    // ── 팝업 ──
    private void ShowBanner(string message)
    {
        ErrorBannerText.Text = message;
        ErrorBanner.IsVisible = true;
    }

    /// <summary>
    /// Both dismiss handlers only hide their element and leave the row list as it is.
    /// </summary>
    private void OnDismissBanner(object sender, RoutedEventArgs e) => ErrorBanner.IsVisible = false;
    private void OnDismissError(object sender, RoutedEventArgs e) => ErrorPopup.IsVisible = false;

    /// <summary>
    /// 다시 띄울 때 남아 있던 오류 배너와 오류 팝업을 숨긴다.
    /// </summary>
    public void Reset()
    {
        // Clears only the error displays; the rows and any open wizard sheet stay as they are.
        ErrorBanner.IsVisible = false;
        ErrorPopup.IsVisible = false;
    }

    /// <summary>
    /// Both events are raised in this order every time; the rows are not checked first.
    /// </summary>
    private void OnDoneClick(object? sender, RoutedEventArgs e)
    {
        Dismissed?.Invoke(this, EventArgs.Empty);
        Next?.Invoke(this, EventArgs.Empty);
    }
}
