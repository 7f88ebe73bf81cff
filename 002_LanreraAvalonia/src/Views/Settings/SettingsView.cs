/*
 * Animates the settings page as its SettingsViewModel changes: category switches cross-fade the
 * bodies, glyphs, tips and hero texts; the add-account chooser overlay fades in and out; the
 * wizard host and the account list swap places; newly linked account rows slide into place.
 * View-model handlers are attached on a data-context change or on attaching to the visual tree,
 * detached on leaving it, and guarded by _subscribed. The category, chooser and wizard transitions
 * each carry a generation counter, so a completion callback from a superseded transition does
 * nothing. Completion is detected by polling elapsed time on animation frames, backed by a
 * DispatcherTimer. Fade and SetOpacityNow share a per-control token, so a deferred fade-in is
 * dropped once a newer opacity change claims that control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Settings
{
    /// <summary>
    /// Settings page: sidebar categories with cross-faded bodies and hero texts,
    /// the add-account chooser overlay, and the embedded email wizard that
    /// takes the place of the account list.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();

            // The previous model's handlers are removed first, then all three regions are resynced
            // without animation so no half-finished transition carries over to the new context.
            DataContextChanged += (_, _) =>
            {
                if (_vm != null)
                {
                    // Unsubscribe removes handlers from _vm, so it has to run before _vm is
                    // replaced.
                    Unsubscribe();
                    // A re-assigned identical context keeps its wizard; a new
                    // context means the page is being replaced.
                    if (!ReferenceEquals(_vm, DataContext))
                        _vm.WizardSlot.OnScreenLeft();
                }

                // A context that is not a SettingsViewModel leaves _vm null: Subscribe and
                // CrossFadeCategory do nothing, while SyncChooser hides the overlay and SyncWizard
                // shows the account list.
                _vm = DataContext as SettingsViewModel;
                Subscribe();
                // Force the first reveal on every (re)attached context.
                _shownCategory = null;
                // A postponed wizard change is dropped here because the non-animated SyncWizard
                // below reads the current wizard directly and never postpones.
                _wizardSyncPending = false;
                CrossFadeCategory(animate: false);
                SyncChooser(animate: false);
                SyncWizard(animate: false);
            };

            // Lets newly linked rows animate as their containers are created.
            AccountsList.ContainerPrepared += OnAccountRowPrepared;
            AccountsList.ItemTemplate = AccountRowTemplate;
        }

        bool   _subscribed;
        /// <summary>
        /// Bumped by every SyncWizard that does not postpone; Swap's cleanup runs only if no later
        /// sync has bumped it.
        /// </summary>
        int    _wizardGen;

        SettingsViewModel? _vm;
        /// <summary>
        /// Bumped by every SyncChooser; the delayed hide after a fade-out applies only if it still
        /// matches.
        /// </summary>
        int _chooserGen;

        // Which category the body is currently showing.
        SettingsCategory? _shownCategory;
        /// <summary>
        /// Bumped by every CrossFadeCategory; SettleCategory is scheduled to run only while it
        /// still matches.
        /// </summary>
        int _categoryGen;

        // A wizard change that lands while the account body is fading out is
        // postponed until the Account category is shown again.
        bool _wizardSyncPending;

        // Set by the ViewModel's PropertyChanging for SelectedCategory,
        // consumed by the matching PropertyChanged.
        bool _heroGhostsArmed;

        // --------------------------------------------
        // Animation helpers
        // --------------------------------------------

        static TimeSpan SwapDuration => CustomEmailWizardSlot.SwapDuration;

        void Subscribe()
        {
            // Calling this twice is harmless, and it needs _vm to be set. The WizardSlot handler
            // attaches to the slot _vm holds at this moment.
            if (_subscribed || _vm is null) return;
            _vm.PropertyChanged  += OnVmPropertyChanged;
            _vm.PropertyChanging += OnVmPropertyChanging;
            _vm.WizardSlot.PropertyChanged += OnWizardSlotChanged;
            _subscribed = true;
        }

        void Unsubscribe()
        {
            if (!_subscribed || _vm is null) return;
            _vm.PropertyChanged  -= OnVmPropertyChanged;
            _vm.PropertyChanging -= OnVmPropertyChanging;
            _vm.WizardSlot.PropertyChanged -= OnWizardSlotChanged;
            _subscribed = false;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Detaching unsubscribes but keeps _vm, so reattaching the same view lands here and
            // resubscribes and resyncs.
            base.OnAttachedToVisualTree(e);
            // DataContextChanged may already have subscribed and synced, in
            // which case _subscribed guards this off.
            if (_subscribed || _vm is null) return;
            Subscribe();
            _shownCategory = null;
            _wizardSyncPending = false;
            CrossFadeCategory(animate: false);
            SyncChooser(animate: false);
            SyncWizard(animate: false);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Let the wizard know the screen is being left before unsubscribing.
            _vm?.WizardSlot.OnScreenLeft();
            Unsubscribe();
        }

        // ---------------------------------------------------
        // Wizard swap
        // ---------------------------------------------------

        void OnWizardSlotChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of the hosted wizard matters; other slot properties are ignored.
            if (e.PropertyName == "Wizard") SyncWizard(animate: true);
        }

        void SyncWizard(bool animate)
        {
            // While another category is selected but the account body is still visible, because it
            // is fading out, the swap is postponed. CrossFadeCategory applies it without animation
            // when Account is shown again. If the body is already hidden, the swap goes ahead now.
            if (animate && _vm is not null
                && _vm.SelectedCategory != SettingsCategory.Account
                && AccountContent.IsVisible)
            {
                _wizardSyncPending = true;
                return;
            }

            var wizard = _vm?.WizardSlot.Wizard;
            int gen = ++_wizardGen;
            // Non-animated calls and reduced motion both take Swap's immediate path.
            bool instant = !animate || ScreenSettings.ReduceMotion;

            if (wizard is not null)
            {
                // Rebuild the view whenever the hosted wizard model changes.
                if (WizardSlotHost.Child is not CustomEmailWizardView existing
                    || !ReferenceEquals(existing.DataContext, wizard))
                {
                    WizardSlotHost.Child = new CustomEmailWizardView { DataContext = wizard };
                }
                Swap(incoming: WizardSlotHost, outgoing: AccountListBody, instant, gen);
            }
            else
            {
                // Tearing the child down after the fade keeps the outgoing view
                // intact while it fades.
                Swap(
                    incoming: AccountListBody,
                    outgoing: WizardSlotHost,
                    instant,
                    gen,
                    afterOut: () => WizardSlotHost.Child = null);
            }
        }

        // Two-snapshot cross-fade: `outgoing` fades out while `incoming` fades in.
        void Swap(Control incoming, Control outgoing, bool instant, int gen, Action? afterOut = null)
        {
            // Clears any fold left by an interrupted earlier swap, so the incoming control lays
            // out at its natural size.
            Unfold(incoming);
            incoming.IsVisible = true;

            // An outgoing column that is not on screen gets no animation.
            if (instant || !outgoing.IsVisible)
            {
                // Transitions are removed before opacity is set so these values take effect at
                // once rather than animating.
                incoming.Transitions = null;
                incoming.Opacity = 1.0;
                outgoing.Transitions = null;
                outgoing.Opacity = 0.0;
                outgoing.IsVisible = false;
                Unfold(outgoing);
                afterOut?.Invoke();
                return;
            }

            // A fully transparent incoming control fades up from zero. One left part-way by a
            // reversed swap, at 0.5 for example, continues from 0.5.
            Fade(incoming, show: true, fromZero: incoming.Opacity <= 0.0, duration: SwapDuration);
            // The outgoing control keeps drawing while it fades, but it is folded so it no longer
            // takes layout height.
            Fold(outgoing);
            Fade(outgoing, show: false, fromZero: false, duration: SwapDuration);

            // Shared by the timer and the frame loop so cleanup runs once.
            bool done = false;

            void Finish()
            {
                // A newer sync has bumped _wizardGen and may just have shown this same control, so
                // the stale cleanup must not hide it.
                if (done || gen != _wizardGen) return;
                done = true;
                if (outgoing.IsVisible) Fold(outgoing);
                outgoing.IsVisible = false;
                // The fold is cleared after hiding so the control measures naturally when it is
                // next swapped in.
                Unfold(outgoing);
                afterOut?.Invoke();
            }

            // The timer backs up the frame callback in case frames stop arriving.
            DispatcherTimer.RunOnce(Finish, SwapDuration + TimeSpan.FromMilliseconds(40));

            TopLevel? top = TopLevel.GetTopLevel(this);
            // With no TopLevel no frames arrive, so cleanup runs now. The timer's later call then
            // stops at done.
            if (top is null) { Finish(); return; }

            long start = Stopwatch.GetTimestamp();

            // Re-requests frames until SwapDuration has elapsed. It stops early once the swap is
            // finished or superseded.
            void Frame(TimeSpan _)
            {
                if (done || gen != _wizardGen) return;
                if (Stopwatch.GetElapsedTime(start) >= SwapDuration) { Finish(); return; }
                top.RequestAnimationFrame(Frame);
            }
            top.RequestAnimationFrame(Frame);
        }

        static void Fold(Control c)
        {
            // Pins the control at its current height and adds an equal negative bottom margin, so
            // its net layout height is zero. A 300 px body gets Height 300 and bottom margin -300.
            double h = c.Bounds.Height;
            c.Height = h;
            c.Margin = new Thickness(0, 0, 0, -h);
        }

        static void Unfold(Control c)
        {
            // Clearing, rather than setting values, hands height and margin back to styles and
            // layout.
            c.ClearValue(Layoutable.HeightProperty);
            c.ClearValue(Layoutable.MarginProperty);
        }

        void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedCategory") CrossFadeCategory(animate: true);
            else if (e.PropertyName == "ShowAddAccountOptions") SyncChooser(animate: true);
        }

        void OnVmPropertyChanging(object? sender, System.ComponentModel.PropertyChangingEventArgs e)
        {
            // PropertyChanging fires before SelectedCategory takes its new value, so the hero
            // texts still show the old category. Nothing is captured on the very first switch,
            // when no category has been shown yet.
            if (e.PropertyName != "SelectedCategory" || _shownCategory is null) return;

            WipeHero(HeroTitleGhost, HeroTitleText);
            WipeHero(HeroDescGhost, HeroDescText);
            WipeHero(HeroTipGhost, HeroTipText);
            // Tells the following PropertyChanged that ghosts are prepared and may be faded out.
            _heroGhostsArmed = true;
        }

        void CrossFadeCategory(bool animate)
        {
            if (_vm is null) return;
            SettingsCategory to = _vm.SelectedCategory;
            SettingsCategory? from = _shownCategory;
            // Updated at once, so a switch made during this fade treats this target as the
            // category being left.
            _shownCategory = to;

            int gen = ++_categoryGen;
            // Immediate when not animating, on the first reveal after a (re)attach, when
            // reselecting the same category, or under reduced motion.
            bool instant = !animate || from is null || from == to || ScreenSettings.ReduceMotion;
            bool ghosts = _heroGhostsArmed;
            // The flag is consumed even when it goes unused, so it cannot leak into a later
            // switch.
            _heroGhostsArmed = false;

            // A wizard change postponed while the account body was away is
            // applied as soon as Account is shown again.
            if (to == SettingsCategory.Account && _wizardSyncPending)
            {
                _wizardSyncPending = false;
                SyncWizard(animate: false);
            }

            var outgoingParts = new List<Control>();

            foreach (var cat in AllCategories)
            {
                var (body, glyph, tip) = Parts(cat);
                if (cat == to)
                {
                    Unfold(body);
                    // Raised so the incoming body draws above bodies still fading out.
                    body.ZIndex = 1;
                    foreach (var c in new Control[] { body, glyph, tip })
                    {
                        // Hidden or practically transparent parts fade up from zero. A part at 0.4
                        // from an interrupted fade-out continues from 0.4.
                        bool rise = !c.IsVisible || c.Opacity <= 0.001;
                        c.IsVisible = true;
                        if (instant) SetOpacityNow(c, 1.0);
                        else Fade(c, show: true, fromZero: rise);
                    }
                }
                else if (!instant && (cat == from || body.IsVisible))
                {
                    body.ZIndex = 0;
                    if (body.IsVisible) Fold(body);
                    foreach (var c in new Control[] { body, glyph, tip })
                    {
                        if (!c.IsVisible) continue;
                        Fade(c, show: false, fromZero: false);
                        outgoingParts.Add(c);
                    }
                }
                else
                {
                    // Parts not involved, or every non-target part on an immediate switch, are
                    // hidden outright with any pending fade-in cancelled.
                    foreach (var c in new Control[] { body, glyph, tip })
                    {
                        SetOpacityNow(c, 0.0);
                        c.IsVisible = false;
                    }
                    body.ZIndex = 0;
                    Unfold(body);
                }
            }

            TextBlock[] ghostTexts = { HeroTitleGhost, HeroDescGhost, HeroTipGhost };
            Control[] heroFadables = { HeroTitleText, HeroDescText, HeroTipText };
            // Ghosts fade out over the old texts while the live texts fade in from zero, but only
            // on an animated switch that captured them.
            if (!instant && ghosts)
            {
                foreach (var g in ghostTexts)
                {
                    g.IsVisible = true;
                    Fade(g, show: false, fromZero: false);
                    outgoingParts.Add(g);
                }
                foreach (var c in heroFadables) Fade(c, show: true, fromZero: true);
            }
            else
            {
                foreach (var g in ghostTexts)
                    HideGhost(g);
                foreach (var c in heroFadables) SetOpacityNow(c, 1.0);
            }

            // Hides what faded out, clears folds on every non-target body and empties the ghosts.
            // After an animated switch it is skipped when a newer switch has begun, and that newer
            // switch's own settle does the cleanup.
            void SettleCategory()
            {
                foreach (var c in outgoingParts)
                    c.IsVisible = false;
                foreach (var cat in AllCategories)
                    if (cat != to) Unfold(Parts(cat).body);
                foreach (var g in ghostTexts)
                    HideGhost(g);
            }

            if (instant) SettleCategory();
            else ScheduleFinish(
                FadeDuration,
                () => gen == _categoryGen,
                SettleCategory);
        }

        (Control body, Control glyph, Control tip) Parts(SettingsCategory c) => c switch
        {
            SettingsCategory.Account => (AccountContent, HeroGlyphAccount, TipGlyphAccount),
            SettingsCategory.Ai      => (AiContent, HeroGlyphAi, TipGlyphAi),
            SettingsCategory.General => (GeneralContent, HeroGlyphGeneral, TipGlyphGeneral),
            _                        => (TouringContent, HeroGlyphTouring, TipGlyphTouring),
        };

        static void HideGhost(TextBlock g)
        {
            // Clears the text and any height or margin, so a hidden ghost keeps no stale content
            // or size.
            SetOpacityNow(g, 0);
            g.IsVisible = false;
            g.Text = null;
            g.ClearValue(Layoutable.HeightProperty);
            g.ClearValue(Layoutable.MarginProperty);
        }

        /// <summary>
        /// Runs finish at most once, after duration, through the frame loop or the timer fallback.
        /// It is skipped if current() is false at that point.
        /// </summary>
        void ScheduleFinish(TimeSpan duration, Func<bool> current, Action finish)
        {
            bool done = false;

            // The timer backs up the frame callback in case frames stop arriving.
            void Once()
            {
                if (done || !current()) return;
                done = true;
                finish();
            }

            DispatcherTimer.RunOnce(Once, duration + TimeSpan.FromMilliseconds(40));

            TopLevel? top = TopLevel.GetTopLevel(this);
            // Without a TopLevel the check runs now instead of after duration.
            if (top is null) { Once(); return; }

            long start = Stopwatch.GetTimestamp();
            void Frame(TimeSpan _)
            {
                if (done) return;
                if (Stopwatch.GetElapsedTime(start) >= duration) { Once(); return; }
                top.RequestAnimationFrame(Frame);
            }
            top.RequestAnimationFrame(Frame);
        }

        // ---------------------------------------------------
        // Add-account chooser
        // ---------------------------------------------------

        void SyncChooser(bool animate)
        {
            // Shown only when a model exists and its flag is true.
            bool show = _vm?.ShowAddAccountOptions == true;
            int gen = ++_chooserGen;

            if (!animate || ScreenSettings.ReduceMotion)
            {
                // The overlay snaps straight to its final state.
                ChooserOverlay.Transitions = null;
                ChooserOverlay.Opacity = show ? 1 : 0;
                ChooserOverlay.IsVisible = show;
                return;
            }

            if (show)
            {
                // An overlay that was hidden, or is fully transparent, fades up from zero. One
                // caught mid fade-out fades up from where it is.
                bool rise = !ChooserOverlay.IsVisible;
                ChooserOverlay.IsVisible = true;
                Fade(ChooserOverlay,
                    show: true,
                    fromZero: rise || ChooserOverlay.Opacity <= 0.0);
                return;
            }

            Fade(ChooserOverlay, show: false, fromZero: false);

            // Hide once the fade-out is over, unless the chooser was reopened
            // in the meantime.
            DispatcherTimer.RunOnce(
                () => { if (gen == _chooserGen) ChooserOverlay.IsVisible = false; },
                FadeDuration);
        }

        static void Fade(Control c, bool show, bool fromZero,
            TimeSpan? duration = null)
        {
            var token = new object();
            // The newest Fade or SetOpacityNow call on a control owns its token, and older
            // deferred work checks it.
            FadeTokens.AddOrUpdate(c, token);

            if (ScreenSettings.ReduceMotion)
            {
                c.Transitions = null;
                c.Opacity = show ? 1.0 : 0.0;
                return;
            }

            var fade = new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = duration ?? FadeDuration,
                Easing = EaseInOut,
            };

            // Fading in from zero: start at 0 and apply the transition on the
            // next render pass, unless a newer fade has taken over meanwhile.
            if (show && fromZero)
            {
                // Opacity drops to zero with no transition. The rising transition is attached in a
                // Render-priority callback posted to the dispatcher, and is skipped if a newer
                // fade or SetOpacityNow has since claimed the control.
                c.Transitions = null;
                c.Opacity = 0.0;
                Dispatcher.UIThread.Post(() =>
                {
                    if (!FadeTokens.TryGetValue(c, out var t) || !ReferenceEquals(t, token)) return;
                    c.Transitions = new Transitions { fade };
                    c.Opacity = 1.0;
                }, DispatcherPriority.Render);
                return;
            }

            // The current opacity is set again with transitions removed, and only then is the new
            // transition attached. A control at 0.6 fading out therefore animates from 0.6 to 0.
            double present = c.Opacity;
            c.Transitions = null;
            c.Opacity = present;
            c.Transitions = new Transitions { fade };
            c.Opacity = show ? 1.0 : 0.0;
        }

        // No transition; also supersedes any pending fade-in.
        static void SetOpacityNow(Control c, double opacity)
        {
            // A new token makes any pending fade-in posted by Fade skip itself.
            FadeTokens.AddOrUpdate(c, new object());
            c.Transitions = null;
            c.Opacity = opacity;
        }

        // ---------------------------------------------------
        // New account row: fade in and settle on a spring.
        // ---------------------------------------------------

        void OnAccountRowPrepared(object? sender, ContainerPreparedEventArgs e)
        {
            // No row animation under reduced motion, or without a settings model.
            if (DataContext is not SettingsViewModel vm || ScreenSettings.ReduceMotion) return;

            // An out-of-range index passes a null item to IsNewlyLinkedRow.
            var item = e.Index >= 0 && e.Index < AccountsList.Items.Count
                ? AccountsList.Items[e.Index] : null;

            if (!vm.IsNewlyLinkedRow(item)) return;

            var row = e.Container!;
            // The first row slides along X; any other row slides along Y.
            bool fromTop = e.Index == 0;

            // The row stays invisible until the first animation frame, which shows it at full
            // opacity while the offset settles.
            row.Opacity = 0.0;
            // An existing TranslateTransform is reused, and a row without one gets a new one.
            if (row.RenderTransform is not TranslateTransform translate)
            {
                translate = new TranslateTransform();
                row.RenderTransform = translate;
            }

            bool done = false;

            void Finish()
            {
                if (done) return;
                done = true;
                row.Opacity = 1.0;
                translate.X = 0;
                translate.Y = 0;
            }

            // The fallback timer allows 150 ms beyond the settling time, in case frames stop
            // arriving.
            DispatcherTimer.RunOnce(Finish,
                AccountRowSpring.Settling + TimeSpan.FromMilliseconds(150));

            TopLevel? top = TopLevel.GetTopLevel(this);
            if (top is null) { Finish(); return; }

            // Time is counted from the first rendered frame, not from when the container was
            // prepared.
            long? start = null;

            void Frame(TimeSpan _)
            {
                if (done) return;
                if (start is null) { start = Stopwatch.GetTimestamp(); row.Opacity = 1.0; }

                double t = Stopwatch.GetElapsedTime(start.Value).TotalSeconds;
                // Once settling time is reached, Finish snaps the row to zero offset.
                if (t >= AccountRowSpring.Settling.TotalSeconds) { Finish(); return; }
                // The spring's value is scaled by 20. If AccountRowSpring.Value returns 0.5, the
                // row sits 10 px from rest.
                double offset = AccountRowSpring.Value(t) * 20.0;
                translate.X = fromTop ? offset : 0;
                translate.Y = fromTop ? 0 : offset;
                top.RequestAnimationFrame(Frame);
            }
            top.RequestAnimationFrame(Frame);
        }
    }
}
