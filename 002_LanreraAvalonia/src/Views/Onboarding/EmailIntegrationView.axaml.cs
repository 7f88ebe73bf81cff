/*
 * Shows an integration step whose Next button opens a popup. The popup's Next event advances the
 * flow, and dismissing the popup only hides it. The page captured at construction decides whether
 * advancing returns to page 4 or notifies the integration and moves to page 3.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Onboarding;
using Serilog;

namespace Lanrera.Avalonia.Views.Onboarding;

public partial class EmailIntegrationView : UserControl
{
    /// <summary>
    /// This is read once at construction, so later changes to CurrentPage don't affect ProceedNext.
    /// </summary>
    private readonly int _entryPage = OnboardingFlow.CurrentPage;
    /// <summary>
    /// Stops the popup handlers from being subscribed twice on a second attach.
    /// </summary>
    private bool _started;

    public EmailIntegrationView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => OnAttached();
    }

    private void OnAttached()
    {
        if (_started)
            return;
        _started = true;

        TitleText.Text = AppCopy.L("onboard.step1Integrate");
        DescText.Text = AppCopy.L("onboard.step1Desc");
        NextBtn.ButtonText = AppCopy.L("common.next");
        Popup.Next += OnPopupNext;
        Popup.Dismissed += OnPopupDismissed;
    }

    private void OnNextClick(object? sender, RoutedEventArgs e)
    {
        Popup.Reset();
        PopupHost.IsVisible = true;
    }

    private void OnPopupNext(object? sender, EventArgs e) => ProceedNext();

    private void OnPopupDismissed(object? sender, EventArgs e) => PopupHost.IsVisible = false;

    private void ProceedNext()
    {
        if (_entryPage >= 5)
        {
            OnboardingFlow.CurrentPage = 4;
            return;
        }

        try
        {
            OnboardingFlow.NotifyIntegratedAccount();
        }
        catch (Exception ex)
        {
            // A failed notification is only logged, and the flow still moves to page 3.
            Log.Warning(ex, "AuthFlow Notify(DidIntegrateAccount) failed");
        }

        OnboardingFlow.CurrentPage = 3;
    }
}
