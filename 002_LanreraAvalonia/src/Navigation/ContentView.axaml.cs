/*
 * Hosts the app's root-level overlays above a screen layer, driven by the AppStateViewModel taken
 * from App.Services. The constructor subscribes to the view model's PropertyChanged and
 * ComposeOpenRequested events. Property changes mount or clear the integration pop-up and
 * account-sync overlays, close the compose overlay, and show root alerts or blocking modals as
 * dialogs one at a time. Opening compose lazily creates a single ComposeView, reuses it for later
 * sessions, and dims the screen layer. The re-login banner is suppressed while the screen layer is
 * dimmed or either pop-up overlay is visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Lanrera.Avalonia.Theme.Customization;
using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Lanrera.Avalonia.Views.Common;
using Lanrera.Avalonia.Views.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Avalonia.Views.MainUI.Components;
using Lanrera.Avalonia.Views.MainUI.Compose;
using Lanrera.Avalonia.Views.Onboarding;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Windows.Views.Onboarding;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using System.ComponentModel;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Navigation;

public partial class ContentView : UserControl
{
    // 不透明度 / 縮放過場用的 ease-out / ease-in 曲線。
    private static readonly Easing SwiftEaseOut = new SplineEasing(new KeySpline(0, 0, 0.58, 1));
    /// <summary>
    /// Used for the 0.25 s fade-out when account sync completes; SwiftEaseOut drives the entrance
    /// animations.
    /// </summary>
    private static readonly Easing SwiftEaseIn = new SplineEasing(new KeySpline(0.42, 0, 1, 1));
    /// <summary>
    /// Stays null when the service lookup fails, and the constructor then skips all wiring.
    /// </summary>
    private readonly AppStateViewModel? _state;
    private ComposeView? _compose;
    /// <summary>
    /// Kept so UpdateBannerSuppression can combine the compose state with the two pop-up flags.
    /// </summary>
    private bool _screenLayerDimmed;
    // 目前正在呈現的根層警示/阻斷模態 id。InformAsync 為 modal — 顯示期間再收到通知時以此防止重入。
    private Guid? _shownRootAlertId;
    /// <summary>
    /// Plays the same re-entrancy role for blocking modals that _shownRootAlertId plays for root
    /// alerts.
    /// </summary>
    private Guid? _shownModalId;

    public ContentView()
    {
        InitializeComponent();

        // Yields null when App.Services is null or the service is missing or of another type.
        _state = App.Services?.GetService(typeof(AppStateViewModel)) as AppStateViewModel;
        if (_state == null)
        {
            Log.Warning("[ContentView] AppStateViewModel 해석 실패 — DI 호스트 없음. 오버레이 배선을 건너뛴다");
            // Returning here leaves DataContext unset, subscribes to nothing and skips
            // WireLocalization, so no strings are applied either.
            return;
        }

        DataContext = _state;
        _state.PropertyChanged += OnStatePropertyChanged;
        _state.ComposeOpenRequested += OnComposeOpenRequested;

        // i18n: 主題建議橫幅 + 編撰預備層「App 正在準備…」字串依目前語言套用, 語言切換時重新套用。
        // `LanguageChanged` 訂閱不退訂。
        WireLocalization();
    }

    private void WireLocalization()
    {
        ApplyComposePreparingString();
        ApplyBannerStrings();
        // The handler goes through UiThread.RunOrPost before it touches any controls.
        AppCopy.LanguageChanged += (_, _) => UiThread.RunOrPost(() =>
        {
            ApplyBannerStrings();
            ApplyComposePreparingString();
        });
    }

    private void ApplyBannerStrings()
    {
        ThemeSuggestionBannerHost.SetLocalizedStrings(
            AppCopy.L("theme.suggestion.accept"),
            AppCopy.L("theme.suggestion.day"),
            AppCopy.L("theme.suggestion.night"),
            AppCopy.L("theme.suggestion.system"));
    }

    private void ApplyComposePreparingString()
    {
        ComposePreparingLabel.Text = AppCopy.L("app.preparing");
    }

    // ViewModel → 根層覆蓋層對應
    private void OnStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_state == null) return;

        // Property names not listed here are ignored.
        switch (e.PropertyName)
        {
            case nameof(AppStateViewModel.IsComposeVisible):
                // 開啟由 ComposeOpenRequested 處理; 此處只負責收起。
                if (!_state.IsComposeVisible)
                    HideComposeOverlay();
                return;

            case nameof(AppStateViewModel.IsIntegrationPopUpVisible):
                if (_state.IsIntegrationPopUpVisible)
                    MountIntegrationPopUp();
                else
                    IntegrationPopUpOverlay.Children.Clear();
                // Recomputed after every mount or clear, so the banner follows the overlay's
                // current state.
                UpdateBannerSuppression();
                return;

            case nameof(AppStateViewModel.IsAdditionalAccountSyncVisible):
                if (_state.IsAdditionalAccountSyncVisible)
                    MountAdditionalAccountSync();
                else
                    AdditionalAccountSyncOverlay.Children.Clear();
                UpdateBannerSuppression();
                return;

            case nameof(AppStateViewModel.BlockingModal):
                // Fire-and-forget; a notification that arrives while a modal is open exits at once
                // because of _shownModalId.
                _ = ShowBlockingModalAsync();
                return;

            case nameof(AppStateViewModel.RootAlert):
                _ = ShowRootAlertAsync();
                return;
        }
    }

    private async Task ShowRootAlertAsync()
    {
        // 已有 alert 正在呈現 → 本次觸發直接略過; 目前這段 await 解除後由迴圈底部的重新判定再補顯示。
        while (_state?.RootAlert is { } showing && _shownRootAlertId is null)
        {
            // Worked case: alerts A and B are queued. A is shown and acknowledged, RootAlert
            // becomes B, and the loop shows B without needing a new notification. If RootAlert is
            // still A after acknowledging it, the loop breaks.
            _shownRootAlertId = showing.Id;
            try
            {
                await LanreraChoiceDialog.InformAsync(
                    TopLevel.GetTopLevel(this) as Window,
                    showing.Title,
                    showing.Message,
                    showing.ButtonLabel);
            }
            finally
            {
                // Clearing in finally means a dialog that throws still unblocks later alerts.
                _shownRootAlertId = null;
            }

            // 只確認剛剛顯示的那一筆。
            _state?.AcknowledgeRootAlertCommand.Execute(showing.Id);

            // 最前面仍是同一筆 (確認未生效) → 結束, 避免重複顯示;
            // 若最前面已換成另一筆, 迴圈繼續顯示它。
            if (_state?.RootAlert?.Id == showing.Id) break;
        }
    }

    private async Task ShowBlockingModalAsync()
    {
        // Follows the same single-dialog loop as ShowRootAlertAsync; a null Title is shown as an
        // empty string.
        while (_state?.BlockingModal is { } modal && _shownModalId is null)
        {
            _shownModalId = modal.Id;
            try
            {
                await LanreraChoiceDialog.InformAsync(
                    TopLevel.GetTopLevel(this) as Window,
                    modal.Title ?? string.Empty,
                    modal.Message,
                    modal.CloseLabel);
            }
            finally
            {
                _shownModalId = null;
            }

            // Dismisses only the modal just shown; if it is still at the front afterwards, the
            // loop stops rather than showing it again.
            _state?.DismissModalCommand.Execute(modal.Id);
            if (_state?.BlockingModal?.Id == modal.Id) break;
        }
    }

    private void OnComposeOpenRequested(object? sender, ComposeRequested request)
    {
        // Created only once; later requests reuse the same view and its event handlers through
        // BeginSession.
        if (_compose is null)
        {
            _compose = new ComposeView();
            _compose.CloseRequested += (_, _) => _state?.ReturnFromCompose();
            // Hides the preparing overlay once the editor reports it is ready.
            _compose.EditorReady += (_, _) => ComposePreparingOverlay.IsVisible = false;
            // Index 0 places the compose view first among the host's children, so children added
            // later render above it.
            ComposeOverlayHost.Children.Insert(0, _compose);
        }

        _compose.BeginSession(request);
        ComposeOverlayHost.IsVisible = true;
        ComposeOverlayHost.IsHitTestVisible = true;
        SetScreenLayerDimmed(true);
    }

    private void HideComposeOverlay()
    {
        // Hiding keeps _compose alive so the next open reuses it.
        ComposeOverlayHost.IsVisible = false;
        ComposeOverlayHost.IsHitTestVisible = false;
        SetScreenLayerDimmed(false);
    }

    /// <summary>
    /// 編撰覆蓋層開啟時隱藏並停用底層畫面, 關閉時還原。
    /// </summary>
    private void SetScreenLayerDimmed(bool dimmed)
    {
        _screenLayerDimmed = dimmed;
        // The screen layer stays in the visual tree and keeps its layout; it only becomes
        // invisible and stops taking input.
        ScreenLayer.Opacity = dimmed ? 0 : 1;
        ScreenLayer.IsHitTestVisible = !dimmed;
        UpdateBannerSuppression();
    }

    // 任一全螢幕覆蓋層顯示時抑制重新登入橫幅。
    private void UpdateBannerSuppression() =>
        ReauthBannerHost.SetSuppressed(_screenLayerDimmed || _state?.IsIntegrationPopUpVisible == true || _state?.IsAdditionalAccountSyncVisible == true);

    // 整合彈窗: 置中掛在根層覆蓋層上; 蒙層為半透明黑。
    private void MountIntegrationPopUp()
    {
        // Clearing first means a repeated true notification never stacks two pop-ups.
        IntegrationPopUpOverlay.Children.Clear();
        var popUp = new IntegrationPopUp
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Dismissed and Next both close the pop-up through the same state call.
        popUp.Dismissed += (_, _) => _state?.DismissIntegrationPopUp();
        popUp.Next += (_, _) => _state?.DismissIntegrationPopUp();
        IntegrationPopUpOverlay.Children.Add(popUp);
    }

    // 補連帳號同步畫面: 鋪滿根層覆蓋層; 背景用 LanreraBackgroundBrush。
    private void MountAdditionalAccountSync()
    {
        // Cleared first for the same reason as the integration pop-up.
        AdditionalAccountSyncOverlay.Children.Clear();
        var sync = new AdditionalAccountSyncView
        {
            TargetEmail = _state?.AdditionalAccountSyncTargetEmail ?? string.Empty,
            RenderTransformOrigin = RelativePoint.Center,
            RenderTransform = TransformOperations.Parse("scale(0.98)"),
        };

        // 進場: 覆蓋層淡入 (0.4 s SwiftEaseOut) 並由 0.98 縮放至 1;
        // 完成時覆蓋層淡出 (0.25 s SwiftEaseIn) 後關閉。
        sync.Completed += async (_, _) =>
        {
            // The transition is swapped before Opacity is set, so this fade uses 0.25 s ease-in
            // instead of the 0.4 s entrance curve.
            AdditionalAccountSyncOverlay.Transitions = [OverlayFade(0.25, SwiftEaseIn)];
            AdditionalAccountSyncOverlay.Opacity = 0;
            // The 250 ms delay matches the 0.25 s fade, so dismissal, which clears the overlay
            // through a property change, happens only after the fade ends.
            await Task.Delay(250);
            _state?.DismissAdditionalAccountSync();
        };

        sync.Transitions = [new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromSeconds(0.4), Easing = SwiftEaseOut }];
        // With transitions removed, Opacity snaps to 0 instead of animating from its previous
        // value.
        AdditionalAccountSyncOverlay.Transitions = null;
        AdditionalAccountSyncOverlay.Opacity = 0;
        AdditionalAccountSyncOverlay.Children.Add(sync);
        // Installed after the snap to 0, so only the later change to 1 is animated.
        AdditionalAccountSyncOverlay.Transitions = [OverlayFade(0.4, SwiftEaseOut)];
        // Posting at Loaded priority applies opacity 1 and scale(1) only after the new child is
        // loaded, so both transitions run from 0 and 0.98.
        Dispatcher.UIThread.Post(() =>
        {
            AdditionalAccountSyncOverlay.Opacity = 1;
            sync.RenderTransform = TransformOperations.Parse("scale(1)");
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Builds an opacity transition; for example, OverlayFade(0.4, SwiftEaseOut) gives a 0.4 s
    /// ease-out fade.
    /// </summary>
    private static DoubleTransition OverlayFade(double seconds, Easing easing) =>
        new() { Property = OpacityProperty, Duration = TimeSpan.FromSeconds(seconds), Easing = easing };
}
