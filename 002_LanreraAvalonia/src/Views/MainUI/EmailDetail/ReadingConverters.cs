/*
 * Turns mail and reading-pane values into what the detail view shows: attachment names, sizes and
 * icons, the star and info toggle icons and brushes, and coloured runs for an AI summary. Each
 * converter is one-way, so a value pushed back from the view never reaches the source. Icons and
 * brushes are looked up through Res by resource key, and the brush lookups pass a fallback brush.
 * Any input that is not the expected type gets a neutral result: the fallback label, an empty
 * string, or the unset or collapsed icon or brush.
 */
using System;
using Globalization = System.Globalization;
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public static class AiSummaryInlines
{
    /// <summary>
    /// Yields one Run per segment that AiSummaryFormat.HighlightEmphasis returns, coloured with
    /// emphasisBrush when the segment is emphasized and baseBrush otherwise. The method is an
    /// iterator, so no runs are built until a caller enumerates the result.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Inline> Build(string? text, IBrush baseBrush, IBrush emphasisBrush)
    {
        foreach (var run in AiSummaryFormat.HighlightEmphasis(text))
            yield return new Run(run.Text) { Foreground = run.Emphasized ? emphasisBrush : baseBrush };
    }
}

public sealed class AttachmentNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
    {
        // A null or non-attachment value shows the localized fallback label rather than nothing.
        if (value is not IMailAttachment attach)
            return InsightLocalizer.L("reading.attachmentFallback");
        if (!string.IsNullOrEmpty(attach.Filename))
            return attach.Filename;
        // With no filename the content ID is shown; the fallback label is used only when the
        // content ID is null as well.
        return attach.ContentID ?? InsightLocalizer.L("reading.attachmentFallback");
    }

    /// <summary>
    /// BindingOperations.DoNothing tells the binding to leave the source unchanged, which makes
    /// this converter one-way.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class AttachmentSizeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
    {
        if (value is not IMailAttachment attach)
            return string.Empty;
        // DataLength wins when present, otherwise Size; a result of zero or less shows no size
        // text.
        long size = attach.DataLength ?? attach.Size;
        if (size <= 0)
            return string.Empty;
        double kb = size;
        // The divisions treat the value as bytes: below 1,048,576 it shows whole KB with a floor
        // of 1, so 500 bytes shows as "1 KB" and 2,048 as "2 KB"; from there up it shows MB to one
        // decimal, so 3,000,000 shows as "2.9 MB". InvariantCulture keeps the decimal point the
        // same in every locale.
        return kb < 1024 * 1024
            ? string.Format(Globalization.CultureInfo.InvariantCulture, "{0:0} KB", Math.Max(1, kb / 1024.0))
            : string.Format(Globalization.CultureInfo.InvariantCulture, "{0:0.0} MB", kb / (1024.0 * 1024.0));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class AttachmentIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
    {
        var document = Res.Icon("LanreraIcon.Attachment");
        if (value is IMailAttachment attachment)
        {
            string ext = System.IO.Path.GetExtension(attachment.Filename ?? string.Empty)
                .TrimStart('.').ToLowerInvariant();
            // Archive extensions, compared in lower case without the dot, get the folder icon,
            // falling back to the document icon if that key is not found; any other name keeps the
            // document icon.
            if (ext is "zip" or "gz" or "tar" or "7z" or "rar")
                return Res.Icon("LanreraIcon.Folder") ?? document;
        }
        return document ?? Res.Icon("LanreraIcon.Folder");
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class StarIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
    {
        // Anything other than a true bool, including null, counts as not flagged.
        bool flagged = value is bool b && b;
        return Res.Icon(flagged ? "LanreraIcon.Sf.StarFill" : "LanreraIcon.Star");
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class StarBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
    {
        bool flagged = value is bool b && b;
        // Flagged stars use the theme's flagged brush, or gold if it is missing; unflagged ones
        // use the secondary text brush, or gray.
        return flagged
            ? Res.Brush("LanreraFlaggedStarBrush", Brushes.Gold)
            : Res.Brush("LanreraTextSecondaryBrush", Brushes.Gray);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class InfoIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
    {
        // Anything other than a true bool counts as collapsed and selects the outline icon.
        bool expanded = value is bool b && b;
        return Res.Icon(expanded ? "LanreraIcon.InfoCircleFill" : "LanreraIcon.InfoCircle");
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class InfoBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
    {
        bool expanded = value is bool b && b;
        // Expanded uses the accent brush, falling back to DodgerBlue; collapsed uses the secondary
        // text brush, falling back to gray.
        return expanded
            ? Res.Brush("LanreraAccentBrush", Brushes.DodgerBlue)
            : Res.Brush("LanreraTextSecondaryBrush", Brushes.Gray);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}
