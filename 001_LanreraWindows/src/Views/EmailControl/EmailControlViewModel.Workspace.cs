using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;

namespace Lanrera.Windows.Views.EmailControl;

/// <summary>What the workspace screen binds besides the commands: whether a mail is open, whether it is in draft-only mode, and its reading pane.</summary>
public partial class EmailControlViewModel
{
    /// <summary>A mail is open: the mail actions (previous, next, delete, archive ...) are enabled.</summary>
    public bool HasMail => Selected is not null;

    /// <summary>Draft-only mode: the workspace shows the compose side alone, without the reading pane (the view collapses its column too).</summary>
    public bool IsDraftOnly => WorkspaceMode == WorkspaceMode.DraftOnly;

    /// <summary>
    /// The reading pane's view model; it follows the main screen's selection. Each pane that binds it
    /// gets its own: a pane detaches its view model when it leaves the screen, so a kept one would stay
    /// on the mail it showed last.
    /// </summary>
    public EmailDetailViewModel DetailVM => new EmailDetailViewModel(_main);

    /// <summary>Opens a mail in read mode where the workspace is hosted outside the main screen (the contact canvas's mail overlay).</summary>
    public void Enter(IMailRow email)
    {
        if (email is not EmailEntity mail) return;
        WorkspaceMode = WorkspaceMode.Read;
        Browse(mail);
    }

    partial void OnSelectedChanged(EmailEntity? value)
    {
        OnPropertyChanged(nameof(HasMail));
    }
}
