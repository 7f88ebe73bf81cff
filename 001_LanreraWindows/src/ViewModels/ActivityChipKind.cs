namespace Lanrera.Windows.ViewModels;

/// <summary>What the activity chip shows.</summary>
public enum ActivityChipKind
{
    Hidden,
    Sending,
    Sent,
    Failed,
    CalendarSaving,
    DraftSaving,
    OrgSyncing,
}
