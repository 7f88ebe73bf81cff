using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>Node cards, their port guides and edge captions.</summary>
public sealed partial class WorkflowCanvasControl
{
    /// <summary>A node card: shadowed rounded card with a run-state / selection / error ring, the
    /// accent icon disc, the title under it, the status badge in the top-right corner while the
    /// node is idle, and its port half-dots.</summary>
    private void DrawNode(DrawingContext dc, CanvasTransformTool t, CanvasNodeShape node, WorkflowCanvasFrame state)
    {
        var scale = state.Scale;
        var w = state.Scene.NodeWidth * scale;
        var h = state.Scene.NodeHeight * scale;
        var center = t.ToScreen(new PointD(node.X, node.Y));
        var c = new Point(center.X, center.Y);
        var hovered = node.Id == state.HoveredNodeId;
        // Hover lifts the card slightly; the springs settle back when the pointer leaves.
        var lift = Animate("nh:" + node.Id, hovered || node.IsDropTarget ? 1.03 : 1.0, HoverSpring, rest: 1.0);
        var accent = ParseHex(node.ColorHex);

        using var _lift = Math.Abs(lift - 1) > 1e-4
            ? dc.PushTransform(Matrix.CreateTranslation(-c.X, -c.Y)
               * Matrix.CreateScale(lift, lift)
               * Matrix.CreateTranslation(c.X, c.Y))
            : (DrawingContext.PushedState?)null;

        var rect = new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        var r = 16 * scale;

        // Soft drop shadow under the card.
        var shadowAlpha = (node.IsSelected ? 0.18 : 0.10) * ShadowAlphaScale;
        dc.DrawRectangle(new ImmutableSolidColorBrush(WithAlpha(Colors.Black, shadowAlpha)), null,
            rect.Translate(new Vector(0, 3 * scale)).Inflate(1 * scale), r, r);

        // Ring priority: run state, then error, then drop target, then selection.
        var ringColor = node.RunState switch
        {
            NodeRunState.Started => RunningColor,
            NodeRunState.Completed => RunSuccessColor,
            NodeRunState.Failed => RunFailureColor,
            _ when node.HasError => DiagErrorColor,
            _ when node.IsDropTarget => AccentColor,
            _ => node.IsSelected ? accent : BorderStrongColor,
        };
        var sw = node.RunState != NodeRunState.Idle ? 3.0
            : node.IsDropTarget || node.IsSelected ? 2.5
            : node.HasError ? 2.0 : 1.0;
        var fill = node.IsDropTarget ? LerpColor(CardColor, Tinted(accent, 0.15), 1) : CardColor;
        dc.DrawRectangle(new ImmutableSolidColorBrush(fill),
            new ImmutablePen(new ImmutableSolidColorBrush(ringColor), sw), rect, r, r);

        // Icon disc in the upper part of the card.
        var discR = 18 * scale;
        var discCenter = new Point(c.X, rect.Top + h * 0.40);
        dc.DrawEllipse(new ImmutableSolidColorBrush(accent), null, discCenter, discR, discR);
        if (node.Symbol is { Length: > 0 })
            DrawNodeIcon(dc, node, discCenter, discR * 1.1);
        else if (node.Glyph is { Length: > 0 })
            DrawCenteredText(dc, node.Glyph, discCenter, 15 * scale, NameFace, Colors.White, discR * 2);

        // Title under the disc, trimmed to the card width.
        DrawCenteredText(dc, node.Title, new Point(c.X, rect.Top + h * 0.78), 11 * scale, NameFace,
            TextColor, w - 12 * scale);

        // Status badge in the top-right corner, only while the node has no run state (the hit
        // test in BadgeNodeAt follows the same rule).
        if (node.BadgeSymbol is { } badge && node.RunState == NodeRunState.Idle)
        {
            var badgeColor = node.Tone switch
            {
                NodeStatusTone.Error or NodeStatusTone.Failure => DiagErrorColor,
                NodeStatusTone.Warning => DiagWarningColor,
                NodeStatusTone.Success => RunSuccessColor,
                NodeStatusTone.Running => RunningColor,
                _ => BrandBlueColor,
            };
            var corner = new Point(rect.Right, rect.Top);
            dc.DrawEllipse(new ImmutableSolidColorBrush(CardColor), null, corner, 9 * scale, 9 * scale);
            DrawBadgeSymbol(dc, badge, corner, 16 * scale, badgeColor);
        }

        DrawPorts(dc, t, node, scale, accent, state);
    }

    /// <summary>The labels of a selected node's ports, each on a small pill at its label point.</summary>
    private void DrawPortGuides(DrawingContext dc, CanvasTransformTool t, CanvasNodeShape node, WorkflowCanvasFrame state)
    {
        foreach (var p in node.VerticalPorts)
            DrawPortGuide(dc, t, p, state);
        foreach (var p in node.LeftPorts)
            DrawPortGuide(dc, t, p, state);
        foreach (var p in node.RightPorts)
            DrawPortGuide(dc, t, p, state);
    }

    private void DrawPortGuide(DrawingContext dc, CanvasTransformTool t, CanvasPortDot p, WorkflowCanvasFrame state)
    {
        if (string.IsNullOrEmpty(p.Label)) return;
        var at = t.ToScreen(new PointD(p.LabelX, p.LabelY));
        DrawPill(dc, p.Label, new Point(at.X, at.Y), 9 * state.Scale, TextSecondaryColor);
    }

    /// <summary>An edge caption on a pill at the edge midpoint.</summary>
    private void DrawConnectionLabel(DrawingContext dc, string label, Point mid)
        => DrawPill(dc, label, new Point(mid.X, mid.Y - 14), 10, TextSecondaryColor);

    private void DrawPill(DrawingContext dc, string text, Point center, double fontSize, Color foreground)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            UiFace, fontSize, new ImmutableSolidColorBrush(foreground));
        var padX = fontSize * 0.6;
        var padY = fontSize * 0.25;
        var box = new Rect(center.X - ft.Width / 2 - padX, center.Y - ft.Height / 2 - padY,
            ft.Width + padX * 2, ft.Height + padY * 2);
        var rr = box.Height / 2;
        dc.DrawRectangle(new ImmutableSolidColorBrush(CardColor),
            new ImmutablePen(new ImmutableSolidColorBrush(BorderStrongColor), 0.8), box, rr, rr);
        dc.DrawText(ft, new Point(box.X + padX, box.Y + padY));
    }

    private static void DrawCenteredText(DrawingContext dc, string text, Point center, double fontSize,
        Typeface face, Color color, double maxWidth)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            face, fontSize, new ImmutableSolidColorBrush(color))
        {
            MaxTextWidth = Math.Max(1, maxWidth),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
        };
        dc.DrawText(ft, new Point(center.X - ft.MaxTextWidth / 2, center.Y - ft.Height / 2));
    }
}
