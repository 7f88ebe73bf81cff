using System.Globalization;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// Natural text order for sheet sorting: runs of digits compare by their number ("2" before "10"),
/// the rest by the given culture, ignoring case.
/// </summary>
internal static class NaturalText
{
    public static int Compare(string? x, string? y, CultureInfo culture)
    {
        x ??= string.Empty;
        y ??= string.Empty;
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                var si = i; while (i < x.Length && char.IsDigit(x[i])) i++;
                var sj = j; while (j < y.Length && char.IsDigit(y[j])) j++;
                var a = x[si..i].TrimStart('0');
                var b = y[sj..j].TrimStart('0');
                // Without leading zeros, the longer run is the larger number; equal lengths compare
                // digit by digit.
                var byNumber = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                if (byNumber != 0) return byNumber;
            }
            else
            {
                var si = i; while (i < x.Length && !char.IsDigit(x[i])) i++;
                var sj = j; while (j < y.Length && !char.IsDigit(y[j])) j++;
                var byText = string.Compare(x[si..i], y[sj..j], culture, CompareOptions.IgnoreCase);
                if (byText != 0) return byText;
            }
        }
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
