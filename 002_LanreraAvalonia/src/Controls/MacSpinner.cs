/*
 * Draws eight spokes around the control's centre, each with an opacity that MacSpinnerFrames
 * chooses for the current frame index. While the spinner is spinning and shown, a frame-callback
 * loop on the TopLevel re-reads the frame index from the static stopwatch and repaints only when
 * that index changes. When it is attached but not effectively visible, the loop stops and a
 * LayoutUpdated handler waits to restart it. The spoke colour falls back to a resolved label
 * colour that is refreshed on theme changes.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering;
using Avalonia.Styling;

namespace Lanrera.Avalonia.Controls {

    // macOS NSProgressIndicator (spinning) replica: 8 radial spokes whose opacity steps on a
    // shared wall clock, so every instance steps together.
    public sealed class MacSpinner : Control {
        public static readonly StyledProperty<IBrush?> SpokeBrushProperty =
            AvaloniaProperty.Register<MacSpinner, IBrush?>(nameof(SpokeBrush));

        public static readonly StyledProperty<bool> IsSpinningProperty =
            AvaloniaProperty.Register<MacSpinner, bool>(nameof(IsSpinning), true);

        /// <summary>
        /// Side length used for each dimension that has no explicit Width or Height.
        /// </summary>
        private const double DefaultSize = 32;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Taken from the shared clock, so a new spinner starts on the same frame as the existing
        /// ones.
        /// </summary>
        private int _frame = MacSpinnerFrames.FrameAt(Clock.Elapsed.TotalSeconds);
        /// <summary>
        /// Opaque fallback spoke brush, rebuilt by RefreshLabelColor.
        /// </summary>
        private IBrush _labelBrush = Brushes.Black;
        // Frame loop via RequestAnimationFrame; the generation counter retires stale callbacks.
        private bool _looping;
        /// <summary>
        /// Each started loop captures the current value, and StopLoop increments it, so a callback
        /// from an earlier loop sees a mismatch and ends without re-requesting.
        /// </summary>
        private int _generation;

        public IBrush? SpokeBrush {
            get => GetValue(SpokeBrushProperty);
            set => SetValue(SpokeBrushProperty, value);
        }

        public bool IsSpinning {
            get => GetValue(IsSpinningProperty);
            set => SetValue(IsSpinningProperty, value);
        }

        /// <summary>
        /// Only SpokeBrush needs an explicit repaint rule, since the frame loop invalidates on its
        /// own; by default the spinner takes no pointer input or focus.
        /// </summary>
        static MacSpinner() {
            AffectsRender<MacSpinner>(SpokeBrushProperty);
            IsHitTestVisibleProperty.OverrideDefaultValue<MacSpinner>(false);
            FocusableProperty.OverrideDefaultValue<MacSpinner>(false);
        }

        public MacSpinner() {
            ActualThemeVariantChanged += OnThemeChanged;
        }

        /// <summary>
        /// Resolves the colour once the theme can be read, then starts the loop if the spinner
        /// should run.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
            base.OnAttachedToVisualTree(e);
            RefreshLabelColor();
            Kick();
        }

        /// <summary>
        /// A pending frame callback now returns without re-requesting, and the layout handler is
        /// removed.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
            base.OnDetachedFromVisualTree(e);
            StopLoop();
            WaitForShow(false);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
            base.OnPropertyChanged(change);
            // Toggling IsSpinning or this control's IsVisible restarts or stops the loop; hidden
            // ancestors are caught by OnFrame and the layout wait.
            if (change.Property == IsSpinningProperty || change.Property == IsVisibleProperty)
                Kick();
        }

        private void OnThemeChanged(object? sender, EventArgs e) {
            RefreshLabelColor();
            InvalidateVisual();
        }

        /// <summary>
        /// Starts the loop only when the spinner is spinning, attached to a TopLevel and
        /// effectively visible. If it is not spinning or is detached, any wait is cleared; if it is
        /// hidden, it waits for a layout pass. A call while a loop is already running does nothing,
        /// so repeated triggers never start parallel loops.
        /// </summary>
        private void Kick() {
            if (!IsSpinning || TopLevel.GetTopLevel(this) is not { } root) { WaitForShow(false); return; }
            if (!IsEffectivelyVisible) { WaitForShow(true); return; }
            WaitForShow(false);
            if (_looping) return;
            _looping = true;
            int gen = ++_generation;
            _frame = MacSpinnerFrames.FrameAt(Clock.Elapsed.TotalSeconds);
            InvalidateVisual();
            // The callback refers to itself through tick, so OnFrame can re-request the same
            // delegate on every frame.
            Action<TimeSpan>? tick = null;
            tick = _ => OnFrame(gen, tick!);
            root.RequestAnimationFrame(tick);
        }

        /// <summary>
        /// Rechecks the start conditions on each frame because an ancestor can be hidden without
        /// any property change on this control.
        /// </summary>
        private void OnFrame(int gen, Action<TimeSpan> tick) {
            if (!_looping || gen != _generation) return;
            if (!IsSpinning || TopLevel.GetTopLevel(this) is not { } root) { StopLoop(); return; }
            if (!IsEffectivelyVisible) { StopLoop(); WaitForShow(true); return; }
            int frame = MacSpinnerFrames.FrameAt(Clock.Elapsed.TotalSeconds);
            // Repaints only when the frame index changes, not on every animation frame.
            if (frame != _frame) { _frame = frame; InvalidateVisual(); }
            root.RequestAnimationFrame(tick);
        }

        private void StopLoop() { _looping = false; _generation++; }

        private void WaitForShow(bool on) {
            // Subscribes or unsubscribes only on a state change, so the handler is never added
            // twice.
            if (on == _waiting) return;
            _waiting = on;
            if (on) LayoutUpdated += OnLayoutUpdated;
            else LayoutUpdated -= OnLayoutUpdated;
        }

        private bool _waiting;

        private void OnLayoutUpdated(object? sender, EventArgs e) {
            if (IsEffectivelyVisible) Kick();
        }

        /// <summary>
        /// Uses the LanreraSystemLabelBrush resource for the current theme when it is a solid
        /// brush, otherwise white for Dark and black for any other variant. Alpha is dropped, so
        /// the brush is opaque and spoke fading comes only from the pushed opacity.
        /// </summary>
        private void RefreshLabelColor() {
            bool dark = ActualThemeVariant == ThemeVariant.Dark;
            var c = this.TryFindResource("LanreraSystemLabelBrush", ActualThemeVariant, out var r) && r is ISolidColorBrush b
                ? b.Color : dark ? Colors.White : Colors.Black;
            _labelBrush = new ImmutableSolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
        }

        /// <summary>
        /// An explicit Width or Height wins per dimension, and unset ones use DefaultSize whatever
        /// the available size.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) {
            double w = double.IsNaN(Width) ? DefaultSize : Width;
            double h = double.IsNaN(Height) ? DefaultSize : Height;
            return new Size(w, h);
        }

        public override void Render(DrawingContext context) {
            base.Render(context);

            double bounds = Math.Min(Bounds.Width, Bounds.Height);
            double explicit_ = Math.Min(double.IsNaN(Width) ? bounds : Width, double.IsNaN(Height) ? bounds : Height);
            // Keeps the explicit size when it is within 1 of the laid-out square, else uses the
            // laid-out size: Width 32 in 32.5-wide bounds draws at 32.
            double size = Math.Abs(explicit_ - bounds) < 1 ? explicit_ : bounds;
            if (size <= 0) return;

            var brush = SpokeBrush ?? _labelBrush;
            double cx = Bounds.Width / 2, cy = Bounds.Height / 2;

            double inner = MacSpinnerFrames.SpokeInner(size);
            double outer = MacSpinnerFrames.SpokeOuter(size);
            var pen = new Pen(brush, MacSpinnerFrames.SpokeThickness(size),
                lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter);

            for (int i = 0; i < 8; i++) {
                double angle = i * Math.PI * 2 / 8;
                // Clock angle: index 0 straight up, drawn clockwise.
                double sin = Math.Sin(angle), cos = -Math.Cos(angle);
                // Each spoke gets its own opacity scope, disposed at the end of its iteration, so
                // opacities do not compound across spokes.
                using var opacity = context.PushOpacity(MacSpinnerFrames.SpokeOpacity(i, _frame));
                context.DrawLine(pen,
                    new Point(cx + sin * inner, cy + cos * inner),
                    new Point(cx + sin * outer, cy + cos * outer));
            }
        }
    }

}
