namespace Lanrera.Windows.Views.EmailControl;

/// <summary>Sort order of the mail picker.</summary>
public enum EmailPickerSortKey
{
    DateDesc,
    DateAsc,
    FromAZ,
    SubjectAZ,
}
