/*
 * Wraps one sent-mail sample as a selectable list item: display properties read straight through
 * to the sample, and each change of IsSelected invokes an optional callback so the owner learns of
 * it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.EmailControl;

public partial class SelectableSample : ObservableObject
{
    public SentMailSample Sample { get; }

    [ObservableProperty] private bool _isSelected;
    private readonly System.Action? _onSelectionChanged;

    public SelectableSample(SentMailSample sample, System.Action? onSelectionChanged = null)
    {
        Sample = sample;
        _onSelectionChanged = onSelectionChanged;
    }

    public string Subject => Sample.Subject;
    public string? Preview => Sample.Preview;
    /// <summary>
    /// Null and empty previews both count as absent.
    /// </summary>
    public bool HasPreview => !string.IsNullOrEmpty(Sample.Preview);
    public int AttachmentCount => Sample.AttachmentCount;
    /// <summary>
    /// Converts to local time before formatting, so the shown day follows the user's zone.
    /// </summary>
    public string DateText => Sample.Date.ToLocalTime().ToString("yyyy-MM-dd");
    public string ShortDateText
    {
        get
        {
            var c = PersonaLoc.Culture;
            // Shortens the culture's full month name, e.g. "MMMM d" becomes "MMM d", giving "Mar
            // 5" in en-US.
            var pattern = c.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM");
            return Sample.Date.ToLocalTime().ToString(pattern, c);
        }
    }
    public string AttachmentLabel => PersonaLoc.L("template.attachmentCount", AttachmentCount);
    public string NoBodyText => PersonaLoc.L("template.noBodyPreview");

    partial void OnIsSelectedChanged(bool value) => _onSelectionChanged?.Invoke();
}
