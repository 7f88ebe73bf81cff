/*
 * Draws a WorkflowCanvasFrame onto an Avalonia DrawingContext on each repaint and answers pointer
 * hit-tests against the same frame. Render stamps one clock reading and clears the animation flag.
 * RenderScene then paints in layers: dot grid, edges, drag preview, nodes and trigger slivers
 * grouped by selection and hover, port guides, and the selection box. Every Animate call whose
 * spring has not settled sets _animating, so Render asks the top level for one more animation
 * frame. Spring tracks persist in _tracks between repaints, and the dot geometry is cached. The
 * public hit-test methods rebuild the canvas-to-screen transform from the frame's scale and offset
 * and check later list entries first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// The workflow canvas — a DrawingContext renderer: a dot-grid backdrop,
/// pen edges, nodes, semicircle port dots, trigger slivers with badges,
/// the rubber-band rect and the dragged connection; plus hit-testing for
/// badges, ports and slivers.
/// </summary>
public sealed partial class WorkflowCanvasControl : Control
{
    /// <summary>
    /// The snapshot being drawn. When it is null, Render paints nothing and every hit-test method
    /// returns null.
    /// </summary>
    public static readonly StyledProperty<WorkflowCanvasFrame?> FrameProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, WorkflowCanvasFrame?>(nameof(Frame));

    /// <summary>Palette colors.</summary>
    public static readonly StyledProperty<Color> CardColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(CardColor),
            Color.FromArgb(0xFF, 0x26, 0x26, 0x28));

    public static readonly StyledProperty<Color> BorderStrongColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(BorderStrongColor),
            Color.FromArgb(0xFF, 0x5A, 0x5A, 0x5F));

    public static readonly StyledProperty<Color> TextColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(TextColor),
            Color.FromArgb(0xFF, 0xE8, 0xE8, 0xEC));

    public static readonly StyledProperty<Color> TextSecondaryColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(TextSecondaryColor),
            Color.FromArgb(0xFF, 0xAB, 0xAB, 0xAF));

    public static readonly StyledProperty<Color> AccentColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(AccentColor),
            Color.FromArgb(0xFF, 0x0A, 0x84, 0xFF));

    public static readonly StyledProperty<Color> BrandBlueColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(BrandBlueColor),
            Color.FromArgb(0xFF, 0x33, 0x80, 0xE6));

    /// <summary>Run-state ring colors (running / success / failure).</summary>
    public static readonly StyledProperty<Color> RunningColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(RunningColor),
            Color.FromArgb(0xFF, 0xFF, 0x9F, 0x0A));

    public static readonly StyledProperty<Color> RunSuccessColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(RunSuccessColor),
            Color.FromArgb(0xFF, 0x4C, 0xCC, 0x8C));

    public static readonly StyledProperty<Color> RunFailureColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(RunFailureColor),
            Color.FromArgb(0xFF, 0xFF, 0x45, 0x3A));

    public static readonly StyledProperty<Color> DiagErrorColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(DiagErrorColor),
            Color.FromArgb(0xFF, 0xFF, 0x38, 0x3C));

    public static readonly StyledProperty<Color> DiagWarningColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(DiagWarningColor),
            Color.FromArgb(0xFF, 0xFF, 0xCC, 0x00));

    /// <summary>The orange tint of the unattached-sliver rect + warning badge.</summary>
    public static readonly StyledProperty<Color> SemanticWarningColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(SemanticWarningColor),
            Color.FromArgb(0xFF, 0xFF, 0x9F, 0x0A));

    /// <summary>Dot-grid color.</summary>
    public static readonly StyledProperty<Color> DotColorProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, Color>(nameof(DotColor),
            Color.FromArgb(0x11, 0xFF, 0xFF, 0xFF));

    /// <summary>
    /// Read by Tinted to choose its blend base: 0.17 gray when true and white when false.
    /// </summary>
    public static readonly StyledProperty<bool> IsDarkProperty =
        AvaloniaProperty.Register<WorkflowCanvasControl, bool>(nameof(IsDark), true);

    public Color DotColor
    {
        get => GetValue(DotColorProperty);
        set => SetValue(DotColorProperty, value);
    }

    public WorkflowCanvasFrame? Frame
    {
        get => GetValue(FrameProperty);
        set => SetValue(FrameProperty, value);
    }

    public Color CardColor
    {
        get => GetValue(CardColorProperty);
        set => SetValue(CardColorProperty, value);
    }

    public Color BorderStrongColor
    {
        get => GetValue(BorderStrongColorProperty);
        set => SetValue(BorderStrongColorProperty, value);
    }

    public Color TextColor
    {
        get => GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }

    public Color TextSecondaryColor
    {
        get => GetValue(TextSecondaryColorProperty);
        set => SetValue(TextSecondaryColorProperty, value);
    }

    public Color AccentColor
    {
        get => GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }

    public Color BrandBlueColor
    {
        get => GetValue(BrandBlueColorProperty);
        set => SetValue(BrandBlueColorProperty, value);
    }

    public Color RunningColor
    {
        get => GetValue(RunningColorProperty);
        set => SetValue(RunningColorProperty, value);
    }

    public Color RunSuccessColor
    {
        get => GetValue(RunSuccessColorProperty);
        set => SetValue(RunSuccessColorProperty, value);
    }

    public Color RunFailureColor
    {
        get => GetValue(RunFailureColorProperty);
        set => SetValue(RunFailureColorProperty, value);
    }

    /// <summary>Diagnostics ring colors (error red / warning yellow).</summary>
    public Color DiagErrorColor
    {
        get => GetValue(DiagErrorColorProperty);
        set => SetValue(DiagErrorColorProperty, value);
    }

    public Color DiagWarningColor
    {
        get => GetValue(DiagWarningColorProperty);
        set => SetValue(DiagWarningColorProperty, value);
    }

    /// <summary>The unattached-sliver orange tint.</summary>
    public Color SemanticWarningColor
    {
        get => GetValue(SemanticWarningColorProperty);
        set => SetValue(SemanticWarningColorProperty, value);
    }

    public bool IsDark
    {
        get => GetValue(IsDarkProperty);
        set => SetValue(IsDarkProperty, value);
    }

    // UI face for labels; node names use the medium weight.
    private static readonly Typeface UiFace = new(AppFonts.Ui, weight: FontWeight.Normal);
    private static readonly Typeface NameFace = new(AppFonts.Ui, weight: FontWeight.Medium);

    /// <summary>
    /// A Stopwatch timestamp taken once per Render, so every Animate read within one repaint sees
    /// the same instant.
    /// </summary>
    private long _now;
    /// <summary>
    /// Set by Animate whenever a track is still moving. Render's finally block reads it to decide
    /// whether to schedule another frame.
    /// </summary>
    private bool _animating;
    /// <summary>
    /// Guards RequestNextFrame so at most one animation-frame callback is pending at a time.
    /// </summary>
    private bool _frameRequested;

    static WorkflowCanvasControl()
    {
        // Only these properties invalidate the visual when they change. A change to the run-state,
        // diagnostic or semantic-warning colors is seen at the next repaint that something else
        // triggers.
        AffectsRender<WorkflowCanvasControl>(FrameProperty, CardColorProperty,
            BorderStrongColorProperty, TextColorProperty, TextSecondaryColorProperty,
            AccentColorProperty, BrandBlueColorProperty, IsDarkProperty, DotColorProperty);
    }

    private void DrawNodeIcon(DrawingContext dc, CanvasNodeShape node, Point center, double size)
    {
        // The top level's render scaling is passed to SymbolIcons.Get. A missing top level or a
        // non-positive value falls back to 1.
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
        if (scale <= 0) scale = 1;

        // System symbol first; the baked geometry is the fallback below.
        // PreferOwnIcons: our own drawing wins where one exists.
        if (node.Symbol is { Length: > 0 }
            && (!SymbolIcon.PreferOwnIcons || !IconLibrary.HasDrawing(node.Symbol)))
        {
            // The symbol is requested at 82% of the disc size. A null result falls through to the
            // baked-geometry path below.
            var sym = SymbolIcons.Get(node.Symbol, size * 0.82,
                SymbolWeight.Semibold, SymbolScale.Medium, scale);
            if (sym is not null)
            {
                // The returned mask is used as an opacity mask over a white rectangle, so the icon
                // always comes out white whatever the mask's own colors are. OffsetX shifts only
                // the horizontal placement.
                var origin = new Point(center.X - sym.Size.Width / 2 + sym.OffsetX,
                    center.Y - sym.Size.Height / 2);
                using (dc.PushTransform(Matrix.CreateTranslation(origin.X, origin.Y)))
                    using (dc.PushOpacityMask(new ImageBrush(sym.Mask)
                               { Stretch = Stretch.Fill },
                        new Rect(0, 0, sym.Size.Width, sym.Size.Height)))
                        dc.FillRectangle(Brushes.White, new Rect(0, 0,
                            sym.Size.Width, sym.Size.Height));
                // Returning here keeps the fallback geometry from being drawn on top of the
                // symbol.
                return;
            }
        }

        var geom = FallbackGeometryFor(node.Symbol);
        if (geom is null) return; // no art for this symbol

        // Uniform fit into the `size` circle — normalizing by the geometry's max
        // dimension keeps every glyph the same visual size inside the disc.
        var b = geom.Bounds;
        // Example: size 20 with bounds 10×16 gives k = 1.25, so the longer side becomes 20. The
        // 0.001 floor keeps a zero-sized geometry from dividing by zero.
        var k = size / Math.Max(Math.Max(b.Width, b.Height), 0.001);
        // Avalonia applies these matrices left to right: move the bounds' center to the origin,
        // scale by k, then move to the target center.
        using (dc.PushTransform(Matrix.CreateTranslation(-b.X - b.Width / 2, -b.Y - b.Height / 2)
                   * Matrix.CreateScale(k, k)
                   * Matrix.CreateTranslation(center.X, center.Y)))
        {
            // Filled art gets a brush and outline art gets a pen. Because the pen sits inside the
            // pushed scale, the stroke on screen is 1.9 × k wide, which is 2.375 px for k = 1.25.
            if (IconLibrary.IsFilled(geom))
                dc.DrawGeometry(Brushes.White, null, geom);
            else
                dc.DrawGeometry(null, new ImmutablePen(Brushes.White, 1.9), geom);
        }
    }

    /// <summary>
    /// Stamps a fallback-geometry symbol, scaled so its longer side is
    /// <paramref name="inkLong"/>, centered on a point in the given color.
    /// </summary>
    private void DrawBadgeSymbol(DrawingContext dc, string symbol, Point center,
        double inkLong, Color color)
    {
        // Uses the same fit-and-center transform as DrawNodeIcon's fallback, but in a
        // caller-chosen color and with round caps and joins on outline art. An unknown symbol
        // draws nothing.
        var geom = FallbackGeometryFor(symbol);
        if (geom is null) return;
        var b = geom.Bounds;
        var k = inkLong / Math.Max(Math.Max(b.Width, b.Height), 0.001);
        var brush = new ImmutableSolidColorBrush(color);
        using (dc.PushTransform(Matrix.CreateTranslation(-b.X - b.Width / 2, -b.Y - b.Height / 2)
                   * Matrix.CreateScale(k, k)
                   * Matrix.CreateTranslation(center.X, center.Y)))
        {
            if (IconLibrary.IsFilled(geom))
                dc.DrawGeometry(brush, null, geom);
            else
                dc.DrawGeometry(null, new ImmutablePen(brush, 1.9,
                    lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), geom);
        }
    }

    /// <summary>The baked geometry resource behind an icon key (the map lives in
    /// SymbolFallbackGeometryConverter), or null.</summary>
    private Geometry? FallbackGeometryFor(string? symbol)
    {
        // Returns null when the converter has no key, when no resource is found for the current
        // theme variant, or when the resource is not a Geometry.
        var key = SymbolFallbackGeometryConverter.KeyFor(symbol);
        return key is null
            || !this.TryFindResource(key, ActualThemeVariant, out var v)
            ? null : v as Geometry;
    }

    public override void Render(DrawingContext dc)
    {
        // The frame is read once, so the whole repaint uses a single snapshot.
        var state = Frame;
        if (state is null) return;
        _now = System.Diagnostics.Stopwatch.GetTimestamp();
        // _animating is cleared before drawing, so only tracks still moving during this repaint
        // keep the frame loop alive.
        _animating = false;
        try
        {
            RenderScene(dc, state);
        }
        finally { if (_animating) RequestNextFrame(); }
    }

    /// <summary>The per-key spring track behind the interactive motion.</summary>
    private readonly Dictionary<string, SpringTrack> _tracks = new();

    /// <summary>
    /// One value moving from From toward To. Start is a Stopwatch timestamp, and Elapsed converts
    /// ticks to seconds through Stopwatch.Frequency.
    /// </summary>
    private sealed class SpringTrack
    {
        public double From, To;
        public long Start;
        /// <summary>
        /// Tracks created without an explicit curve use the hover spring.
        /// </summary>
        public SwiftUISpring Curve = HoverSpring;
        public double Elapsed(long now) => (double)(now - Start) / System.Diagnostics.Stopwatch.Frequency;
        /// <summary>
        /// When From equals To, this returns To at every instant, so seeded tracks hold still.
        /// </summary>
        public double Value(long now) => From + (To - From) * Curve.Value(Elapsed(now));
        /// <summary>
        /// A track counts as finished once its elapsed time reaches the curve's settling time. A
        /// Start of 0 makes the elapsed time huge, so such a track is finished at once.
        /// </summary>
        public bool Done(long now) => Elapsed(now) >= Curve.Settling.TotalSeconds;
    }

    private enum SemiDir
    {
        Left,
        Right,
        Up,
        Down,
    }

    private static readonly SwiftUISpring HoverSpring = new(0.2, 0.85);
    private static readonly SwiftUISpring PortSpring = new(0.2, 0.825);

    /// <summary>Drive-and-retarget read — the first read of a key lands at its target.</summary>
    private double Animate(string key, double target, SwiftUISpring curve, double rest)
    {
        // First read of a key: a target equal to rest stores nothing, so idle keys never occupy
        // the dictionary. Any other target is seeded as an already finished track and returned
        // without motion.
        if (!_tracks.TryGetValue(key, out var t))
        {
            if (target == rest) return target;
            _tracks[key] = new SpringTrack { From = target, To = target, Start = 0, Curve = curve };
            return target;
        }
        // A changed target restarts the track from its current value at _now, so the motion
        // continues from where it is with no jump. Example: a port hovered at 1.15 that loses
        // hover eases from 1.15 back to 1.0.
        if (t.To != target) { t.From = t.Value(_now); t.To = target; t.Start = _now; t.Curve = curve; }
        // The track is not yet settled. Flagging _animating makes Render request another frame.
        if (!t.Done(_now)) { _animating = true; return t.Value(_now); }
        // A settled track resting at its rest value is dropped, so the next read of that key takes
        // the first-read branch again and snaps to its target.
        if (t.To == rest) _tracks.Remove(key);
        return t.To;
    }

    /// <summary>While a track is live, pump redraws on RequestAnimationFrame,
    /// one frame at a time.</summary>
    private void RequestNextFrame()
    {
        if (_frameRequested) return;
        var top = TopLevel.GetTopLevel(this);
        // A detached control can't request frames. The flag stays clear so a later, attached
        // Render can try again.
        if (top is null) return; // not attached
        _frameRequested = true;
        top.RequestAnimationFrame(_ =>
        {
            // The flag is cleared before invalidating, so the repaint this callback triggers can
            // request the following frame.
            _frameRequested = false;
            InvalidateVisual();
        });
    }

    private void RenderScene(DrawingContext dc, WorkflowCanvasFrame state)
    {
        var s = state.Scene;
        // Maps canvas coordinates to screen coordinates from the frame's zoom and pan. The
        // hit-test methods build the same transform.
        var t = new CanvasTransformTool(state.Scale,
            new VectorD(state.OffsetX, state.OffsetY));

        // Drawn first so every later layer covers it.
        DrawDotGrid(dc, state);

        // Edges sit UNDER the nodes.
        foreach (var conn in s.Edges)
            DrawConnection(dc, t, conn, state);

        // Dragged connection preview.
        if (state.IsDraggingConnection && s.Drag is { } drag)
            DrawDragConnection(dc, t, drag, state.DragConnectionEndPoint, state.Scale);

        // A null sliver list is treated as empty.
        var slivers = s.Slivers ?? Array.Empty<CanvasTriggerSliver>();
        // Unselected nodes/slivers first, then selected ones on top, then the
        // hovered node over everything.
        foreach (var node in s.Nodes)
        {
            // The hovered node is skipped here even when unselected, so it is drawn exactly once,
            // in the last pass.
            if (node.IsSelected || node.Id == state.HoveredNodeId) continue;
            DrawNode(dc, t, node, state);
        }
        foreach (var sl in slivers)
        {
            if (sl.IsSelected) continue;
            DrawTriggerSliver(dc, t, sl, state);
        }
        // Selected nodes are drawn after the unselected slivers, so they cover those slivers.
        // Selected slivers then cover selected nodes.
        foreach (var node in s.Nodes)
        {
            if (!node.IsSelected || node.Id == state.HoveredNodeId) continue;
            DrawNode(dc, t, node, state);
        }
        foreach (var sl in slivers)
        {
            if (!sl.IsSelected) continue;
            DrawTriggerSliver(dc, t, sl, state);
        }
        // The hovered node is drawn last, over everything else, whether or not it is selected.
        foreach (var node in s.Nodes)
            if (node.Id == state.HoveredNodeId) DrawNode(dc, t, node, state);

        // Port guides of selected nodes go on top.
        foreach (var node in s.Nodes)
            if (node.IsSelected) DrawPortGuides(dc, t, node, state);

        if (state.SelectionBox is { } box)
        {
            var acc = AccentColor;
            // Avalonia dash lengths are multiples of the pen thickness, so at 1.5 px this gives 4
            // px dashes with 3 px gaps.
            dc.DrawRectangle(
                new ImmutableSolidColorBrush(WithAlpha(acc, 0.08)),
                new ImmutablePen(new ImmutableSolidColorBrush(acc), 1.5,
                    new ImmutableDashStyle(new[] { 8.0 / 3, 2 }, 0)),
                box);
        }
    }

    // The cached dot geometry — kept between repaints and rebuilt only when the
    // spacing/zoom/viewport actually change.
    private StreamGeometry? _dotGeometry;
    /// <summary>
    /// The spacing, dot size and control size used to build _dotGeometry. Panning is not part of
    /// the key, so it only shifts the cached geometry.
    /// </summary>
    private (double Spacing, double Dot, double W, double H) _dotKey;

    /// <summary>The faint zoom-scaled grid dots, covering the viewport.</summary>
    private void DrawDotGrid(DrawingContext dc, WorkflowCanvasFrame state)
    {
        // Screen-space spacing. Example: grid spacing 20 at zoom 0.04 gives 0.8, which is below 1,
        // so no dots are drawn.
        var spacing = state.Scene.GridSpacing * state.Scale;
        if (spacing < 1) return; // skip when sub-pixel
        // Dot diameter grows with zoom but never drops below 1.4 px. At zoom 0.5 the diameter is
        // 1.4.
        var dot = Math.Max(2 * state.Scale, 1.4);
        var w = Bounds.Width;
        var h = Bounds.Height;
        var key = (spacing, dot, w, h);
        if (_dotGeometry is null || _dotKey != key)
        {
            var geom = new StreamGeometry();
            // Each dot is a closed pair of half-circle arcs.
            var r = dot / 2;
            using (var ctx = geom.Open())
            {
                // One extra row and column on every side keep the viewport covered after the shift
                // by offset % spacing, which lies strictly between -spacing and spacing. At
                // 1000×600 with spacing 20, this is 52 × 32 = 1664 dots.
                for (var x = -spacing; x < w + spacing; x += spacing)
                    for (var y = -spacing; y < h + spacing; y += spacing)
                    {
                        ctx.BeginFigure(new Point(x - r, y), true);
                        ctx.ArcTo(new Point(x + r, y), new Size(r, r), 0, false, SweepDirection.Clockwise);
                        ctx.ArcTo(new Point(x - r, y), new Size(r, r), 0, false, SweepDirection.Clockwise);
                        ctx.EndFigure(true);
                    }
            }
            _dotGeometry = geom;
            _dotKey = key;
        }
        // The C# remainder keeps the sign of the offset. Example: offset -45 with spacing 20 gives
        // -5, so the grid shifts 5 px left.
        var offsetX = state.OffsetX % spacing;
        var offsetY = state.OffsetY % spacing;
        using (dc.PushTransform(Matrix.CreateTranslation(offsetX, offsetY)))
            dc.DrawGeometry(new ImmutableSolidColorBrush(DotColor), null, _dotGeometry);
    }

    /// <summary>
    /// The id of the node whose status badge the pointer is over, or null.
    /// Badges live in each node's top-right corner.
    /// </summary>
    public string? BadgeNodeAt(Point screen)
    {
        var st = Frame;
        if (st is null) return null;
        var t = new CanvasTransformTool(st.Scale, new VectorD(st.OffsetX, st.OffsetY));
        // Node size in screen pixels. Node X and Y are treated as the node's center.
        var width = st.Scene.NodeWidth * st.Scale;
        var height = st.Scene.NodeHeight * st.Scale;
        var inR = 8 * st.Scale; // half of the 16pt badge square
        for (var i = st.Scene.Nodes.Count - 1; i >= 0; i--)
        {
            var node = st.Scene.Nodes[i];
            // Nodes without a badge, or with any run state other than Idle, are skipped and never
            // block a node below them.
            if (node.BadgeSymbol is null
                || node.RunState != NodeRunState.Idle) continue;
            // The warning triangle is a little wider than tall; other badges
            // use the whole 16pt square.
            var (xr, yb) = node.BadgeSymbol == "exclamationmark.triangle.fill"
                ? (8.75 * st.Scale, 7.5 * st.Scale)
                : (inR, inR);
            var center = t.ToScreen(new PointD(node.X, node.Y));
            // The offsets are measured from the node's top-right corner, which is the center plus
            // half the width and minus half the height.
            var dx = screen.X - (center.X + width / 2);
            var dy = screen.Y - (center.Y - height / 2);
            if (Math.Abs(dx) <= xr && Math.Abs(dy) <= yb)
                return node.Id;
        }
        return null;
    }

    private static Color WithAlpha(Color c, double a)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);

    /// <summary>Shadow opacity damping factor.</summary>
    private const double ShadowAlphaScale = 0.88;

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static Color LerpColor(Color a, Color b, double t)
    {
        // Each channel is interpolated on its own and rounded. Example: 0 to 200 at t = 0.25 gives
        // 50.
        static byte L(byte x, byte y, double u) => (byte)Math.Round(x + (y - x) * u);
        // t is clamped, so values outside 0–1 return an endpoint color.
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb(L(a.A, b.A, t), L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));
    }

    /// <summary>
    /// The help text of the port half-circle the pointer is over, or null.
    /// </summary>
    public string? PortHelpAt(Point screen)
    {
        var st = Frame;
        if (st is null) return null;
        var t = new CanvasTransformTool(st.Scale, new VectorD(st.OffsetX, st.OffsetY));
        // The hit box is a square reaching 6 canvas units past the port radius on each side.
        // Example: radius 5 at zoom 2 gives ±22 px around the port center.
        var r = (st.Scene.PortRadius + 6) * st.Scale;
        for (var i = st.Scene.Nodes.Count - 1; i >= 0; i--)
        {
            var node = st.Scene.Nodes[i];
            // Within one node, vertical ports are checked first, then left ports, then right
            // ports.
            foreach (var p in node.VerticalPorts.Concat(node.LeftPorts).Concat(node.RightPorts))
            {
                // A port without help text is passed over, so an overlapping port that has help
                // can still match.
                if (string.IsNullOrEmpty(p.Help)) continue;
                var sp = t.ToScreen(new PointD(p.X, p.Y));
                if (Math.Abs(screen.X - sp.X) <= r && Math.Abs(screen.Y - sp.Y) <= r)
                    return p.Help;
            }
        }
        return null;
    }

    /// <summary>The tooltip of the trigger sliver under the pointer, or null.</summary>
    public string? SliverHelpAt(Point screen)
    {
        var st = Frame;
        // A null frame, a null sliver list or an empty list all return null here.
        if (st?.Scene.Slivers is not { Count: > 0 } slivers) return null;
        var t = new CanvasTransformTool(st.Scale, new VectorD(st.OffsetX, st.OffsetY));
        // Selected slivers win an overlap — two passes.
        foreach (var wantSelected in new[] { true, false })
        for (var i = slivers.Count - 1; i >= 0; i--)
        {
            var sl = slivers[i];
            if (sl.IsSelected != wantSelected
                || string.IsNullOrEmpty(sl.Help)) continue;
            var sp = t.ToScreen(new PointD(sl.X, sl.Y));
            // The test uses the full rectangle, so the rounded corners also count as hits.
            if (Math.Abs(screen.X - sp.X) <= sl.Width * st.Scale / 2
                && Math.Abs(screen.Y - sp.Y) <= sl.Height * st.Scale / 2)
                return sl.Help;
        }
        return null;
    }

    /// <summary>A trigger sliver: a rounded rect (r = min(16, short side / 2)) filled
    /// with a light tint of its color, a run-state or selection ring, a play arrow,
    /// and a warning badge when unattached.</summary>
    private void DrawTriggerSliver(DrawingContext dc, CanvasTransformTool t,
        CanvasTriggerSliver s, WorkflowCanvasFrame state)
    {
        var w = s.Width * state.Scale;
        var h = s.Height * state.Scale;
        var center = t.ToScreen(new PointD(s.X, s.Y));
        var rect = new Rect(center.X - w / 2, center.Y - h / 2, w, h);
        var warn = SemanticWarningColor;
        // An unattached sliver uses the warning color throughout. Other slivers parse their own
        // hex color.
        var accent = s.IsUnattached ? warn : ParseHex(s.ColorHex);
        // Run state beats selection for the ring color.
        var ringColor = s.RunState switch
        {
            NodeRunState.Started => RunningColor,
            NodeRunState.Completed => RunSuccessColor,
            NodeRunState.Failed => RunFailureColor,
            _ => s.IsSelected ? accent : Tinted(accent, 0.5),
        };
        // Stroke width is decided in priority order: any run state, then selection, then
        // unattached, then the default of 1.
        var sw = s.RunState != NodeRunState.Idle ? 3.0 : s.IsSelected ? 2.5 : s.IsUnattached ? 2.0 : 1.0;
        // Corner radius is capped at 16 px screen, not scaled by zoom. Example: 120×40 gives 16
        // and 120×20 gives 10.
        var r = Math.Min(16, Math.Min(w, h) / 2);
        dc.DrawRectangle(
            new ImmutableSolidColorBrush(Tinted(accent, 0.1)),
            new ImmutablePen(new ImmutableSolidColorBrush(ringColor), sw), rect,
            r, r);

        // The arrow's size follows the sliver's short side.
        var habSide = Math.Max(10, Math.Min(w * 0.55, h * 0.5));
        DrawBadgeSymbol(dc, "arrowtriangle.right.fill", new Point(center.X, center.Y),
            habSide * 0.81, accent);

        // Unattached: a warning badge near the top edge.
        if (s.IsUnattached)
        {
            // Example: width 120 gives inner 36 and a long side of about 39.4. The center sits
            // half of that plus 2 px below the top edge.
            var inner = Math.Max(8, w * 0.3);
            var badgeCenter = new Point(center.X, rect.Top + 2 + inner * 1.094 / 2);
            DrawBadgeSymbol(dc, "exclamationmark.triangle.fill", badgeCenter, inner * 1.094, warn);
        }
    }

    /// <summary>
    /// Draws a node's port half-dots: vertical ports open downward, left and
    /// right ports open leftward.
    /// </summary>
    private void DrawPorts(DrawingContext dc, CanvasTransformTool t,
        CanvasNodeShape node, double scale, Color accent, WorkflowCanvasFrame state)
    {
        var r = state.Scene.PortRadius * scale;
        // Every port of the node uses the same half-strength tint of the accent.
        var filledColor = Tinted(accent, 0.5);
        for (var i = 0; i < node.VerticalPorts.Count; i++)
            DrawPort(dc, t, node, node.VerticalPorts[i], PortKey(node.Id, 'v', i),
                r, SemiDir.Down, filledColor, scale, state);
        for (var i = 0; i < node.LeftPorts.Count; i++)
            DrawPort(dc, t, node, node.LeftPorts[i], PortKey(node.Id, 'l', i),
                r, SemiDir.Left, filledColor, scale, state);
        for (var i = 0; i < node.RightPorts.Count; i++)
            DrawPort(dc, t, node, node.RightPorts[i], PortKey(node.Id, 'r', i),
                r, SemiDir.Left, filledColor, scale, state);
    }

    /// <summary>The per-port key (node id + group letter + index).</summary>
    private static string PortKey(string nodeId, char group, int index)
        => nodeId + "|" + group + index;

    private void DrawPort(DrawingContext dc, CanvasTransformTool t,
        CanvasNodeShape node, CanvasPortDot p, string key, double r, SemiDir dir,
        Color color, double scale, WorkflowCanvasFrame state)
    {
        var sp = t.ToScreen(new PointD(p.X, p.Y));
        var hovered = state.HoveredPortKey == key;
        // True for the port where the current connection drag started. The Manhattan distance in
        // canvas units must be within PortRadius + 4, which is 9 for a radius of 5.
        var dragHover = state.IsDraggingConnection
                        && state.Scene.Drag is { } d
                        && Math.Abs(d.StartX - p.X) + Math.Abs(d.StartY - p.Y)
                        <= state.Scene.PortRadius + 3 + 1;
        // Scale target: 1.3 during a drag from this port, 1.15 on hover, and 1.0 at rest. The
        // "pk:" and "pf:" prefixes keep the scale and fill tracks apart.
        var portScale = Animate("pk:" + key,
            dragHover ? 1.3 : hovered ? 1.15 : 1.0,
            PortSpring, rest: 1.0);
        // Unfilled ports ease their fill toward the hover / drag state.
        var fillT = p.Filled ? 1.0 : Animate("pf:" + key,
            dragHover ? 1 : hovered ? 0.5 : 0,
            PortSpring, rest: 0);

        // The scale pivots half a radius out from the dot, on its rounded side.
        var portOrigin = dir switch
        {
            SemiDir.Left => new Point(sp.X - r / 2, sp.Y),
            SemiDir.Right => new Point(sp.X + r / 2, sp.Y),
            SemiDir.Up => new Point(sp.X, sp.Y - r / 2),
            _ => new Point(sp.X, sp.Y + r / 2),
        };
        // The scale is pushed only when it differs visibly from 1. Disposing the pushed state at
        // the end of the method also covers the semicircle drawn below.
        using var _pt = Math.Abs(portScale - 1) > 1e-4
            ? dc.PushTransform(Matrix.CreateTranslation(-portOrigin.X, -portOrigin.Y)
               * Matrix.CreateScale(portScale, portScale)
               * Matrix.CreateTranslation(portOrigin.X, portOrigin.Y))
            : (DrawingContext.PushedState?)null;

        // Near-complete fill is drawn as a solid filled dot with no outline.
        if (p.Filled || fillT >= 0.999)
            DrawSemicircle(dc, sp.X, sp.Y, r, dir, color, filled: true, strokeScale: scale);
        else
            DrawSemicircle(dc, sp.X, sp.Y, r, dir, color, filled: false, strokeScale: scale,
                emptyFill: fillT <= 0.5
                    ? LerpColor(CardColor, WithAlpha(color, 0.5), fillT / 0.5)
                    : LerpColor(WithAlpha(color, 0.5), color, (fillT - 0.5) / 0.5));
    }

    /// <summary>The key of the port half-circle dot under the pointer, or null.</summary>
    public string? PortKeyAt(Point screen)
    {
        var st = Frame;
        if (st is null) return null;
        var t = new CanvasTransformTool(st.Scale, new VectorD(st.OffsetX, st.OffsetY));
        // Uses the same enlarged square as PortHelpAt, but no port is skipped.
        var r = (st.Scene.PortRadius + 6) * st.Scale;
        for (var i = st.Scene.Nodes.Count - 1; i >= 0; i--)
        {
            var node = st.Scene.Nodes[i];
            (IReadOnlyList<CanvasPortDot> pts, char g)[] groups =
            [
                (node.VerticalPorts, 'v'), (node.LeftPorts, 'l'), (node.RightPorts, 'r'),
            ];
            foreach (var (pts, g) in groups)
                for (var pi = 0; pi < pts.Count; pi++)
                {
                    var sp = t.ToScreen(new PointD(pts[pi].X, pts[pi].Y));
                    if (Math.Abs(screen.X - sp.X) <= r && Math.Abs(screen.Y - sp.Y) <= r)
                        return PortKey(node.Id, g, pi);
                }
        }
        return null;
    }

    private void DrawSemicircle(DrawingContext dc, double cx, double cy, double r,
        SemiDir dir, Color color, bool filled, double strokeScale = 1, Color? emptyFill = null)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            // Both arc endpoints lie on the flat side. The sweep direction decides which side
            // bulges out.
            switch (dir)
            {
                case SemiDir.Right: // flat on the left edge, round out to the right
                    ctx.BeginFigure(new Point(cx, cy - r), isFilled: true);
                    ctx.ArcTo(new Point(cx, cy + r), new Size(r, r), 0, false, SweepDirection.Clockwise);
                    break;
                case SemiDir.Left: // flat on the right edge, round out to the left
                    ctx.BeginFigure(new Point(cx, cy - r), isFilled: true);
                    ctx.ArcTo(new Point(cx, cy + r), new Size(r, r), 0, false, SweepDirection.CounterClockwise);
                    break;
                case SemiDir.Down: // flat on top, round down
                    ctx.BeginFigure(new Point(cx - r, cy), isFilled: true);
                    ctx.ArcTo(new Point(cx + r, cy), new Size(r, r), 0, false, SweepDirection.CounterClockwise);
                    break;
                case SemiDir.Up: // flat on the bottom, round up
                    ctx.BeginFigure(new Point(cx - r, cy), isFilled: true);
                    ctx.ArcTo(new Point(cx + r, cy), new Size(r, r), 0, false, SweepDirection.Clockwise);
                    break;
            }

            // Closing the figure adds the straight chord that forms the flat edge.
            ctx.EndFigure(isClosed: true);
        }

        if (filled)
            dc.DrawGeometry(new ImmutableSolidColorBrush(color), null, geom);
        else
            dc.DrawGeometry(new ImmutableSolidColorBrush(emptyFill ?? CardColor),
                // strokeScale: the empty dot's stroke grows with the canvas zoom
                new ImmutablePen(new ImmutableSolidColorBrush(color), 1 * strokeScale), geom);
    }

    private void DrawConnection(DrawingContext dc, CanvasTransformTool t,
        CanvasEdgeShape conn, WorkflowCanvasFrame state)
    {
        var startScreen = t.ToScreen(new PointD(conn.StartX, conn.StartY));
        var endScreen = t.ToScreen(new PointD(conn.EndX, conn.EndY));
        var start = new Point(startScreen.X, startScreen.Y);
        var end = new Point(endScreen.X, endScreen.Y);
        var forceVertical = conn.IsVertical;
        // The endpoints are already in screen space, and the zoom is passed so the path builder
        // can scale its curves.
        var path = BuildConnectionGeometry(start, end, state.Scale, forceVertical);

        var selected = conn.IsSelected;
        var color = selected ? BrandBlueColor : BorderStrongColor;
        // Edge widths are fixed in screen pixels and do not follow the zoom, unlike the midpoint
        // dot below.
        var width = selected ? 3.5 : 2.5;
        var pen = new ImmutablePen(new ImmutableSolidColorBrush(color), width,
            lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter);
        dc.DrawGeometry(null, pen, path);

        // A small card-filled dot (r = 3.6) with a thin border marks the midpoint
        // of edges that are not vertical.
        var mid = new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        if (!forceVertical)
        {
            // The dot's radius and border do scale with zoom.
            var dr = 3.6 * state.Scale;
            dc.DrawEllipse(new ImmutableSolidColorBrush(CardColor),
                new ImmutablePen(new ImmutableSolidColorBrush(BorderStrongColor), 0.9 * state.Scale),
                mid, dr, dr);
        }

        if (!string.IsNullOrEmpty(conn.Label))
            DrawConnectionLabel(dc, conn.Label!, mid);
    }

    private void DrawDragConnection(DrawingContext dc, CanvasTransformTool t,
        CanvasDragEdge drag, Point endPoint, double scale)
    {
        // Only the start needs transforming, because the end point arrives already in screen
        // coordinates.
        var startScreen = t.ToScreen(new PointD(drag.StartX, drag.StartY));
        var start = new Point(startScreen.X, startScreen.Y);
        // The dragged preview uses the same path as a saved connection.
        var path = BuildConnectionGeometry(start, endPoint, scale, drag.IsVertical);

        var color = BrandBlueColor;
        var brush = new ImmutableSolidColorBrush(color);
        var pen = new ImmutablePen(brush, 2.5,
            new ImmutableDashStyle(new[] { 2 * 1.6, 2 * 0.8 }, 0), PenLineCap.Round, PenLineJoin.Round);
        dc.DrawGeometry(null, pen, path);

        // Drop marker: a 14pt card-colored rounded square with a blue glow and a
        // blue center dot.
        var boxRect = new Rect(endPoint.X - 7, endPoint.Y - 7, 14, 14);
        dc.DrawRectangle(new ImmutableSolidColorBrush(CardColor), null,
            new RoundedRect(boxRect, 7),
            boxShadows: new BoxShadows(new BoxShadow
                { Blur = 12, Color = WithAlpha(color, 0.44) }));
        dc.DrawEllipse(brush, null, endPoint, 5, 5);
    }

    /// <summary>The shared connection path, built from the CanvasConnectionPath
    /// segments (straight lines and cubic curves). Used by both saved connections
    /// and the drag preview.</summary>
    private static Geometry BuildConnectionGeometry(Point start, Point end, double scale,
        bool forceVertical)
    {
        // The segments are assumed to start at the start point: the figure begins there, and each
        // segment supplies only its end and, for curves, two control points.
        var segs = CanvasConnectionPath.Build(
            new PointD(start.X, start.Y), new PointD(end.X, end.Y), scale, forceVertical);
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            // The figure is open and unfilled, so only the stroke is visible.
            ctx.BeginFigure(start, isFilled: false);
            foreach (var seg in segs)
            {
                if (seg.IsCubic)
                    ctx.CubicBezierTo(new Point(seg.C1.X, seg.C1.Y), new Point(seg.C2.X, seg.C2.Y), new Point(seg.To.X, seg.To.Y), isStroked: true);
                else
                    ctx.LineTo(new Point(seg.To.X, seg.To.Y), isStroked: true);
            }

            ctx.EndFigure(isClosed: false);
        }

        return geom;
    }

    private Color Tinted(Color c, double ratio)
    {
        // The color is blended toward 0.17 gray in dark mode or toward white in light mode. A
        // ratio of 1 returns the color itself.
        var baseT = IsDark ? 0.17 : 1.0;
        double R(double comp) => comp / 255.0 * ratio + baseT * (1 - ratio);
        // Channels are truncated, not rounded, and alpha is forced opaque. Example: in dark mode
        // at ratio 0.1, a 255 channel becomes 0.1 + 0.153 = 0.253 of full scale, which truncates
        // to 64.
        return Color.FromArgb(0xFF, (byte)(R(c.R) * 255), (byte)(R(c.G) * 255), (byte)(R(c.B) * 255));
    }

    private static Color ParseHex(string hex)
    {
        // Every leading '#' is removed.
        hex = hex.TrimStart('#');
        // Only six-digit RGB text is parsed. Other lengths, such as three or eight digits, fall
        // through to the gray below. Non-hex characters in a six-character string make
        // Convert.ToByte throw a FormatException.
        if (hex.Length == 6)
        {
            return Color.FromArgb(0xFF,
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }

        return Color.FromArgb(0xFF, 0x80, 0x80, 0x80);
    }
}
