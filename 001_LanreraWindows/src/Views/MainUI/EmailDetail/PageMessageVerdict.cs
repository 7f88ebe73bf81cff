namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>The verdict on a message posted by the reading pane page.</summary>
public enum PageMessageVerdict
{
    Accept,
    DropToken,
    DropNotHuman,
}
