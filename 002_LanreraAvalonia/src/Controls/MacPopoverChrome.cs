/*
 * Draws a popover frame around a single child: a rounded body plus an arrow that points at an
 * anchor visual, with an optional transparent margin around both. Measure and arrange reserve the
 * margin and the arrow depth, place the child in the body rectangle and clip it to the body's
 * corner radius. After attachment, and when the bounds or target change, a posted aim pass
 * converts the anchor's centre into local coordinates and stores it in ArrowCenter. The same pass
 * may move the arrow to the opposite edge, recorded in EffectiveEdge, which BodyRect, Render and
 * the host popup offsets all follow. Escape bubbles a dismiss event, and a press in the margin
 * closes a light-dismiss host popup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Linq;

namespace Lanrera.Avalonia.Controls {

    // Unified macOS popover chrome: a rounded body and a body-colored arrow, drawn as one closed
    // outline under the child and inset by ShadowRoom; the arrow follows the anchor along its edge.
    public sealed class MacPopoverChrome : Decorator {
        /// <summary>
        /// Space reserved beside the body for the arrow in measure and BodyRect; ApexDepth is the
        /// depth at which the arrow's straight flanks would meet before the tip is rounded.
        /// </summary>
        public const double ArrowDepth = 13;
        private const double ApexDepth = 12.83;

        /// <summary>
        /// Edge the arrow is actually drawn on. It starts as ArrowEdge, and AimArrow may switch it
        /// to the opposite edge on the same axis; BodyRect and ApplyRoom read this, while
        /// MeasureOverride reads ArrowEdge, so a flip never changes the desired size.
        /// </summary>
        public MacPopoverEdge EffectiveEdge { get; private set; }

        public static readonly StyledProperty<IBrush?> BackgroundProperty =
            AvaloniaProperty.Register<MacPopoverChrome, IBrush?>(nameof(Background));

        public static readonly StyledProperty<IBrush?> BorderBrushProperty =
            AvaloniaProperty.Register<MacPopoverChrome, IBrush?>(nameof(BorderBrush));

        public static readonly StyledProperty<double> BorderThicknessProperty =
            AvaloniaProperty.Register<MacPopoverChrome, double>(nameof(BorderThickness), 1.0);

        // Auto-shrunk to half the narrower body dimension.
        public static readonly StyledProperty<double> CornerRadiusProperty =
            AvaloniaProperty.Register<MacPopoverChrome, double>(nameof(CornerRadius), 20.0);

        public static readonly StyledProperty<BoxShadows> BoxShadowProperty =
            AvaloniaProperty.Register<MacPopoverChrome, BoxShadows>(nameof(BoxShadow));

        // Aiming anchor. Null = the host's PlacementTarget.
        public static readonly StyledProperty<Visual?> ArrowTargetProperty =
            AvaloniaProperty.Register<MacPopoverChrome, Visual?>(nameof(ArrowTarget));

        /// <summary>
        /// Preferred arrow edge. Left or Right adds ArrowDepth to the measured width, Top or Bottom
        /// to the height, and the aim pass only flips within that pair.
        /// </summary>
        public static readonly StyledProperty<MacPopoverEdge> ArrowEdgeProperty =
            AvaloniaProperty.Register<MacPopoverChrome, MacPopoverEdge>(nameof(ArrowEdge), MacPopoverEdge.Left);

        /// <summary>
        /// Transparent margin on every side, counted twice in each measured dimension; when
        /// positive it also offsets the host popup and turns the margin into a dismiss zone.
        /// </summary>
        public static readonly StyledProperty<double> ShadowRoomProperty =
            AvaloniaProperty.Register<MacPopoverChrome, double>(nameof(ShadowRoom), 0.0);

        public IBrush? Background {
            get => GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        public IBrush? BorderBrush {
            get => GetValue(BorderBrushProperty);
            set => SetValue(BorderBrushProperty, value);
        }

        public double BorderThickness {
            get => GetValue(BorderThicknessProperty);
            set => SetValue(BorderThicknessProperty, value);
        }

        public double CornerRadius {
            get => GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public BoxShadows BoxShadow {
            get => GetValue(BoxShadowProperty);
            set => SetValue(BoxShadowProperty, value);
        }

        public Visual? ArrowTarget {
            get => GetValue(ArrowTargetProperty);
            set => SetValue(ArrowTargetProperty, value);
        }

        public MacPopoverEdge ArrowEdge {
            get => GetValue(ArrowEdgeProperty);
            set => SetValue(ArrowEdgeProperty, value);
        }

        public double ShadowRoom {
            get => GetValue(ShadowRoomProperty);
            set => SetValue(ShadowRoomProperty, value);
        }

        /// <summary>
        /// Brush, border and shadow changes only repaint. CornerRadius also re-arranges because the
        /// child's clip is built in ArrangeOverride, and edge and margin change the desired size.
        /// </summary>
        static MacPopoverChrome() {
            AffectsRender<MacPopoverChrome>(BackgroundProperty, BorderBrushProperty,
                BorderThicknessProperty, CornerRadiusProperty, BoxShadowProperty);
            AffectsArrange<MacPopoverChrome>(CornerRadiusProperty);
            AffectsMeasure<MacPopoverChrome>(ArrowEdgeProperty, ShadowRoomProperty);
        }

        /// <summary>
        /// Each attach starts from the preferred edge, hooks LayoutUpdated so every layout pass
        /// re-aims, and posts one aim to run after the first layout.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
            base.OnAttachedToVisualTree(e);
            LayoutUpdated += OnLayoutUpdated;
            EffectiveEdge = ArrowEdge;
            ApplyRoom();
            ScheduleAim();
        }

        /// <summary>
        /// Unhooking stops a detached chrome from re-aiming on later layout passes.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
            LayoutUpdated -= OnLayoutUpdated;
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// The room is also applied on logical attach because ApplyRoom finds the host popup
        /// through logical ancestors.
        /// </summary>
        protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e) {
            base.OnAttachedToLogicalTree(e);
            EffectiveEdge = ArrowEdge;
            ApplyRoom();
        }

        /// <summary>
        /// An edge change discards any earlier flip before recomputing offsets and aim. A Bounds
        /// change re-aims because the anchor's local position shifts whenever the chrome is resized
        /// or moved.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
            base.OnPropertyChanged(change);
            if (change.Property == ArrowEdgeProperty) {
                EffectiveEdge = ArrowEdge;
                ApplyRoom();
                ScheduleAim();
            }
            else if (change.Property == ShadowRoomProperty)
                ApplyRoom();
            else if (change.Property == ArrowTargetProperty || change.Property == BoundsProperty)
                ScheduleAim();
        }

        /// <summary>Raised (bubbling) when Escape is pressed inside the popover; the owner closes its popovers.</summary>
        public static readonly global::Avalonia.Interactivity.RoutedEvent<global::Avalonia.Interactivity.RoutedEventArgs> DismissRequestedEvent =
            global::Avalonia.Interactivity.RoutedEvent.Register<MacPopoverChrome, global::Avalonia.Interactivity.RoutedEventArgs>("DismissRequested", global::Avalonia.Interactivity.RoutingStrategies.Bubble);

        /// <summary>Closes every open popup that belongs to <paramref name="top"/>.</summary>
        public static void ClosePopovers(TopLevel top) {
            // ToList snapshots the open popups first, so IsOpen is not changed while the logical
            // descendants are still being enumerated.
            foreach (var popup in top.GetLogicalDescendants().OfType<Popup>().Where(p => p.IsOpen).ToList())
                popup.IsOpen = false;
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Escape keys that the child has already handled are left alone; otherwise the key is
            // consumed once the dismiss event has been raised.
            if (e.Key != Key.Escape || e.Handled) return;
            RaiseEvent(new global::Avalonia.Interactivity.RoutedEventArgs(DismissRequestedEvent, this));
            e.Handled = true;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e) {
            base.OnPointerPressed(e);
            // Presses in the shadow room outside the body and arrow dismiss a light-dismiss host popup.
            if (ShadowRoom <= 0 || !ReferenceEquals(e.Source, this)) return;
            // Only a host popup with light dismiss enabled is closed; any other host ignores
            // presses in the margin.
            var popup = HostPopup(); if (popup is not { IsLightDismissEnabled: true }) return;
            var p = e.GetPosition(this);
            // Inflating the body by ArrowDepth on every side covers the arrow wherever it sits, so
            // presses there keep the popup open. Example: ShadowRoom 20 on a 300x200 chrome with a
            // Left arrow gives body (33,20,247,160) and a keep zone of (20,7)-(293,193); only the
            // outer strips close the popup.
            if (BodyRect(Bounds.Size).Inflate(ArrowDepth).Contains(p)) return;
            popup.IsOpen = false;
            e.Handled = true;
        }
        /// <summary>
        /// Runs after every layout pass. AimArrow returns early when neither the centre nor the
        /// edge changed, so the layout pass its own InvalidateArrange causes ends the cycle.
        /// </summary>
        private void OnLayoutUpdated(object? sender, EventArgs e) => AimArrow();

        /// <summary>
        /// Nearest Popup among the logical ancestors, or null when the chrome is not hosted in one.
        /// </summary>
        private Popup? HostPopup() =>
            LogicalExtensions.GetLogicalAncestors(this).OfType<Popup>().FirstOrDefault();
        /// <summary>
        /// An explicit ArrowTarget wins, then the host's PlacementTarget, then the popup's logical
        /// parent. Without a host popup the result is null, which leaves the arrow centred.
        /// </summary>
        private Visual? Anchor() {
            var explicitTarget = ArrowTarget;
            if (explicitTarget != null) return explicitTarget;
            var popup = HostPopup();
            return popup == null ? null : popup.PlacementTarget ?? popup.Parent as Visual;
        }
        /// <summary>
        /// Shifts the host popup by the margin toward the arrow's side and resets the other axis to
        /// 0. With a Left edge and room 20, HorizontalOffset becomes -20, so the arrow strip, which
        /// begins at local x=20, lines up where an unpadded popup would start. Also turns off the
        /// popup's window-manager shadow hint. Does nothing without a margin or a host.
        /// </summary>
        private void ApplyRoom() {
            var room = ShadowRoom;
            if (room <= 0 || HostPopup() is not { } popup) return;
            popup.WindowManagerAddShadowHint = false;

            double dx = 0, dy = 0;
            switch (EffectiveEdge) {
                case MacPopoverEdge.Left: dx = -room; break;
                case MacPopoverEdge.Right: dx = room; break;
                case MacPopoverEdge.Top: dy = -room; break;
                case MacPopoverEdge.Bottom: dy = room; break;
            }
            popup.HorizontalOffset = dx;
            popup.VerticalOffset = dy;
        }

        /// <summary>
        /// True while an aim is posted but has not run yet, so several triggers before the
        /// dispatcher reaches it collapse into one AimArrow call.
        /// </summary>
        private bool _aimQueued;

        /// <summary>
        /// Background priority ranks below layout and render, so the aim reads the bounds produced
        /// by the pending layout.
        /// </summary>
        private void ScheduleAim() {
            if (_aimQueued) return;
            _aimQueued = true;
            Dispatcher.UIThread.Post(() => { _aimQueued = false; AimArrow(); }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Projects the anchor's centre through screen coordinates into this control, picks the
        /// side it falls on, and keeps its coordinate along that edge. PointToScreen and
        /// PointToClient need both controls in a TopLevel; otherwise center stays NaN and the edge
        /// is kept, which centres the arrow.
        /// </summary>
        private void AimArrow() {
            double center = double.NaN;
            var edge = EffectiveEdge;
            if (Anchor() is { } target && TopLevel.GetTopLevel(target) != null && TopLevel.GetTopLevel(this) != null) {
                var anchorScreen = target.PointToScreen(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2));
                var local = this.PointToClient(anchorScreen);
                edge = SideOf(ArrowEdge, local, Bounds.Size);
                center = IsVertical(edge) ? local.Y : local.X;
            }
            // NaN never equals itself, so two NaNs count as unchanged; between numbers, changes
            // under 0.01 are ignored.
            bool moved = !(double.IsNaN(center) ? double.IsNaN(ArrowCenter) : Math.Abs(center - ArrowCenter) < 0.01);
            bool flipped = edge != EffectiveEdge;
            if (!moved && !flipped) return;
            ArrowCenter = center;
            if (flipped) {
                EffectiveEdge = edge;
                ApplyRoom();
                InvalidateArrange(); // platform flip: the body shifts across the anchor
            }
            // A move without a flip needs only a repaint, because Render reads ArrowCenter through
            // ClampedCenter.
            InvalidateVisual();
        }

        /// <summary>
        /// Stays on the preferred axis and picks the half the anchor lies in. For a Left preference
        /// on a 300-wide chrome, an anchor at x=250 gives Right and one at x=100 gives Left. A zero
        /// or negative size keeps the preference.
        /// </summary>
        private static MacPopoverEdge SideOf(MacPopoverEdge preferred, Point anchor, Size size) {
            if (size.Width <= 0 || size.Height <= 0) return preferred;
            if (!IsVertical(preferred)) return anchor.Y > size.Height / 2 ? MacPopoverEdge.Bottom : MacPopoverEdge.Top;
            return anchor.X > size.Width / 2 ? MacPopoverEdge.Right : MacPopoverEdge.Left;
        }
        /// <summary>
        /// Left and Right arrows run along a vertical edge and are positioned by Y.
        /// </summary>
        private static bool IsVertical(MacPopoverEdge edge) => edge == MacPopoverEdge.Left || edge == MacPopoverEdge.Right;

        // Anchor position along the arrow edge from the last aim; NaN centres the arrow.
        public double ArrowCenter { get; private set; } = double.NaN;
        // The arrow centre stays clear of the corner radius and is centred when the body is too short.
        private static readonly double ArrowRadius = ApexDepth + FilletRadius * Math.Tan(Math.PI / 8);
        /// <summary>
        /// Keeps the arrow's base, which reaches ArrowRadius (about 15.44) on each side of the
        /// centre, off the corner arcs. Example: vertical edge, body top 0, bottom 100, r 20 gives
        /// lo 35.44 and hi 64.56, so an anchor at 10 draws at 35.44. A body 60 tall gives lo &gt;
        /// hi, and the arrow sits at 30.
        /// </summary>
        private double ClampedCenter(Rect body, double r) {
            double tail = IsVertical(EffectiveEdge) ? body.Top : body.Left;
            double head = IsVertical(EffectiveEdge) ? body.Bottom : body.Right;
            double lo = tail + r + ArrowRadius, hi = head - r - ArrowRadius;
            double centre = (tail + head) / 2;
            if (lo > hi) return centre;
            return double.IsNaN(ArrowCenter) ? centre : Math.Clamp(ArrowCenter, lo, hi);
        }

        /// <summary>
        /// Reserves the margin on both sides plus ArrowDepth on the axis of the preferred edge,
        /// measures the child in what is left (floored at 0), and adds the same amounts back.
        /// Example: ShadowRoom 10, a Left arrow and a child wanting 200x100 give 233x120.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) {
            var pad = ShadowRoom * 2;
            bool vertical = IsVertical(ArrowEdge);
            var inner = new Size(Math.Max(0, availableSize.Width - pad - (vertical ? ArrowDepth : 0)),
                Math.Max(0, availableSize.Height - pad - (vertical ? 0 : ArrowDepth)));
            var child = Child;
            // Without a child, the chrome still asks for the margin and the arrow space.
            if (child == null) return new Size(pad + (vertical ? ArrowDepth : 0), pad + (vertical ? 0 : ArrowDepth));
            child.Measure(inner);
            return new Size(child.DesiredSize.Width + pad + (vertical ? ArrowDepth : 0),
                            child.DesiredSize.Height + pad + (vertical ? 0 : ArrowDepth));
        }

        /// <summary>
        /// The child fills the body rectangle for the current EffectiveEdge, leaving the arrow
        /// strip and the margin to Render.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize) {
            var child = Child;
            if (child != null) {
                Rect body = BodyRect(finalSize);
                child.Arrange(body);
                // Clips to rounded corner radius rect, desynching the geometry radius would shred corners.
                var r = Math.Min(CornerRadius, Math.Min(body.Width, body.Height) / 2);
                // The clip is in the child's own coordinates, so its rectangle starts at the
                // origin rather than at the body's position.
                child.Clip = new RectangleGeometry(new Rect(body.Size), r, r);
            }
            return finalSize;
        }

        public override void Render(DrawingContext context) {
            var size = Bounds.Size;
            var body = BodyRect(size);
            // Nothing is drawn while the body has no area.
            if (body.Width <= 0 || body.Height <= 0) return;
            // Uses the same halving rule as ArrangeOverride so the outline and the child clip
            // agree: a 30-tall body with CornerRadius 20 gets r 15.
            var r = Math.Min(CornerRadius, Math.Min(body.Width, body.Height) / 2);

            // Paint the whole extent so presses in the shadow room hit this control.
            if (ShadowRoom > 0) context.FillRectangle(Brushes.Transparent, new Rect(size));
            // Box shadow behind the rounded body.
            if (BoxShadow.Count > 0) context.DrawRectangle(null, null, new RoundedRect(body, r), BoxShadow);

            // The outline takes the clamped centre, so an ArrowCenter near or past a corner is
            // pulled back inside the straight part of the edge.
            var outline = BuildOutline(body, r, EffectiveEdge, ClampedCenter(body, r));
            if (Background is IBrush fill) context.DrawGeometry(fill, null, outline);
            // The doubled stroke clipped to the outline leaves a BorderThickness-wide inner border.
            if (BorderBrush is IBrush stroke && BorderThickness > 0)
                using (context.PushGeometryClip(outline))
                    context.DrawGeometry(null, new Pen(stroke, BorderThickness * 2), outline);
        }

        /// <summary>
        /// Removes the margin on every side, then the arrow depth on the EffectiveEdge side,
        /// flooring every size at 0. Example: 300x200 with room 10 and a Top arrow gives
        /// (10,23,280,167).
        /// </summary>
        private Rect BodyRect(Size size) {
            var room = ShadowRoom;
            double w = Math.Max(0, size.Width - room * 2), h = Math.Max(0, size.Height - room * 2);
            switch (EffectiveEdge) {
                case MacPopoverEdge.Left: return new Rect(room + ArrowDepth, room, Math.Max(0, w - ArrowDepth), h);
                case MacPopoverEdge.Right: return new Rect(room, room, Math.Max(0, w - ArrowDepth), h);
                case MacPopoverEdge.Top: return new Rect(room, room + ArrowDepth, w, Math.Max(0, h - ArrowDepth));
                default: return new Rect(room, room, w, Math.Max(0, h - ArrowDepth));
            }
        }

        // Single closed figure: four edges, an arrow spliced into its edge, four corner arcs,
        // always wound clockwise.
        private static StreamGeometry BuildOutline(Rect b, double r, MacPopoverEdge edge, double center) {
            var l = b.Left; var t = b.Top; var right = b.Right; var bottom = b.Bottom;
            var g = new StreamGeometry();
            using (var c = g.Open()) {
                // The figure starts just after the top-left corner, so a Top arrow is spliced in
                // before the first straight run. Each other arrow follows the corner arc ahead of
                // its edge, and every arc is a quarter turn of radius r.
                c.BeginFigure(new Point(l + r, t), true);
                if (edge == MacPopoverEdge.Top) Arrow(c, new Point(center, t), new Vector(1, 0), new Vector(0, -1));
                c.LineTo(new Point(right - r, t), true);
                c.ArcTo(new Point(right, t + r), new Size(r, r), 0, false, SweepDirection.Clockwise);
                if (edge == MacPopoverEdge.Right) Arrow(c, new Point(right, center), new Vector(0, 1), new Vector(1, 0));
                c.LineTo(new Point(right, bottom - r), true);
                c.ArcTo(new Point(right - r, bottom), new Size(r, r), 0, false, SweepDirection.Clockwise);
                if (edge == MacPopoverEdge.Bottom) Arrow(c, new Point(center, bottom), new Vector(-1, 0), new Vector(0, 1));
                c.LineTo(new Point(l + r, bottom), true);
                c.ArcTo(new Point(l, bottom - r), new Size(r, r), 0, false, SweepDirection.Clockwise);
                if (edge == MacPopoverEdge.Left) Arrow(c, new Point(l, center), new Vector(0, -1), new Vector(-1, 0));
                c.LineTo(new Point(l, t + r), true);
                c.ArcTo(new Point(l + r, t), new Size(r, r), 0, false, SweepDirection.Clockwise);
                c.EndFigure(true);
            }
            return g;
        }

        /// <summary>
        /// Radii of the concave fillets where the arrow meets the edge and of the convex rounded
        /// tip.
        /// </summary>
        private const double FilletRadius = 6.3, TipRadius = 5.4;

        /// <summary>
        /// Draws one arrow from the current point: c lies on the edge, d is the travel direction
        /// and n the outward normal, and P maps (along, depth) into the plane. The unrounded arrow
        /// has 45-degree flanks, depth = ApexDepth - |along|. Each rounding starts at its tangent
        /// length from the sharp corner: R·tan(22.5°) at the base (about 2.61, so footX is about
        /// 15.44) and R at the right-angled apex (tip points ±3.82 along, 9.01 deep).
        /// </summary>
        private static void Arrow(StreamGeometryContext g, Point c, Vector d, Vector n) {
            Point P(double along, double depth) => c + d * along + n * depth;
            double diagonal = Math.Sqrt(0.5);
            double tipHalf = TipRadius * diagonal;
            double tipDepth = ApexDepth - tipHalf;
            double fillet = FilletRadius * Math.Tan(Math.PI / 8);
            double footX = ApexDepth + fillet;
            double flankX = ApexDepth - fillet * diagonal;
            double flankDepth = fillet * diagonal;
            g.LineTo(P(-footX, 0), true);
            // The base fillets sweep counter-clockwise to bend outward into the flank, while the
            // clockwise tip arc turns the same way as the body's convex corners.
            g.ArcTo(P(-flankX, flankDepth), new Size(FilletRadius, FilletRadius), 0, false, SweepDirection.CounterClockwise);
            g.LineTo(P(-tipHalf, tipDepth), true);
            g.ArcTo(P(tipHalf, tipDepth), new Size(TipRadius, TipRadius), 0, false, SweepDirection.Clockwise);
            g.LineTo(P(flankX, flankDepth), true);
            g.ArcTo(P(footX, 0), new Size(FilletRadius, FilletRadius), 0, false, SweepDirection.CounterClockwise);
        }
    }

}
