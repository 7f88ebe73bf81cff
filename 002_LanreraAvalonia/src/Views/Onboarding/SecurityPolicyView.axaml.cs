/*
 * Runs the onboarding policy screen. It fills its labels from localized copy and from
 * OnboardingFlow, restores saved choices, and keeps the optional AI consents dependent on each
 * other. Continue stays enabled only while the retention and age checkboxes allow it. On Continue
 * the screen saves every choice and either finishes onboarding or picks the next page. The shared
 * _syncingConsent flag stops the cascade handler from reacting to checkbox changes the code makes
 * itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Onboarding;
using System;

namespace Lanrera.Avalonia.Views.Onboarding
{
    public partial class SecurityPolicyView : UserControl
    {
        /// <summary>
        /// Setup runs only once, so attaching to the visual tree again does not overwrite what the
        /// user has already changed.
        /// </summary>
        private bool _started;
        /// <summary>
        /// This is true while code sets the optional consent boxes, so OnConsentChanged ignores the
        /// events those changes raise.
        /// </summary>
        private bool _syncingConsent;

        public SecurityPolicyView()
        {
            InitializeComponent();
            AttachedToVisualTree += (_, _) => OnAttached();
        }

        private void OnAttached()
        {
            if (_started) return;
            _started = true;

            RestoreConsent();
            PrivacyDescText.Text = AppCopy.L("onboard.privacyDesc");
            PrivacyNoticeLeadText.Text = AppCopy.L("onboard.privacyNoticeLead");
            PrivacyLink.Content = AppCopy.L("onboard.privacyPolicy");
            TelemetryLabel.Text = AppCopy.L("onboard.telemetryConsent");
            TelemetrySubLabel.Text = AppCopy.L("onboard.telemetryConsentDesc");
            ContinueBtn.ButtonText = AppCopy.L("onboard.continue");

            ConsentHeader.Text = OnboardingFlow.ConsentHeaderText;
            ConsentNote.Text = OnboardingFlow.ConsentNoteText;

            (AiMailLabel.Text, AiMailSubLabel.Text) = OnboardingFlow.AiMailConsentCopy;
            (OrgSuggestLabel.Text, OrgSuggestSubLabel.Text) = OnboardingFlow.OrgSuggestConsentCopy;
            (WritingStyleLabel.Text, WritingStyleSubLabel.Text) = OnboardingFlow.WritingStyleConsentCopy;

            // These saved values are read here but applied at the end of the method, under the
            // sync flag.
            var (ai, orgSuggest, writingStyle) = OnboardingFlow.ConsentsGranted;

            (RetentionLabel.Text, RetentionSubLabel.Text) = OnboardingFlow.RetentionConsentCopy;
            (Age14Label.Text, Age14SubLabel.Text) = OnboardingFlow.Age14ConsentCopy;
            var (retentionChecked, age14Checked) = OnboardingFlow.RequiredConsentsGranted;
            RetentionCheck.IsChecked = retentionChecked;
            Age14Check.IsChecked = age14Checked;
            // This runs after the required boxes are restored, so Continue matches the saved
            // state.
            UpdateContinueEnabled();

            // With the flag raised, the saved combination is applied exactly as stored. For
            // example, org suggestion true with AI mail false is not changed by the cascade.
            _syncingConsent = true;
            AiMailCheck.IsChecked = ai;
            OrgSuggestCheck.IsChecked = orgSuggest;
            WritingStyleCheck.IsChecked = writingStyle;
            _syncingConsent = false;
        }

        private void OnRequiredChanged(object? sender, RoutedEventArgs e)
        {
            UpdateContinueEnabled();
        }

        private void UpdateContinueEnabled()
        {
            // A null (indeterminate) state counts as unchecked.
            ContinueBtn.IsEnabled = OnboardingFlow.CanContinue(
                RetentionCheck.IsChecked ?? false,
                Age14Check.IsChecked ?? false);
        }

        /// <summary>
        /// Checking org suggestion or writing style turns AI mail on, and clearing AI mail clears
        /// both. Example: AI mail is off and the user checks writing style, so AI mail becomes
        /// true. The event that AI change raises is ignored, so writing style stays checked.
        /// </summary>
        private void OnConsentChanged(object? sender, RoutedEventArgs e)
        {
            if (_syncingConsent) return;

            _syncingConsent = true;
            try
            {
                if (sender == OrgSuggestCheck || sender == WritingStyleCheck)
                    if (sender is CheckBox { IsChecked: true })
                        AiMailCheck.IsChecked = true;

                if (sender == AiMailCheck && AiMailCheck.IsChecked != true)
                {
                    OrgSuggestCheck.IsChecked = false;
                    WritingStyleCheck.IsChecked = false;
                }
            }
            finally
            {
                // The flag is cleared in finally, so an exception cannot leave it stuck and turn
                // the cascade off for good.
                _syncingConsent = false;
            }
        }

        private void RestoreConsent()
        {
            var telemetry = OnboardingFlow.ReadTelemetryConsentForScreen();
            // A null result means no stored choice, so the checkbox keeps its initial state.
            if (telemetry is { } t)
                TelemetryCheck.IsChecked = t;
        }

        private void OnTelemetryChanged(object? sender, RoutedEventArgs e)
        {
            // Each toggle is saved at once with its source tag. Continue saves the choice again
            // under a different tag.
            OnboardingFlow.SetTelemetryConsent(
                TelemetryCheck.IsChecked == true,
                "onboarding_toggle");
        }

        private async void OnContinueClick(object? sender, RoutedEventArgs e)
        {
            var retention = RetentionCheck.IsChecked ?? false;
            var age14 = Age14Check.IsChecked ?? false;

            // If the required consents do not pass, the screen stays as it is and nothing below
            // runs.
            if (!await OnboardingFlow.PassRequiredConsentsAsync(retention, age14))
                return;

            OnboardingFlow.SetTelemetryConsent(
                TelemetryCheck.IsChecked == true,
                "onboarding_continue");

            bool ai = AiMailCheck.IsChecked == true;
            bool orgSuggest = OrgSuggestCheck.IsChecked == true;
            bool writingStyle = WritingStyleCheck.IsChecked == true;

            await OnboardingFlow.SaveConsentsAsync(ai, orgSuggest, writingStyle);
            OnboardingFlow.NotifyPolicyAccepted();

            // When all header sync is done, onboarding completes. Otherwise a first device goes to
            // page 4, and any other device goes to page 5 only if it needs email integration, else
            // to page 4.
            var headersDone = await OnboardingFlow.AllHeaderSyncCompletedAsync();
            if (headersDone)
            {
                OnboardingFlow.NotifyInitialSyncCompleted();
                OnboardingFlow.MarkCompleted();
            }
            else
            {
                if (OnboardingFlow.IsFirstDevice)
                    OnboardingFlow.CurrentPage = 4;
                else
                    OnboardingFlow.CurrentPage = OnboardingFlow.NeedsEmailIntegration
                        ? 5
                        : 4;
            }
        }
    }
}
