namespace Lanrera.Windows.ViewModels;

/// <summary>What the activity chip shows.</summary>
public enum ActivityChipKind
{
    Nothing,
    Sending,
    Sent,
    Failed,
    CalendarSaving,
    DraftSaving,
    OrgSyncing,
}
