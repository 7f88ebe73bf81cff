using Lanrera.Windows.Models;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// A day header in a mail list: the day, how many mails fall on it, and (in the archive view)
/// whether its mails are shown.
/// </summary>
public class EmailDateSection
{
    public DateTime Date { get; set; }
    public int Count { get; set; }
    public bool IsExpanded { get; set; } = true;
    public bool IsArchiveView { get; set; }

    /// <summary>The day a mail is listed under; a mail without a time goes under DateTime.MinValue.</summary>
    public static DateTime DayOf(DateTime? timestamp) => (timestamp ?? DateTime.MinValue).Date;

    /// <summary>
    /// The mails in their order with a header before each run of mails on the same day.
    /// </summary>
    public static List<object> Sectioned(IReadOnlyList<EmailEntity> mails, Func<DateTime, int, EmailDateSection> makeHeader)
    {
        var rows = new List<object>(mails.Count + 8);
        for (int i = 0; i < mails.Count;)
        {
            var day = DayOf(mails[i].Timestamp);
            int end = i;
            while (end < mails.Count && DayOf(mails[end].Timestamp) == day) end++;
            rows.Add(makeHeader(day, end - i));
            for (int j = i; j < end; j++) rows.Add(mails[j]);
            i = end;
        }
        return rows;
    }
}
