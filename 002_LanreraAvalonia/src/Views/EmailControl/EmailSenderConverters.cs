/*
 * Value converters used by the compose view's bindings, plus an empty partial of EmailSenderView.
 * AttachmentSizeFormat is shared by the two size converters, and FileIconSymbolConverter.Pick
 * feeds both the icon-symbol and icon-tint converters, so one extension table drives both. Every
 * ConvertBack returns BindingOperations.DoNothing except InverseBooleanConverter's, so the others
 * only work in one-way bindings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Theme;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Views.EmailControl;
using Serilog;

namespace Lanrera.Avalonia.Views.EmailControl
{
    public partial class EmailSenderView : UserControl
    {
    }

    // ── IValueConverter classes (WPF DataTriggers / Converters) ─────────────

    public sealed class AttachmentPathNameConverter : IValueConverter
    {
        /// <summary>
        /// Returns the file name part of a path. If that part is empty (for example when the path
        /// ends in a separator) or Path throws, the full path is shown instead.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var path = value as string ?? string.Empty;
            if (path.Length == 0) return string.Empty;
            try
            {
                var name = Path.GetFileName(path);
                return string.IsNullOrEmpty(name) ? path : name;
            }
            catch
            {
                return path;
            }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    /// <summary>Compose attachment path → human-readable file size (em dash if missing).</summary>
    public sealed class AttachmentPathSizeConverter : IValueConverter
    {
        /// <summary>
        /// Reads the file on disk each time the binding converts, so the size reflects the file's
        /// state at that moment; a missing file gives an em dash.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var path = value as string ?? string.Empty;
            if (path.Length == 0) return "—";
            try
            {
                var fi = new FileInfo(path);
                return fi.Exists ? AttachmentSizeFormat.Bytes(fi.Length) : "—";
            }
            catch
            {
                return "—";
            }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    /// <summary>Byte count (long or int) → compact label.</summary>
    public sealed class AttachmentByteSizeConverter : IValueConverter
    {
        /// <summary>
        /// Only boxed long or int are accepted; null or any other numeric type shows the em dash.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value switch
            {
                long l => AttachmentSizeFormat.Bytes(l),
                int i => AttachmentSizeFormat.Bytes(i),
                _ => "—",
            };
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    internal static class AttachmentSizeFormat
    {
        public const string Unknown = "—";

        /// <summary>
        /// Below 1 MiB the value is shown as whole KB, at least 1, so 300 bytes gives "1 KB" and
        /// 1536 gives "2 KB". From 1 MiB up it shows one decimal in MB, so 5242880 gives "5.0 MB".
        /// Invariant culture always uses a dot as the decimal separator.
        /// </summary>
        public static string Bytes(long bytes)
        {
            // Zero and negative counts are treated as unknown rather than as "0 KB".
            if (bytes <= 0) return Unknown;
            const double mb = 1024.0 * 1024;
            var v = bytes;
            if (v < mb)
            {
                var kb = Math.Max(1.0, v / 1024.0);
                return string.Format(CultureInfo.InvariantCulture, "{0:0} KB", kb);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0} MB", v / mb);
        }
    }

    public sealed class InverseBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Null and non-boolean values count as false, so they convert to true.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => !(value is bool b && b);

        /// <summary>
        /// Non-boolean values written back become false.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is bool b && !b;
    }

    public sealed class AiDraftLabelConverter : IValueConverter
    {
        /// <summary>
        /// True (generation in progress) picks the "compose.generating" text; false or any other
        /// value picks "compose.aiDraft".
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => (value is bool b && b)
                ? PersonaLoc.L("compose.generating")
                : PersonaLoc.L("compose.aiDraft");

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    public sealed class StringNotEmptyConverter : IValueConverter
    {
        /// <summary>
        /// Whitespace-only strings and non-string values both count as empty.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => !string.IsNullOrWhiteSpace(value as string);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    public sealed class AvatarBrushConverter : IValueConverter
    {
        /// <summary>
        /// Non-string values are passed on as null.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var argb = RowFormat.AvatarArgb(value as string);
            return AvaloniaColorBridge.ToBrush(argb);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    /// <summary>Same "short ribbon badge" idea as <c>CompactEmailConverter</c> in WPF (local-part when very long).</summary>
    public sealed class CompactEmailConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var s = value as string ?? string.Empty;
            if (s.Length <= 22) return s;
            var at = s.IndexOf('@');
            return at <= 0 ? s : s[..at];
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    /// <summary>File extension → symbol name and tint resource key.</summary>
    public sealed class FileIconSymbolConverter : IValueConverter
    {
        internal static (string Symbol, string TintKey) Pick(string? pathOrName)
        {
            // The extension is compared lowercase without its dot, so "Report.PDF" maps to "pdf".
            // No extension or an unknown one falls to the gray document default.
            var ext = Path.GetExtension(pathOrName ?? string.Empty).TrimStart('.').ToLowerInvariant();
            return ext switch
            {
                "pdf" => ("doc.fill", "LanreraSystemRedBrush"),
                "doc" or "docx" => ("doc.text.fill", "LanreraSystemBlueBrush"),
                "xls" or "xlsx" => ("tablecells.fill", "LanreraSystemGreenBrush"),
                "ppt" or "pptx" => ("slider.horizontal.below.rectangle", "LanreraSystemOrangeBrush"),
                "gif" or "png" or "jpg" or "jpeg" or "webp" or "heic" => ("photo.fill", "LanreraSystemPurpleBrush"),
                "mp4" or "mov" or "avi" => ("video.fill", "LanreraSystemPinkBrush"),
                "wav" or "mp3" or "m4a" => ("music.note", "LanreraSystemCyanBrush"),
                "zip" or "rar" or "7z" => ("doc.zipper", "LanreraSystemGrayBrush"),
                _ => ("doc.fill", "LanreraSystemGrayBrush"),
            };
        }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Pick(value as string).Item1;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    public sealed class FileIconTintConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var key = FileIconSymbolConverter.Pick(value as string).TintKey;
            // The brush is looked up for the app's current theme variant; gray is used if there is
            // no application, no such resource, or the resource is not a brush.
            if (Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var tintRes)
                && tintRes is IBrush br)
                return br;
            return Brushes.Gray;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    public sealed class AccountColorBrushConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A stored color for the account id becomes a new brush from its ARGB value. Otherwise
            // the theme's blue brush is used, and DodgerBlue if that cannot be found.
            if (value is string id && LanreraColorStore.Shared.AccountColor(id) is { } ac)
                return new SolidColorBrush(Color.FromUInt32(ac));
            if (Application.Current?.TryGetResource("LanreraSystemBlueBrush", Application.Current.ActualThemeVariant,
                    out var o) == true && o is IBrush brush)
                return brush;
            return Brushes.DodgerBlue;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }
}
