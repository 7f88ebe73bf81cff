/*
 * Lays out a mail row's text in two fixed lines, placing each child by its attached Role. Line one
 * holds the subject, with a capsule pinned at the right that hangs 6 past the edge. Line two holds
 * the snippet, the labels, and a chip at the right. Measure computes the widths the children may
 * use, plus a layout from MailRowDisplay.LayoutLines, and stores them in fields; Arrange reads
 * only those fields. Arrange therefore depends on a measure having run first.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.TextFormatting;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

public sealed class MailRowLinesPanel : Panel
{
    /// <summary>
    /// Tells the panel which slot a child fills; children left at None are arranged to an empty
    /// rect.
    /// </summary>
    public static readonly AttachedProperty<MailRowLineRole> RoleProperty =
        AvaloniaProperty.RegisterAttached<MailRowLinesPanel, Control, MailRowLineRole>("Role", MailRowLineRole.None);

    private const double LineHeight = 17, LineSpacing = 3, CapsuleOverhang = 6;
    private MailRowDisplay.LinesLayout _layout;
    private double _bound, _snippetConstraint;
    private double? _capsuleLeft;

    static MailRowLinesPanel()
    {
        // Changing a child's Role makes the panel measure again, so the child moves to its new
        // slot.
        AffectsParentMeasure<MailRowLinesPanel>(RoleProperty);
    }

    public static MailRowLineRole GetRole(Control c) => c.GetValue(RoleProperty);
    public static void SetRole(Control c, MailRowLineRole v) => c.SetValue(RoleProperty, v);

    /// <summary>
    /// Returns the first child with the given role; Measure sizes only that child for each role.
    /// </summary>
    private Control? Child(MailRowLineRole role) => Children.FirstOrDefault(c => GetRole(c) == role);

    /// <summary>
    /// True when a visible TextBlock had to collapse any text line to fit; a null or non-TextBlock
    /// child counts as not trimmed.
    /// </summary>
    private static bool IsTrimmed(Control c)
        => c is TextBlock tb && tb.IsVisible && tb.TextLayout.TextLines.Any(l => l.HasCollapsed);

    protected override Size MeasureOverride(Size availableSize)
    {
        var unbound = new Size(double.PositiveInfinity, LineHeight);
        var subject = Child(MailRowLineRole.Subject);
        var capsule = Child(MailRowLineRole.Capsule);
        var snippet = Child(MailRowLineRole.Snippet);
        var labels = Child(MailRowLineRole.Labels);
        var chip = Child(MailRowLineRole.Chip);

        // The capsule, chip and labels are measured with no width limit, because their natural
        // widths decide how much room is left for the text.
        capsule?.Measure(unbound);
        chip?.Measure(unbound);
        labels?.Measure(unbound);
        var labelsWidth = labels?.IsVisible == true ? labels.DesiredSize.Width : 0;

        var width = availableSize.Width;
        // With unlimited width the panel asks for its natural width: the larger of 250, the
        // subject, and the snippet plus an 8 gap plus the labels, then adds the chip width.
        if (double.IsInfinity(width))
        {
            subject?.Measure(unbound);
            snippet?.Measure(unbound);
            var desired = Math.Max(250, Math.Max(subject?.DesiredSize.Width ?? 0,
                (snippet?.DesiredSize.Width ?? 0) + 8 + labelsWidth)) + (chip?.IsVisible == true ? chip.DesiredSize.Width : 0);
            width = desired;
        }

        // Example: with width 300 and a 60-wide capsule, the capsule starts at 246 and so ends 6
        // past the edge, and the subject bound becomes 238, leaving an 8 gap. Without a visible
        // capsule the bound is the full width.
        _capsuleLeft = capsule?.IsVisible == true ? width + CapsuleOverhang - capsule.DesiredSize.Width : null;
        var chipLeft = chip?.IsVisible == true ? width - chip.DesiredSize.Width : (double?)null;
        _bound = Math.Max(0, _capsuleLeft is { } left ? Math.Min(width, left - 8) : width);

        subject?.Measure(new Size(_bound, LineHeight));
        // A trimmed subject fills its whole bound, so the layout uses the bound instead of a
        // desired width that was cut short.
        var subjectWidth = IsTrimmed(subject!) ? _bound : (subject?.DesiredSize.Width ?? 0);
        var snippetBound = Math.Min(_bound, chipLeft ?? _bound);
        // Continuing the example: a 40-wide chip starts at 260, so the snippet bound stays 238;
        // with 50 of labels the snippet may take 238 - 50 - 8 = 180.
        _snippetConstraint = Math.Max(0, snippetBound - labelsWidth - 8);
        snippet?.Measure(new Size(_snippetConstraint, LineHeight));
        var snippetWidth = IsTrimmed(snippet!) ? _snippetConstraint : (snippet?.DesiredSize.Width ?? 0);
        _layout = MailRowDisplay.LayoutLines(width, _capsuleLeft, chipLeft, subjectWidth, snippetWidth, labelsWidth);

        // The height is always two lines plus the gap, 17 * 2 + 3 = 37, whatever the children ask
        // for.
        return new Size(width, LineHeight * 2 + LineSpacing);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        const double lineTop = LineHeight + LineSpacing;
        foreach (var c in Children)
        {
            switch (GetRole(c))
            {
                case MailRowLineRole.Subject:
                    c.Arrange(new Rect(0, 0, _bound, LineHeight));
                    break;
                case MailRowLineRole.Capsule:
                    // A hidden capsule has no stored left edge, so it is placed at the right edge,
                    // outside the visible area.
                    c.Arrange(new Rect(_capsuleLeft ?? finalSize.Width, 0, c.DesiredSize.Width, LineHeight));
                    break;
                case MailRowLineRole.Snippet:
                    c.Arrange(new Rect(0, lineTop, _snippetConstraint, LineHeight));
                    break;
                case MailRowLineRole.Labels:
                    // The labels are right-aligned so that they end at LabelsRight from the layout
                    // computed in Measure.
                    c.Arrange(new Rect(_layout.LabelsRight - c.DesiredSize.Width, lineTop, c.DesiredSize.Width, LineHeight));
                    break;
                case MailRowLineRole.Chip:
                    c.Arrange(new Rect(finalSize.Width - c.DesiredSize.Width, lineTop, c.DesiredSize.Width, LineHeight));
                    break;
                default:
                    c.Arrange(new Rect(0, 0, 0, 0));
                    break;
            }
        }
        return finalSize;
    }
}
