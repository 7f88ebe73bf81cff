/*
 * Computes the geometry of an alert's button area: Plan orders buttons with Cancel roles last,
 * picks a side-by-side pair or a vertical stack, sizes the window, and returns each button's
 * offset, width and fill in an AlertPlan. The constants are shared spacing values, and
 * NativeLabelWidth, InfoGapFor and IsCentered supply the text-side measures used around the
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.ViewModels;

public static class AlertLayout
{
    public const double MinWidth = 260;
    public const double SideInset = 16;
    public const double TextInset = 20;
    public const double IconSize = 64;
    public const double IconTop = 20;
    public const double TitleGap = 16;
    public const double InfoGap = 10;
    public const double ParagraphInfoGap = 16;
    public const double SectionGap = 16;
    public const double LineHeight = 16;
    public const double FontSize = 13;
    public const double ButtonHeight = 28;
    public const double ButtonWidth = 110;
    public const double ButtonGap = 8;
    public const double StackGap = 6;
    public const double ButtonTextPadding = 4 + 10;
    public const double BottomInset = 16;
    public const double HorizontalLabelLimit = 82;
    public const double SpaceWidthDelta = 0.33;

    /// <summary>
    /// Adds SpaceWidthDelta for each space to the given width; for example, 40 with the label "Save
    /// as draft" (two spaces) gives 40.66. A null label adds nothing.
    /// </summary>
    public static double NativeLabelWidth(double appFontWidth, string label)
    {
        var spaces = 0;
        if (label is not null)
        {
            foreach (var ch in label)
            {
                if (ch == ' ') spaces++;
            }
        }
        return appFontWidth + spaces * SpaceWidthDelta;
    }

    public static AlertPlan Plan(IReadOnlyList<AlertButtonSpec> buttons, double accessoryWidth = 0)
    {
        if (buttons is null || buttons.Count == 0)
        {
            return new AlertPlan(MinWidth, false, Array.Empty<AlertButtonPlace>(), 0);
        }
        var order = AlertOrder(buttons);
        // Buttons go side by side only when there are exactly two and every label width is at most
        // 82; any other count stacks.
        var horizontal = buttons.Count == 2 && buttons.All(b => b.LabelWidth <= HorizontalLabelLimit);
        var window = Math.Max(MinWidth, accessoryWidth > 0 ? accessoryWidth + 2 * TextInset : 0);
        if (!horizontal)
        {
            var widest = buttons.Max(b => Math.Max(0, b.LabelWidth));
            // A stack must fit its widest label: a widest width of 250 gives ceil(250 + 28) + 40 =
            // 318, which beats the 260 minimum.
            window = Math.Max(window, Math.Ceiling(widest + 2 * ButtonTextPadding) + 2 * TextInset);
        }
        var places = new List<AlertButtonPlace>(buttons.Count);
        double height;
        if (horizontal)
        {
            var span = 2 * ButtonWidth + ButtonGap;
            var x0 = (window - 2 * TextInset - span) / 2;
            // The second entry in order takes the left slot and the first takes the right, so a
            // Cancel button, sorted last, lands on the left.
            var slots = new[] { order[1], order[0] };
            for (var slot = 0; slot < slots.Length; slot++)
            {
                var i = slots[slot];
                places.Add(new AlertButtonPlace(i, FillOf(buttons[i].Role),
                    x0 + slot * (ButtonWidth + ButtonGap), 0, ButtonWidth));
            }
            height = ButtonHeight;
        }
        else
        {
            var width = window - 2 * TextInset;
            for (var row = 0; row < order.Count; row++)
            {
                places.Add(new AlertButtonPlace(order[row], FillOf(buttons[order[row]].Role),
                    0, row * (ButtonHeight + StackGap), width));
            }
            // Rows sit ButtonHeight + StackGap apart, so three buttons give 3 × 28 + 2 × 6 = 96.
            height = order.Count * ButtonHeight + (order.Count - 1) * StackGap;
        }
        return new AlertPlan(window, horizontal, places, height);
    }

    /// <summary>
    /// CRLF is normalised first so that a blank line between paragraphs is found whichever line
    /// ending the message uses.
    /// </summary>
    public static double InfoGapFor(string? message)
        => message is not null && message.Replace("\r\n", "\n").Contains("\n\n", StringComparison.Ordinal)
            ? ParagraphInfoGap
            : InfoGap;

    public static bool IsCentered(int titleLines, int infoLines)
        => titleLines <= 1 && infoLines <= 1;

    /// <summary>
    /// Returns indexes rather than buttons: non-Cancel buttons keep their given order, and every
    /// Cancel button follows in its own order.
    /// </summary>
    internal static IReadOnlyList<int> AlertOrder(IReadOnlyList<AlertButtonSpec> buttons)
    {
        var order = new List<int>(buttons.Count);
        for (var i = 0; i < buttons.Count; i++)
        {
            if (buttons[i].Role != PromptRole.Cancel) order.Add(i);
        }
        for (var i = 0; i < buttons.Count; i++)
        {
            if (buttons[i].Role == PromptRole.Cancel) order.Add(i);
        }
        return order;
    }

    internal static AlertButtonFill FillOf(PromptRole role) => role switch
    {
        PromptRole.Prominent => AlertButtonFill.Default,
        PromptRole.Destructive => AlertButtonFill.Destructive,
        _ => AlertButtonFill.Push,
    };
}
